/*
 * An abstract presentation model for the ControladorFertilProduto1Hidraulico controller type.
 * Unlike the identity-based models, it does not look up a session or build the controller itself.
 * The caller supplies an already constructed controller model, and the constructor passes it to
 * the generic base.
 */
using Solribex.Validation;
using Solribex.Framework.Aplicacao.Messaging;
using Solribex.Maquina.Cadastro.ServicoAplicacao.DominioControlador.ModuloFertil.Proprietario;
using Solribex.Maquina.Cadastro.ModeloAplicacao.DominioControlador;
using Solribex.Maquina.Cadastro.ServicoAplicacao.DominioControlador.ModuloFertil.Configuracao;
using Solribex.Maquina.Controladores.ControladorFertil.ModeloApresentacao.Cadastro;
using Solribex.Maquina.Controladores.ControladorFertil.ModeloApresentacao.Base;
using Solribex.Maquina.Controladores.ControladorFertil.ModeloApresentacao.Controladores;
using Solribex.Maquina.Cadastro.ModeloAplicacao;
using Solribex.Presentation.View;
using System.Threading;

namespace Solribex.Maquina.Controladores.ControladorFertil.ModeloApresentacao;
public abstract class ModeloApresentacaoControladorProduto1Hidraulico :
    ModeloApresentacaoControlador<ControladorFertilProduto1Hidraulico> 
{

    /// <summary>
    /// Adds no logic of its own; every argument, including the supplied controller model, goes
    /// unchanged to the base constructor.
    /// </summary>
    protected ModeloApresentacaoControladorProduto1Hidraulico 
                (Bus                                        bus, 
                MessageDialog                               messageDialog,
                SynchronizationContext                      synchronizatonContext,
                NavigationController                        navigationController,
                ControladorFertilProduto1Hidraulico         modeloControlador) : 
                base (bus, messageDialog, synchronizatonContext,  
                                    navigationController,
                                    modeloControlador)
    {
    }

}
