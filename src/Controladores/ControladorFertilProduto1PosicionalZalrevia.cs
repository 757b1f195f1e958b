/*
 * Drives a fertilizer product through a position sensor, one positional motor controller and one
 * transistor output per section, all reached through services over the message Bus. Checking and
 * automatic configuration walk the same three groups in the same order (sensor, motor controller,
 * transistors) and return false at the first step that fails. On initialization, when already
 * configured, the theoretical components are read and applied to the real ones, which are kept in
 * fields. Handlers for transistor output events are then registered into a container that is
 * released on finalization, on re-initialization or on Dispose.
 */
using Solribex.Framework.Aplicacao.Messaging;
using Solribex.Maquina.Cadastro.ServicoAplicacao.DominioControlador.ModuloBase.DispositivosControlando;
using Solribex.Maquina.Cadastro.ServicoAplicacao.DominioControlador.ModuloFertil.TiposControlador;
using Solribex.Maquina.Cadastro.ServicoAplicacao.DominioEmbarcado.Componentes;
using Solribex.Maquina.Cadastro.ServicoAplicacao.DominioOperacao.SessoesDeTrabalho;
using Solribex.Maquina.Embarcado.Componentes.Mensagens;
using Solribex.Maquina.Embarcado.Componentes.Mensagens.ModuloBasico.SaidasTransistor.Eventos;
using Solribex.Maquina.Embarcado.Componentes.Mensagens.ModuloFrequencia.ControladoresMotorPosicional.Dados;
using Solribex.Maquina.Embarcado.ComponentesTeorico.Mensagens.ModuloFrequencia.ControladoresMotorPosicional.Dados;
using Solribex.Maquina.Mensagens.ModuloControlador.DispositivosControlando.Dados;
using Solribex.Maquina.Mensagens.ModuloEmbarcado.ComponentesTeorico.Dados;
using Solribex.Maquina.Mensagens.ModuloEmbarcado.Microcontroladores.Dados;
using SaidaTransistor = Solribex.Maquina.Embarcado.Componentes.Mensagens.ModuloBasico.SaidasTransistor.Dados.SaidaTransistor;
using SaidaTransistorTeorica = Solribex.Maquina.Embarcado.ComponentesTeorico.Mensagens.ModuloBasico.SaidasTransistor.Dados.SaidaTransistorTeorica;

namespace Solribex.Maquina.Controladores.ControladorFertil.ModeloApresentacao.Controladores;

public class ControladorFertilProduto1PosicionalZalrevia : Cadastro.ModeloControladorFertil, IDisposable
{
    /// <summary>
    /// Real motor controller fetched in InicializarEletronica; it stays null until that step
    /// reaches it.
    /// </summary>
    private ControladorMotorPosicional controladorMotor;
    /// <summary>
    /// Real transistor outputs fetched for the ComponenteTeorico0 of every section.
    /// </summary>
    private SaidaTransistor[] transistores;
    /// <summary>
    /// Holds the Bus event handler registrations so they can be released together; a new container
    /// replaces it on each initialization.
    /// </summary>
    private DisposableContainer disposable;

    public ControladorFertilProduto1PosicionalZalrevia(Bus bus, SynchronizationContext synchronizationContext) : base(bus, synchronizationContext)
    {
        // Fixes this controller's type identity from the product's enum value through the
        // fertilizer type service.
        IdentidadeTipoControlador = ServicoTipoControladorFertil.TipoControlador(IdentidadeTipoControladorFertil.Produto1PosicionalZalrevia);
    }

    public override async Task<bool> ChecarConfiguracao(CancellationToken cancellationToken)
    {
        // Every check below reads DispositivoControlando, so a device must already be assigned.
        Validation.Requires.NotNull(DispositivoControlando, "DispositivoControlando");

        // Each check returns false early, so later component groups are not checked once an
        // earlier one fails.
        if (!await ServicoComponenteSensorPosicao.ChecarComPreciso(Bus, Solicitante, DispositivoControlando.ComponenteTeoricoSensorPosicao, cancellationToken)) return false;

        if (!await ServicoComponenteControladorMotorPosicional.Checar(Bus, Solicitante, DispositivoControlando.ComponenteTeorico1, cancellationToken)) return false;

        // Each section contributes exactly one transistor, its ComponenteTeorico0, so the list has
        // one entry per section.
        ComponenteTeorico[] transistoresList = DispositivoControlando.SecoesComponente.Select(x => x.ComponenteTeorico0).ToArray();
        if (!await ServicoComponenteSaidaTransistor.Checar(Bus, Solicitante, transistoresList, cancellationToken)) return false;

        return true;
    }

    public override async Task<bool> ConfigurarAutomaticamente(CancellationToken cancellationToken)
    {
        Validation.Requires.NotNull(DispositivoControlando, "DispositivoControlando");

        // The microcontroller is looked up from the device's electronic identity, and all three
        // theoretical configurations below are bound to it.
        IdentidadeMicrocontrolador identidadeMicrocontrolador = await ServicoSessaoDeTrabalho.ObterMicrocontrolador(Bus, Solicitante, DispositivoControlando.IdentidadeEletronica, cancellationToken);

        if (!await ServicoComponenteSensorPosicao.ConfigurarTeoricoComPreciso(Bus, Solicitante, identidadeMicrocontrolador, DispositivoControlando.ComponenteTeoricoSensorPosicao, cancellationToken)) return false;

        // ComponenteTeorico1 and ComponenteTeorico2 are passed as single-element arrays because
        // the service takes lists of components.
        if (!await ServicoComponenteControladorMotorPosicional.ConfigurarTeorico(Bus, Solicitante, identidadeMicrocontrolador, [DispositivoControlando.ComponenteTeorico1], [DispositivoControlando.ComponenteTeorico2], cancellationToken)) return false;

        ComponenteTeorico[] transistoresList = DispositivoControlando.SecoesComponente.Select(x => x.ComponenteTeorico0).ToArray();
        if (!await ServicoComponenteSaidaTransistor.ConfigurarTeorico(Bus, Solicitante, identidadeMicrocontrolador, transistoresList, cancellationToken)) return false;

        return true;
    }

