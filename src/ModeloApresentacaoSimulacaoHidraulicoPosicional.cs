/*
 * Provides two variants of the simulation model that differ only in the motor-controller message
 * family they use. At run start each checks that the controller identity belongs to its own
 * family, and only then does it hand over to the base start logic. Each registers on the Bus for
 * its family's motor status event and turns every event into a RetornoEventoEletronica call with
 * rpm and total revolutions. Speed and stop commands go out through Bus.Send, and a command counts
 * as accepted only when the reply carries no warning.
 */
using Solribex.Framework.Aplicacao.Messaging;
using Solribex.Maquina.Cadastro.ServicoAplicacao.DominioControlador.ModuloFertil.TiposControlador;
using Solribex.Maquina.Controladores.ControladorFertil.ModeloApresentacao.Base;
using Solribex.Maquina.Controladores.ControladorFertil.ModeloApresentacao.Cadastro;
using Solribex.Maquina.Embarcado.Componentes.Mensagens.ModuloFrequencia.ControladoresMotor;
using Solribex.Maquina.Embarcado.Componentes.Mensagens.ModuloFrequencia.ControladoresMotor.Dados;
using Solribex.Maquina.Embarcado.Componentes.Mensagens.ModuloFrequencia.ControladoresMotor.Eventos;
using Solribex.Maquina.Embarcado.Componentes.Mensagens.ModuloFrequencia.ControladoresMotorPosicional;
using Solribex.Maquina.Embarcado.Componentes.Mensagens.ModuloFrequencia.ControladoresMotorPosicional.Dados;
using Solribex.Maquina.Embarcado.Componentes.Mensagens.ModuloFrequencia.ControladoresMotorPosicional.Eventos;
using Solribex.Maquina.Mensagens.ModuloEmbarcado.Componentes.Dados;
using Solribex.Presentation.View;
using Solribex.Presentation.View.UseCase;

namespace Solribex.Maquina.Controladores.ControladorFertil.ModeloApresentacao;

/// <summary>
/// Variant that talks to hydraulic motor controllers through the ControladoresMotor messages.
/// </summary>
public class ModeloApresentacaoSimulacaoHidraulico : ModeloApresentacaoSimulacaoBase
{
    public ModeloApresentacaoSimulacaoHidraulico(Bus bus, MessageDialog messageDialog, SynchronizationContext synchronizatonContext,
        NavigationController navigationController, Factory<PresenterBase<ModeloApresentacaoTabelaCalibracao, EntradaTabelaCalibracao, Void>> fabricaTabela)
        : base(bus, messageDialog, synchronizatonContext, navigationController, fabricaTabela)
    { }

    /// <summary>
    /// This override is not async, so an invalid identity throws directly to the caller instead of
    /// being stored in a returned Task.
    /// </summary>
    protected override Task OnRunStarting(ModeloControladorFertil input)
    {
        IdentidadeTipoControladorFertil identidade = input.Identidade;
        // Only the four hydraulic identities pass; any other throws, so the base run never starts
        // without a known controller type.
        if (identidade != IdentidadeTipoControladorFertil.Produto1Hidraulico
            && identidade != IdentidadeTipoControladorFertil.Produto1HidraulicoZalrevia
            && identidade != IdentidadeTipoControladorFertil.Produto2Hidraulico
            && identidade != IdentidadeTipoControladorFertil.Produto3Hidraulico)
            throw new InvalidOperationException("Informe um tipo de controlador hidraulico válido.");

        return base.OnRunStarting(input);
    }

    /// <summary>
    /// Returns the Bus registration for hydraulic status events, and the base class keeps that
    /// handle. Each event is routed to EventoStatusControladorMotorAlterado.
    /// </summary>
    protected override IDisposable RegistrarEventoMotor()
        => this.Bus.RegisterEventHandler<StatusControladorMotorAlterado>(new TransientEventMessageHandler<StatusControladorMotorAlterado>(EventoStatusControladorMotorAlterado));

