/*
 * Checks, sets up and starts the components that a ModeloControladorFertil of type
 * Produto1HidraulicoZalrevia uses: a SensorPosicao component, one ControladorMotor and one
 * SaidaTransistor per section. ChecarConfiguracao and ConfigurarAutomaticamente work on the
 * theoretical components over the Bus. ControladorInicializado calls InicializarEletronica to
 * fetch and configure the real components, then subscribes to transistor-output events. Those
 * subscriptions live in a DisposableContainer that is replaced on each initialization and disposed
 * on finalization and on Dispose. In every sequence, a step that returns false ends the sequence
 * at once.
 */
using Solribex.Framework.Aplicacao.Messaging;
using Solribex.Maquina.Embarcado.Componentes.Mensagens.ModuloBasico.SaidasTransistor.Dados;
using Solribex.Maquina.Embarcado.Componentes.Mensagens.ModuloBasico.SaidasTransistor.Eventos;
using Solribex.Maquina.Embarcado.Componentes.Mensagens.ModuloFrequencia.ControladoresMotor.Dados;
using Solribex.Maquina.Cadastro.ServicoAplicacao.DominioControlador.ModuloBase.DispositivosControlando;
using Solribex.Maquina.Controladores.ControladorFertil.ModeloApresentacao.Cadastro;
using Solribex.Maquina.Cadastro.ServicoAplicacao.DominioControlador.ModuloFertil.TiposControlador;
using Solribex.Maquina.Cadastro.ServicoAplicacao.DominioEmbarcado.Componentes;
using Solribex.Maquina.Cadastro.ServicoAplicacao.DominioOperacao.SessoesDeTrabalho;
using Solribex.Maquina.Mensagens.ModuloEmbarcado.ComponentesTeorico.Dados;
using Solribex.Maquina.Mensagens.ModuloEmbarcado.Microcontroladores.Dados;

namespace Solribex.Maquina.Controladores.ControladorFertil.ModeloApresentacao.Controladores;