    protected override void Dispose(bool disposing)
    {
        // Releases the Bus handlers before the base class disposes its own resources.
        disposable?.Dispose();
        base.Dispose(disposing);
    }

    protected override async Task ControladorInicializado(CancellationToken cancellationToken)
    {
        await base.ControladorInicializado(cancellationToken);

        // The && short-circuits, so the electronics are only initialized when the controller is
        // already configured.
        if (Configurado && !await InicializarEletronica(cancellationToken))
        {
            Validation.Verify.Operation(controladorMotor is not null, StringsFertil.ComponenteNaoEncontrado);
            Validation.Verify.Operation(transistores is not null, StringsFertil.ComponenteNaoEncontrado);
        }

        // Releasing the previous container first keeps a repeated initialization from registering
        // every handler twice.
        disposable?.Dispose();
        disposable = new DisposableContainer();
        // All five transistor output event types route to the same EventoEletronica handler.
        disposable.Add(Bus.RegisterEventHandler<ComandoSaidaTransistorAlterado>(new TransientEventMessageHandler<ComandoSaidaTransistorAlterado>(EventoEletronica)));
        disposable.Add(Bus.RegisterEventHandler<ConfiguracaoSaidaTransistorAlterada>(new TransientEventMessageHandler<ConfiguracaoSaidaTransistorAlterada>(EventoEletronica)));
        disposable.Add(Bus.RegisterEventHandler<StatusSaidaTransistorAlterado>(new TransientEventMessageHandler<StatusSaidaTransistorAlterado>(EventoEletronica)));
        disposable.Add(Bus.RegisterEventHandler<SaidaTransistorCadastrada>(new TransientEventMessageHandler<SaidaTransistorCadastrada>(EventoEletronica)));
        disposable.Add(Bus.RegisterEventHandler<SaidaTransistorDescadastrada>(new TransientEventMessageHandler<SaidaTransistorDescadastrada>(EventoEletronica)));
    }

    protected override async Task ControladorFinalizado(CancellationToken cancellationToken)
    {
        await base.ControladorFinalizado(cancellationToken);
        // Handlers are released after base finalization, so events keep reaching this controller
        // until the base class has finished.
        disposable?.Dispose();
    }

    protected override Task Controlando()
    {
        base.Controlando();

        return Task.CompletedTask;
    }

    protected override Task ChecandoAlarmes()
    {
        return Task.CompletedTask;
    }

    #region Inicializacao

    private async Task<bool> InicializarEletronica(CancellationToken cancellationToken = default)
    {
        // The sensor is configured first; a failure here leaves the motor controller and
        // transistor fields untouched.
        if (!await ServicoComponenteSensorPosicao.ConfigurarComPreciso(Bus, Solicitante, DispositivoControlando.ComponenteTeoricoSensorPosicao, cancellationToken)) return false;

        // The theoretical description is read before the real component so that Configurar can
        // apply one onto the other; both are verified non-null before that call.
        ControladorMotorPosicionalTeorico[] controladorTeorico = await ServicoComponenteControladorMotorPosicional.ObterTeorico(Bus, Solicitante, [DispositivoControlando.ComponenteTeorico1], cancellationToken);

        controladorMotor = await ServicoComponenteControladorMotorPosicional.Obter(Bus, Solicitante, DispositivoControlando.ComponenteTeorico1, cancellationToken);

        Validation.Verify.Operation(controladorTeorico is not null, StringsFertil.ComponenteTeoricoNaoEncontrado);
        Validation.Verify.Operation(controladorMotor is not null, StringsFertil.ComponenteNaoEncontrado);

        // Passes the single real controller as a one-element array to match the theoretical array.
        if (!await ServicoComponenteControladorMotorPosicional.Configurar(Bus, Solicitante, controladorTeorico, [controladorMotor], cancellationToken)) return false;

        // Builds the same per-section transistor list used by ChecarConfiguracao and
        // ConfigurarAutomaticamente.
        ComponenteTeorico[] transistoresList = DispositivoControlando.SecoesComponente.Select(x => x.ComponenteTeorico0).ToArray();
        SaidaTransistorTeorica[] transistorTeorico = await ServicoComponenteSaidaTransistor.ObterTeorico(Bus, Solicitante, transistoresList, cancellationToken);
        transistores = await ServicoComponenteSaidaTransistor.Obter(Bus, Solicitante, transistoresList, cancellationToken);

        Validation.Verify.Operation(transistorTeorico is not null, StringsFertil.ComponenteTeoricoNaoEncontrado);
        Validation.Verify.Operation(transistores is not null, StringsFertil.ComponenteNaoEncontrado);

        // Applies the theoretical transistor settings onto the real outputs fetched just above.
        if (!await ServicoComponenteSaidaTransistor.Configurar(Bus, Solicitante, transistorTeorico, transistores, cancellationToken)) return false;

        return true;
    }

    #endregion

    #region Eventos do Barramento

    private Task EventoEletronica(EventoComponente notification, CancellationToken cancellationToken)
    {
        // Events can arrive while no device is assigned, so the handler returns without work in
        // that case.
        if (DispositivoControlando is null) return Task.CompletedTask;

        for (int i = 0; i < DispositivoControlando.Secoes.Count; i++)
        {
        }

        return Task.CompletedTask;
    }

    #endregion
}
