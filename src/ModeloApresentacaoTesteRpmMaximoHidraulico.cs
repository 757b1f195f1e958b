/*
 * Runs the maximum-RPM test for hydraulic fertilizer controllers on top of the shared base model.
 * Before a run starts it rejects any controller type that is not hydraulic. It subscribes to motor
 * status and motor-unregistered events on the bus. Each RPM command is sent as a bus message, and
 * a warning reply marks the section as having no communication. Status updates are applied on the
 * synchronization context, and an unregistered motor stops a running test. The save, restore and
 * section-loading hooks do nothing for this controller type.
 */
#region Using Directives

using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Solribex.Maquina.Cadastro.ServicoAplicacao.DominioControlador.ModuloFertil.TiposControlador;
using Solribex.Maquina.Controladores.ControladorFertil.ModeloApresentacao.Base;
using Solribex.Maquina.Embarcado.Componentes.Mensagens.ModuloFrequencia.ControladoresMotor.Dados;
using Solribex.Maquina.Embarcado.Componentes.Mensagens.ModuloFrequencia.ControladoresMotor.Eventos;
using Solribex.Maquina.Embarcado.Componentes.Mensagens.ModuloFrequencia.ControladoresMotor;
using Solribex.Framework.Aplicacao.Messaging;
using Solribex.Presentation.View;

#endregion

namespace Solribex.Maquina.Controladores.ControladorFertil.ModeloApresentacao;

public class ModeloApresentacaoTesteRpmMaximoHidraulico : ModeloApresentacaoTesteRpmMaximoBase
{
    #region Construtores

    public ModeloApresentacaoTesteRpmMaximoHidraulico(Bus bus, MessageDialog messageDialog, SynchronizationContext synchronizatonContext, NavigationController navigationController) :
        base(bus, messageDialog, synchronizatonContext, navigationController)
    {
    }

    #endregion Construtores

    protected override Task OnRunStarting(IdentidadeTipoControladorFertil input)
    {
        // Only three hydraulic product identities and the Zalrevia hydraulic variant pass; any
        // other type throws here, before the base start logic runs.
        if ((input != IdentidadeTipoControladorFertil.Produto1Hidraulico
            && input != IdentidadeTipoControladorFertil.Produto2Hidraulico
            && input != IdentidadeTipoControladorFertil.Produto3Hidraulico)
            && input != IdentidadeTipoControladorFertil.Produto1HidraulicoZalrevia)
        {
            throw new InvalidOperationException("Informe um tipo de controlador hidraulico válido.");
        }

        return base.OnRunStarting(input);
    }

    #region Implementação dos métodos abstratos

    /// <summary>
    /// Both subscriptions go back to the base class as one array of handles.
    /// </summary>
    protected override IDisposable[] RegistrarEventosMotor()
    {
        return [
            Bus.RegisterEventHandler<StatusControladorMotorAlterado>(FuncaoEventoStatusControladorMotorHidraulicoAlterado),
            Bus.RegisterEventHandler<ControladorMotorDescadastrado>(FuncaoEventoMotorDesconectado)
        ];
    }

    /// <summary>
    /// Only the component identity is checked here; a failed check flags the section as without
    /// communication and reports false.
    /// </summary>
    protected override ValueTask<bool> ConfigurarSecaoEspecifico(DadosRpmMaximoSecao secao, float rpmSetPointMax)
    {
        if (!ValidaIdentidadeComponente(secao.IdentidadeComponente))
        {
            secao.SemComunicacao = true;

            return ValueTask.FromResult(false);
        }

        return ValueTask.FromResult(true);
    }

    protected override async Task<bool> EnviarComandoControlador(DadosRpmMaximoSecao secao, float rpm)
    {
        AvisosControladorMotor aviso = await Bus.Send(new AlterarComandoControladorMotor(SessaoDoDispositivo.Identidade.IdentidadeDispositivo, secao.IdentidadeComponente, new ComandoControladorMotor(rpm)), CancellationToken.None).WithSync();

        // The flag only ever moves to true: after one warning, a later reply of Nenhum still
        // leaves SemComunicacao set.
        secao.SemComunicacao = secao.SemComunicacao || aviso != AvisosControladorMotor.Nenhum;

        // The command counts as successful only when the reply carries no warning.
        return aviso == AvisosControladorMotor.Nenhum;
    }

    #endregion Implementação dos métodos abstratos

    #region EventHandlers

    protected Task FuncaoEventoStatusControladorMotorHidraulicoAlterado(StatusControladorMotorAlterado notification, CancellationToken cancellationToken)
    {
        if (ProdutoSelecionado == null)
            return Task.CompletedTask;

        // Notifications for components outside the selected product are ignored.
        var secao = ProdutoSelecionado.ObterSecaoPelaIdentidade(notification.IdentidadeComponente);
        if (secao == null)
            return Task.CompletedTask;

        // Send is synchronous, so the section data is updated on the context's thread before the
        // handler returns.
        SynchronizationContext.Send(_ =>
            {
                AtualizarDadosSecao(secao, notification.StatusControladorMotor.RotacoesPorMinuto);
            }
        , null);

        return Task.CompletedTask;
    }

    protected Task FuncaoEventoMotorDesconectado(ControladorMotorDescadastrado notification, CancellationToken cancellationToken)
    {
        // Nothing is done unless a test is running and a product and section are selected; a
        // non-global section also needs a component identity.
        if (!TesteIniciado || SecaoSelecionada == null || ProdutoSelecionado == null || (!SecaoSelecionada.SecaoGlobal && SecaoSelecionada.IdentidadeComponente == null))
            return Task.CompletedTask;

        // A global section reacts to any motor leaving, while a specific section reacts only to
        // its own component.
        if (SecaoSelecionada.SecaoGlobal || SecaoSelecionada.IdentidadeComponente == notification.IdentidadeComponente)
        {
            // A section already marked without communication does not trigger a stop again.
            if (!SecaoSelecionada.SemComunicacao)
            {
                ComandoPararTesteRpm.Execute(null);
            }
        }

        return Task.CompletedTask;
    }

    #endregion EventHandlers

    #region Métodos específicos da classe

    /// <summary>
    /// No hydraulic-specific data is saved, so saving always reports success.
    /// </summary>
    protected override Task<bool> SalvarControladorEspecifico()
    {
        return Task.FromResult(true);
    }

    protected override Task RestaurarDadosControladorEspecifico()
    {
        return Task.CompletedTask;
    }

    protected override Task CarregarConfiguracoesSecoesEspecifico(IEnumerable<DadosRpmMaximoSecao> secoes)
    {
        return Task.CompletedTask;
    }

    #endregion Métodos específicos da classe
}
