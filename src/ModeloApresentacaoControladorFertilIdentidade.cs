/*
 * An abstract presentation model, run with a fertil controller type identity, first asks the bus
 * for the current device session. If that fails, it shows a warning dialog and navigates back. If
 * it succeeds, it stores the session, builds a controller model from the identity through the
 * factory and loads that model's configuration from the session. The save command only works after
 * that setup, because it delegates to the controller model built there.
 */
using System;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Input;
using Solribex.Framework.Aplicacao.Messaging;
using Solribex.Maquina.Cadastro.ModeloAplicacao;
using Solribex.Maquina.Cadastro.ServicoAplicacao.DominioControlador.ModuloFertil.TiposControlador;
using Solribex.Maquina.Controladores.ControladorFertil.ModeloApresentacao.Cadastro;
using Solribex.Maquina.Controladores.ControladorFertil.ModeloApresentacao.Controladores;
using Solribex.Maquina.Mensagens.ModuloOperacao.SessoesDoDispositivo;
using Solribex.Maquina.Mensagens.ModuloOperacao.SessoesDoDispositivo.Dados;
using Solribex.Presentation.View;
using Solribex.Validation;

namespace Solribex.Maquina.Controladores.ControladorFertil.ModeloApresentacao;

public abstract class ModeloApresentacaoControladorFertilIdentidade :
    ModeloApresentacaoBase<IdentidadeTipoControladorFertil>
{
    [DebuggerBrowsable (DebuggerBrowsableState.Never)]
    private ModeloControladorFertil?        modeloControlador;
    [DebuggerBrowsable (DebuggerBrowsableState.Never)]
    private SessaoDoDispositivo             sessaoDoDispositivo = new ();

    protected ModeloApresentacaoControladorFertilIdentidade (
        Bus                         bus, 
        MessageDialog               messageDialog, 
        SynchronizationContext      synchronizatonContext,
        NavigationController navigationController) : 
        base (bus, messageDialog, synchronizatonContext, navigationController)
    {
        // Created once in the constructor, so the getter-only property always hands bindings the
        // same command instance.
        ComandoSalvar   = new SynchronizedCommand (TaskComandoSalvar, SynchronizationBehavior.OnlyWhenNotRunning, true);
    }

    public event EventHandler<(String titulo, String mensagem)>? ShowPopupErro;

    public ModeloControladorFertil? ModeloControlador
    {
        get => this.modeloControlador;
        private set
        {
            // Assigning an equal value returns early, so PropertyChanged is raised only when the
            // model really changes.
            if (Object.Equals (this.modeloControlador, value))
                return;

            this.modeloControlador = value;
            OnPropertyChanged ();
        }
    }

    public ICommand ComandoSalvar { get; }

    protected SessaoDoDispositivo SessaoDoDispositivo
    {
        get => this.sessaoDoDispositivo;
        private set
        {
            if (Object.Equals (this.sessaoDoDispositivo, value))
                return;

            this.sessaoDoDispositivo = value;
            OnPropertyChanged ();
        }
    }

    protected override async Task OnRunStarting (IdentidadeTipoControladorFertil input)
    {

        // The reply carries either a device session or a warning value, never both.
        Result<SessaoDoDispositivo, AvisosSessaoDoDispositivo> consulta = await Bus.Send 
            (new ObterSessaoDoDispositivo ()).WithSync ();

        if (!consulta.TryGetValue (out SessaoDoDispositivo sessaoDoDispositivo,
            out AvisosSessaoDoDispositivo aviso))
        {
            await MessageDialog.ShowAsync 
            ($"Aviso: '{aviso}'.", 
                "Sessao do Dispositivo não inicializado", EventLevel.Warning, MessageDialogResult.Ok).WithSync ();
                    // Navigates back and returns, so the factory and configuration loading never
                    // run without a valid session.
                    await this.TaskComandoVoltar ().WithSync ();
            return;
        }

        // Stored before the model is built, because LerConfiguracao receives this property.
        SessaoDoDispositivo = sessaoDoDispositivo;

        FabricaControladorFertil fabrica = new (Bus, SynchronizationContext);
        // Assigning through the property raises PropertyChanged before the configuration is read.
        this.ModeloControlador = fabrica.Criar (input);
        await this.ModeloControlador.LerConfiguracao (SessaoDoDispositivo).WithSync ();

    }


    protected virtual async Task<Boolean> TaskComandoSalvar ()
    {
        // Fails if saving is triggered before OnRunStarting has built the model, for example after
        // the session query failed; otherwise it returns the Boolean from SalvarConfiguracao.
        Requires.NotNull (ModeloControlador, nameof (ModeloControlador));
        return await ModeloControlador.SalvarConfiguracao ().WithSync ();
    }

}