public class ControladorFertilProduto1HidraulicoZalrevia :
    ModeloControladorFertil,
    IDisposable
{
    /// <summary>
    /// Real motor controller fetched in InicializarEletronica; ControladorInicializado checks it is
    /// non-null when that setup returns false.
    /// </summary>
    ControladorMotor controladorMotor;
    /// <summary>
    /// Real transistor outputs, one per entry of SecoesComponente, fetched in
    /// InicializarEletronica.
    /// </summary>
    SaidaTransistor[] transistores;

    /// <summary>
    /// Holds the event subscriptions; it is null until the first ControladorInicializado.
    /// </summary>
    DisposableContainer disposable;

    public ControladorFertilProduto1HidraulicoZalrevia(Bus bus, SynchronizationContext synchronizationContext)
        : base(bus, synchronizationContext)
    {
        // The controller type is fixed once, at construction, from the Produto1HidraulicoZalrevia
        // identity.
        IdentidadeTipoControlador = ServicoTipoControladorFertil.TipoControlador(IdentidadeTipoControladorFertil.Produto1HidraulicoZalrevia);
    }

    public override async Task<bool> ChecarConfiguracao(CancellationToken cancellationToken = default)
    {
        // Throws when no DispositivoControlando is set, before any Bus call is made.
        Solribex.Validation.Requires.NotNull(DispositivoControlando, nameof(DispositivoControlando));

        // Checks run in the order sensor, motor controller, transistors. The first false ends the
        // method with false, so later components go unchecked.
        if (!await ServicoComponenteSensorPosicao.ChecarComPreciso(Bus, Solicitante, DispositivoControlando.ComponenteTeoricoSensorPosicao, cancellationToken)) return false;
        if (!await ServicoComponenteControladorMotor.Checar(Bus, Solicitante, DispositivoControlando.ComponenteTeorico1, cancellationToken)) return false;

        // Each section contributes its ComponenteTeorico0, so three sections give a three-element
        // array.
        var transistoresList = DispositivoControlando.SecoesComponente.Select(x => x.ComponenteTeorico0).ToArray();
        if (!await ServicoComponenteSaidaTransistor.Checar(Bus, Solicitante, transistoresList, cancellationToken)) return false;

        return true;
    }

    public override async Task<bool> ConfigurarAutomaticamente(CancellationToken cancellationToken = default)
    {
        Solribex.Validation.Requires.NotNull(DispositivoControlando, nameof(DispositivoControlando));

        // The microcontroller identity is looked up once from IdentidadeEletronica and shared by
        // all three ConfigurarTeorico calls.
        var identidadeMicrocontrolador = await ServicoSessaoDeTrabalho.ObterMicrocontrolador(Bus, Solicitante, DispositivoControlando.IdentidadeEletronica, cancellationToken);

        if (!await ServicoComponenteSensorPosicao.ConfigurarTeoricoComPreciso(Bus, Solicitante, identidadeMicrocontrolador, DispositivoControlando.ComponenteTeoricoSensorPosicao, cancellationToken)) return false;
        // ComponenteTeorico1 and ComponenteTeorico2 are each passed as a one-element collection.
        if (!await ServicoComponenteControladorMotor.ConfigurarTeorico(Bus, Solicitante, identidadeMicrocontrolador, [DispositivoControlando.ComponenteTeorico1], [DispositivoControlando.ComponenteTeorico2], cancellationToken)) return false;

        ComponenteTeorico[] transistoresList = DispositivoControlando.SecoesComponente.Select(x => x.ComponenteTeorico0).ToArray();
        if (!await ServicoComponenteSaidaTransistor.ConfigurarTeorico(Bus, Solicitante, identidadeMicrocontrolador, transistoresList, cancellationToken)) return false;

        return true;
    }

    protected override void Dispose(bool disposing)
    {
        // Subscriptions are released before the base class disposes.
        disposable?.Dispose();
        base.Dispose(disposing);
    }

    protected override async Task ControladorInicializado(CancellationToken cancellationToken)
    {
        await base.ControladorInicializado(cancellationToken);

        // Setup is attempted only when Configurado is true. If it returns false, the check below
        // throws only when the motor controller was never obtained; otherwise start-up goes on and
        // events are still subscribed.
        if (Configurado && !await InicializarEletronica(cancellationToken))
        {
            Solribex.Validation.Verify.Operation(controladorMotor is not null, StringsFertil.ComponenteNaoEncontrado);
        }

        // Releasing the previous container first keeps a second initialization from leaving
        // duplicate handlers registered.
        disposable?.Dispose();

        disposable = new DisposableContainer();

        // All five transistor-output events are routed to the same EventoEletronica handler.
        disposable.Add(Bus.RegisterEventHandler<ComandoSaidaTransistorAlterado>(new TransientEventMessageHandler<ComandoSaidaTransistorAlterado>(EventoEletronica)));
        disposable.Add(Bus.RegisterEventHandler<ConfiguracaoSaidaTransistorAlterada>(new TransientEventMessageHandler<ConfiguracaoSaidaTransistorAlterada>(EventoEletronica)));
        disposable.Add(Bus.RegisterEventHandler<StatusSaidaTransistorAlterado>(new TransientEventMessageHandler<StatusSaidaTransistorAlterado>(EventoEletronica)));

        disposable.Add(Bus.RegisterEventHandler<SaidaTransistorCadastrada>(new TransientEventMessageHandler<SaidaTransistorCadastrada>(EventoEletronica)));
        disposable.Add(Bus.RegisterEventHandler<SaidaTransistorDescadastrada>(new TransientEventMessageHandler<SaidaTransistorDescadastrada>(EventoEletronica)));
    }
    protected override async Task ControladorFinalizado(CancellationToken cancellationToken)
    {
        await base.ControladorFinalizado(cancellationToken);
        // Base finalization runs first, then the subscriptions are dropped.
        disposable?.Dispose();
    }
    private async Task<bool> InicializarEletronica(CancellationToken cancellationToken = default)
    {
        // Steps run in the order sensor, motor controller, transistors. A false from any
        // Configurar step returns false and leaves in place the fields set by earlier steps.
        if (!await ServicoComponenteSensorPosicao.ConfigurarComPreciso(Bus, Solicitante, DispositivoControlando.ComponenteTeoricoSensorPosicao, cancellationToken)) return false;

        var controladorTeorico = await ServicoComponenteControladorMotor.ObterTeorico(Bus, Solicitante, [DispositivoControlando.ComponenteTeorico1], cancellationToken);
        controladorMotor = await ServicoComponenteControladorMotor.Obter(Bus, Solicitante, DispositivoControlando.ComponenteTeorico1, cancellationToken);

        // A missing theoretical or real component throws here rather than making the method return
        // false.
        Solribex.Validation.Verify.Operation(controladorTeorico is not null, StringsFertil.ComponenteTeoricoNaoEncontrado);
        Solribex.Validation.Verify.Operation(controladorMotor is not null, StringsFertil.ComponenteNaoEncontrado);

        if (!await ServicoComponenteControladorMotor.Configurar(Bus, Solicitante, controladorTeorico, [controladorMotor], cancellationToken)) return false;

        ComponenteTeorico[] transistoresList = DispositivoControlando.SecoesComponente.Select(x => x.ComponenteTeorico0).ToArray();

        var transistorTeorico = await ServicoComponenteSaidaTransistor.ObterTeorico(Bus, Solicitante, transistoresList, cancellationToken);
        transistores = await ServicoComponenteSaidaTransistor.Obter(Bus, Solicitante, transistoresList, cancellationToken);

        Solribex.Validation.Verify.Operation(transistorTeorico is not null, StringsFertil.ComponenteTeoricoNaoEncontrado);
        Solribex.Validation.Verify.Operation(transistores is not null, StringsFertil.ComponenteNaoEncontrado);

        if (!await ServicoComponenteSaidaTransistor.Configurar(Bus, Solicitante, transistorTeorico, transistores, cancellationToken)) return false;

        return true;
    }
    private Task EventoEletronica(Embarcado.Componentes.Mensagens.EventoComponente notification, CancellationToken cancellationToken)
    {
        // Both paths return a completed task, so the handler does no work for any event.
        if (DispositivoControlando is null) return Task.CompletedTask;

        return Task.CompletedTask;
    }
}