    /// <summary>
    /// The command targets the component on the device of the current session.
    /// CancellationToken.None means the wait for the reply cannot be cancelled from here.
    /// </summary>
    protected override async Task<bool> EnviarComandoControlador(IdentidadeComponente identidadeComponente, float rpm, bool parar = false)
    {
        // Stopping is sent as an explicit command of 0 rpm rather than a separate stop message.
        // Any reply other than Nenhum is reported as false, so callers cannot tell which warning
        // came back.
        AvisosControladorMotor aviso = await this.Bus.Send<AvisosControladorMotor>(new AlterarComandoControladorMotor(SessaoDoDispositivo.Identidade.IdentidadeDispositivo, identidadeComponente, parar ? new ComandoControladorMotor(0) : new ComandoControladorMotor(rpm)), CancellationToken.None).WithSync();
        return aviso == AvisosControladorMotor.Nenhum;
    }

    private Task EventoStatusControladorMotorAlterado(StatusControladorMotorAlterado notification, CancellationToken cancellationToken)
    {
        // Passes the controller's unfiltered rpm and its total revolution count to the shared base
        // handling.
        this.RetornoEventoEletronica(notification.IdentidadeComponente, notification.StatusControladorMotor.RotacoesPorMinuto, notification.StatusControladorMotor.TotalDeVoltas);
        return Task.CompletedTask;
    }

}

/// <summary>
/// Variant that talks to positional motor controllers through the ControladoresMotorPosicional
/// messages.
/// </summary>
public class ModeloApresentacaoSimulacaoPosicional : ModeloApresentacaoSimulacaoBase
{
    public ModeloApresentacaoSimulacaoPosicional(Bus bus, MessageDialog messageDialog, SynchronizationContext synchronizatonContext,
        NavigationController navigationController, Factory<PresenterBase<ModeloApresentacaoTabelaCalibracao, EntradaTabelaCalibracao, Void>> fabricaTabela)
        : base(bus, messageDialog, synchronizatonContext, navigationController, fabricaTabela)
    { }

    /// <summary>
    /// Being async, this override stores an invalid-identity exception in the returned Task, so the
    /// failure surfaces only when that Task is awaited.
    /// </summary>
    protected override async Task OnRunStarting(ModeloControladorFertil input)
    {
        IdentidadeTipoControladorFertil identidade = input.Identidade;
        // Only the four positional identities are accepted; a hydraulic identity throws before
        // base.OnRunStarting runs.
        if (identidade != IdentidadeTipoControladorFertil.Produto1Posicional
            && identidade != IdentidadeTipoControladorFertil.Produto1PosicionalZalrevia
            && identidade != IdentidadeTipoControladorFertil.Produto2Posicional
            && identidade != IdentidadeTipoControladorFertil.Produto3Posicional)
            throw new InvalidOperationException("Informe um tipo de controlador posicional válido.");

        await base.OnRunStarting(input).WithSync();
    }

    /// <summary>
    /// Registers for positional status events rather than hydraulic ones, so only this family's
    /// notifications reach the model.
    /// </summary>
    protected override IDisposable RegistrarEventoMotor()
        => this.Bus.RegisterEventHandler<StatusControladorMotorPosicionalAlterado>(new TransientEventMessageHandler<StatusControladorMotorPosicionalAlterado>(EventoStatusControladorMotorPosicionalAlterado));

    /// <summary>
    /// A stop is sent as a parameterless positional command rather than a command of 0 rpm. Any
    /// warning other than Nenhum yields false.
    /// </summary>
    protected override async Task<bool> EnviarComandoControlador(IdentidadeComponente identidadeComponente, float rpm, bool parar = false)
    {
        AvisosControladorMotorPosicional aviso = await this.Bus.Send<AvisosControladorMotorPosicional>(new AlterarComandoControladorMotorPosicional(SessaoDoDispositivo.Identidade.IdentidadeDispositivo, identidadeComponente, parar ? new ComandoControladorMotorPosicional() : new ComandoControladorMotorPosicional(rpm)), CancellationToken.None).WithSync();
        return aviso == AvisosControladorMotorPosicional.Nenhum;
    }

    private Task EventoStatusControladorMotorPosicionalAlterado(StatusControladorMotorPosicionalAlterado notification, CancellationToken cancellationToken)
    {
        // Uses the filtered rpm reading, unlike the hydraulic variant, together with the total
        // revolution count.
        this.RetornoEventoEletronica(notification.IdentidadeComponente, notification.StatusControladorMotorPosicional.RotacoesPorMinutoFiltrado, notification.StatusControladorMotorPosicional.TotalDeVoltas);
        return Task.CompletedTask;
    }

}
