/*
 * Runs a fertilizer controller with three products per section, each driven by its own positional
 * motor controller. ChecarConfiguracao and ConfigurarAutomaticamente check and set up the position
 * sensor, the motors and (when configuring) the product sensors through bus services. On
 * initialization, InicializarEletronica fetches the motor controllers and splits them into three
 * per-product arrays. Bus events then keep those arrays' command, configuration and status
 * current, and add to the consumed amount of each product. semaphoreStatus serializes replacing
 * the arrays against deregistration, and syncP1–syncP3 guard each product's status-and-consumption
 * update.
 */
using Solribex.Maquina.Cadastro.ServicoAplicacao.DominioControlador.ModuloFertil.TiposControlador;
using Solribex.Maquina.Cadastro.ServicoAplicacao.DominioEmbarcado.Componentes;
using Solribex.Maquina.Cadastro.ServicoAplicacao.DominioOperacao.SessoesDeTrabalho;
using Solribex.Maquina.Controladores.ControladorFertil.ModeloApresentacao.Cadastro;
using Solribex.Maquina.Embarcado.Componentes.Mensagens.ModuloFrequencia.ControladoresMotorPosicional;
using Solribex.Maquina.Embarcado.Componentes.Mensagens.ModuloFrequencia.ControladoresMotorPosicional.Dados;
using Solribex.Maquina.Embarcado.Componentes.Mensagens.ModuloFrequencia.ControladoresMotorPosicional.Eventos;
using Solribex.Maquina.Mensagens.ModuloControlador.DispositivosControlando.Dados;
using Solribex.Maquina.Mensagens.ModuloEmbarcado.ComponentesTeorico.Dados;
using Solribex.Threading;
using Solribex.Validation;

namespace Solribex.Maquina.Controladores.ControladorFertil.ModeloApresentacao.Controladores;

public class ControladorFertilProduto3Posicional : ModeloControladorFertil
{
    /// <summary>
    /// One lock per product, so the read of the previous revolution total, the status overwrite and
    /// the ConsumidoP* increment happen as one step per product.
    /// </summary>
    private readonly object syncP1 = new();
    private readonly object syncP2 = new();
    private readonly object syncP3 = new();
    /// <summary>
    /// Holds the bus event registrations made in ControladorInicializado. It is disposed on finish
    /// and on Dispose, which stops the handlers.
    /// </summary>
    private DisposableContainer disposable;
    /// <summary>
    /// Starts signalled, so the first waiter proceeds at once. It keeps InicializarEletronica's
    /// replacement of the motor arrays from overlapping with the deregistration handler.
    /// </summary>
    private readonly AsyncAutoResetEvent semaphoreStatus = new(initialState: true);
    /// <summary>
    /// Indexed by section and filled by InicializarEletronica; they stay null until the electronics
    /// initialize successfully, and every handler checks for that first.
    /// </summary>
    private ControladorMotorPosicional[] controladorMotorsP1;
    private ControladorMotorPosicional[] controladorMotorsP2;
    private ControladorMotorPosicional[] controladorMotorsP3;
    private int contAnormalP1;
    private int contAnormalP2;
    private int contAnormalP3;

    public ControladorFertilProduto3Posicional(Solribex.Framework.Aplicacao.Messaging.Bus bus, SynchronizationContext synchronizationContext) : base(bus, synchronizationContext)
    {
        // Sets which controller type this model represents, taken from the fertilizer type
        // service.
        IdentidadeTipoControlador = ServicoTipoControladorFertil.TipoControlador(IdentidadeTipoControladorFertil.Produto3Posicional);
    }

    public override async Task<bool> ChecarConfiguracao(CancellationToken cancellationToken = default)
    {
        Requires.NotNull(DispositivoControlando, nameof(DispositivoControlando));

        // Checks stop at the first failure and return false, so the motors are not checked when
        // the position sensor check fails.
        if (!await ServicoComponenteSensorPosicao.ChecarComPreciso(Bus, Solicitante, DispositivoControlando.ComponenteTeoricoSensorPosicao, cancellationToken).WithSync()) return false;

        IEnumerable<ComponenteTeorico> motoresListP1 = DispositivoControlando.SecoesComponente.Select(x => x.ComponenteTeorico0);
        IEnumerable<ComponenteTeorico> motoresListP2 = DispositivoControlando.SecoesComponente.Select(x => x.ComponenteTeorico2);
        IEnumerable<ComponenteTeorico> motoresListP3 = DispositivoControlando.SecoesComponente.Select(x => x.ComponenteTeorico4);

        // All sections' first-product motors come first, then all second-product motors, then all
        // third-product motors; InicializarEletronica relies on this same grouping when it splits
        // the list into thirds.
        var motoresList = motoresListP1.Concat(motoresListP2).Concat(motoresListP3).ToArray();

        if (!await ServicoComponenteControladorMotorPosicional.Checar(Bus, Solicitante, motoresList, cancellationToken).WithSync()) return false;

        return true;
    }

    public override async Task<bool> ConfigurarAutomaticamente(CancellationToken cancellationToken = default)
    {
        Requires.NotNull(DispositivoControlando, nameof(DispositivoControlando));

        // The microcontroller is resolved once from the device's electronic identity and passed to
        // every configuration step below.
        var identidadeMicrocontrolador = await ServicoSessaoDeTrabalho.ObterMicrocontrolador(Bus, Solicitante, DispositivoControlando.IdentidadeEletronica, cancellationToken).WithSync();

        if (!await ServicoComponenteSensorPosicao.ConfigurarTeoricoComPreciso(Bus, Solicitante, identidadeMicrocontrolador, DispositivoControlando.ComponenteTeoricoSensorPosicao, cancellationToken).WithSync()) return false;

        var motoresP1List = DispositivoControlando.SecoesComponente.Select(x => x.ComponenteTeorico0);
        var motoresP2List = DispositivoControlando.SecoesComponente.Select(x => x.ComponenteTeorico2);
        var motoresP3List = DispositivoControlando.SecoesComponente.Select(x => x.ComponenteTeorico4);

        var motoresList = motoresP1List.Concat(motoresP2List).Concat(motoresP3List).ToArray();

        if (!await ServicoComponenteControladorMotorPosicional.ConfigurarTeorico(Bus, Solicitante, identidadeMicrocontrolador, motoresList, [DispositivoControlando.ComponenteTeorico2], cancellationToken).WithSync()) return false;

        var sensoresP1List = DispositivoControlando.SecoesComponente.Select(x => x.ComponenteTeorico1);
        var sensoresP2List = DispositivoControlando.SecoesComponente.Select(x => x.ComponenteTeorico3);
        var sensoresP3List = DispositivoControlando.SecoesComponente.Select(x => x.ComponenteTeorico5);

        var sensoresList = sensoresP1List.Concat(sensoresP2List).Concat(sensoresP3List).ToArray();

        // Product sensors follow the same grouping as the motors: ComponenteTeorico1, 3 and 5 for
        // products 1, 2 and 3. The result of this call does not affect the value returned.
        await ServicoComponenteSensorAdubo.ConfigurarTeorico(Bus, Solicitante, identidadeMicrocontrolador, sensoresList, cancellationToken).WithSync();

        return true;
    }

    protected override void Dispose(bool disposing)
    {
        // Removes the event registrations before the semaphore is disposed, so the handlers that
        // wait on it are unsubscribed first.
        disposable?.Dispose();
        semaphoreStatus.Dispose();
        base.Dispose(disposing);
    }

    protected override async Task ControladorInicializado(CancellationToken cancellationToken)
    {
        await base.ControladorInicializado(cancellationToken).WithSync();

        // The local copy tracks success through both steps below; when the electronics fail to
        // initialize, the property is cleared as well.
        var configurado = Configurado;

        if (configurado)
        {
            if (!await InicializarEletronica(cancellationToken).WithSync()) Configurado = configurado = false;
        }

        if (configurado)
        {
            // Once configured, all three arrays must exist; Verify.Operation raises an error
            // otherwise.
            Verify.Operation(controladorMotorsP1 != null, StringsFertil.ComponenteNaoEncontrado);
            Verify.Operation(controladorMotorsP2 != null, StringsFertil.ComponenteNaoEncontrado);
            Verify.Operation(controladorMotorsP3 != null, StringsFertil.ComponenteNaoEncontrado);
        }

        // Any earlier registrations are dropped first, so repeated initialization does not
        // subscribe the same handlers twice. Handlers are registered even when not configured,
        // which lets a later ControladorMotorPosicionalCadastrado event finish initialization.
        disposable?.Dispose();
        disposable = new DisposableContainer();
        disposable.Add(Bus.RegisterEventHandler<ComandoControladorMotorPosicionalAlterado>(EventoEletronica));
        disposable.Add(Bus.RegisterEventHandler<ConfiguracaoControladorMotorPosicionalAlterado>(EventoEletronica));
        disposable.Add(Bus.RegisterEventHandler<StatusControladorMotorPosicionalAlterado>(EventoEletronica));
        disposable.Add(Bus.RegisterEventHandler<ControladorMotorPosicionalDescadastrado>(EventoEletronica));
        disposable.Add(Bus.RegisterEventHandler<ControladorMotorPosicionalCadastrado>(EventoEletronica));
    }

    protected override async Task ControladorFinalizado(CancellationToken cancellationToken)
    {
        // Unsubscribing before the stop commands keeps incoming events from updating the arrays
        // while they are being reset.
        disposable?.Dispose();

        await base.ControladorFinalizado(cancellationToken).WithSync();

        if (!Configurado || controladorMotorsP1 == null || controladorMotorsP2 == null || controladorMotorsP3 == null) return;

        // Each section's three motors get a fresh, empty command that is also sent on the bus. The
        // loop bound is the section count, so it assumes each array holds one entry per section.
        for (var i = 0; i < DispositivoControlando.Secoes.Count; i++)
        {
            controladorMotorsP1[i].Comando = new();
            Bus.Send(new AlterarComandoControladorMotorPosicional(Solicitante, controladorMotorsP1[i].Identidade, controladorMotorsP1[i].Comando));
            controladorMotorsP2[i].Comando = new();
            Bus.Send(new AlterarComandoControladorMotorPosicional(Solicitante, controladorMotorsP2[i].Identidade, controladorMotorsP2[i].Comando));
            controladorMotorsP3[i].Comando = new();
            Bus.Send(new AlterarComandoControladorMotorPosicional(Solicitante, controladorMotorsP3[i].Identidade, controladorMotorsP3[i].Comando));
        }
    }

    private async Task<bool> InicializarEletronica(CancellationToken cancellationToken = default)
    {
        if (!await ServicoComponenteSensorPosicao.ConfigurarComPreciso(Bus, Solicitante, DispositivoControlando.ComponenteTeoricoSensorPosicao, cancellationToken).WithSync()) return false;

        var motoresP1List = DispositivoControlando.SecoesComponente.Select(x => x.ComponenteTeorico0);
        var motoresP2List = DispositivoControlando.SecoesComponente.Select(x => x.ComponenteTeorico2);
        var motoresP3List = DispositivoControlando.SecoesComponente.Select(x => x.ComponenteTeorico4);
        var motoresList = motoresP1List.Concat(motoresP2List).Concat(motoresP3List).ToArray();

        // The theoretical data is fetched before taking the semaphore; only fetching the live
        // controllers, configuring them and swapping the arrays happen under it.
        var controladorTeorico = await ServicoComponenteControladorMotorPosicional.ObterTeorico(Bus, Solicitante, motoresList, cancellationToken).WithSync();

        using (await semaphoreStatus.GetSignalAsync(cancellationToken).NoSync())
        {
            var controladorMotors = await ServicoComponenteControladorMotorPosicional.Obter(Bus, Solicitante, motoresList, cancellationToken).WithSync();

            // On any failure the method returns before assigning, so the arrays from an earlier
            // successful initialization stay in place.
            if (controladorTeorico == null || controladorMotors == null) return false;

            if (!await ServicoComponenteControladorMotorPosicional.Configurar(Bus, Solicitante, controladorTeorico, controladorMotors, cancellationToken).WithSync()) return false;

            // Example: 4 sections give 12 controllers and quantidadePorProduto 4, so P1 takes
            // indices 0–3, P2 takes 4–7 and P3 takes 8–11. If the length is not a multiple of 3,
            // P3 takes the remainder (13 gives 4, 4 and 5).
            var quantidadePorProduto = controladorMotors.Length / 3;

            controladorMotorsP1 = [.. controladorMotors.Take(quantidadePorProduto)];
            controladorMotorsP2 = [.. controladorMotors.Skip(quantidadePorProduto).Take(quantidadePorProduto)];
            controladorMotorsP3 = [.. controladorMotors.Skip(quantidadePorProduto * 2)];
        }

        return true;
    }

    private Task EventoEletronica(StatusControladorMotorPosicionalAlterado notification, CancellationToken cancellationToken)
    {
        if (controladorMotorsP1 == null || controladorMotorsP2 == null || controladorMotorsP3 == null) return Task.CompletedTask;

        // Status is matched against each section's theoretical component identity, not the live
        // controller's identity. Each product is tested separately, so one notification updates
        // every product whose component matches.
        for (var i = 0; i < DispositivoControlando.Secoes.Count; i++)
        {
            if (DispositivoControlando.SecoesComponente[i].ComponenteTeorico0.IdentidadeComponente == notification.IdentidadeComponente)
            {
                // The displayed RPM is updated even while paused, and outside the lock.
                SensoresSecaoEditavel[i].RpmRealP1 = notification.StatusControladorMotorPosicional.RotacoesPorMinuto;

                lock (syncP1)
                {
                    // Example: a stored total of 100 turns, a new total of 103 and calibration 0.5
                    // give voltas 3 and add 1.5 to ConsumidoP1, but only when not paused and 1.5
                    // is below TanqueP1. The status is overwritten in every case, so turns made
                    // while paused are never counted later.
                    var voltas = notification.StatusControladorMotorPosicional.TotalDeVoltas - this.controladorMotorsP1[i].Status.TotalDeVoltas;
                    this.controladorMotorsP1[i].Status = notification.StatusControladorMotorPosicional;
                    if (!Pausado && voltas > 0 && (voltas * ParametrosSecaoEditavel[i].CalibracaoP1.Value) < Parametros.TanqueP1) ConsumidoP1 += voltas * ParametrosSecaoEditavel[i].CalibracaoP1.Value;
                }
            }

            if (DispositivoControlando.SecoesComponente[i].ComponenteTeorico2.IdentidadeComponente == notification.IdentidadeComponente)
            {
                SensoresSecaoEditavel[i].RpmRealP2 = notification.StatusControladorMotorPosicional.RotacoesPorMinuto;

                lock (syncP2)
                {
                    var voltas = notification.StatusControladorMotorPosicional.TotalDeVoltas - this.controladorMotorsP2[i].Status.TotalDeVoltas;
                    this.controladorMotorsP2[i].Status = notification.StatusControladorMotorPosicional;
                    if (!Pausado && voltas > 0 && (voltas * ParametrosSecaoEditavel[i].CalibracaoP2.Value) < Parametros.TanqueP2) ConsumidoP2 += voltas * ParametrosSecaoEditavel[i].CalibracaoP2.Value;
                }
            }

            if (DispositivoControlando.SecoesComponente[i].ComponenteTeorico4.IdentidadeComponente == notification.IdentidadeComponente)
            {
                SensoresSecaoEditavel[i].RpmRealP3 = notification.StatusControladorMotorPosicional.RotacoesPorMinuto;

                lock (syncP3)
                {
                    var voltas = notification.StatusControladorMotorPosicional.TotalDeVoltas - this.controladorMotorsP3[i].Status.TotalDeVoltas;
                    this.controladorMotorsP3[i].Status = notification.StatusControladorMotorPosicional;
                    if (!Pausado && voltas > 0 && (voltas * ParametrosSecaoEditavel[i].CalibracaoP3.Value) < Parametros.TanqueP3) ConsumidoP3 += voltas * ParametrosSecaoEditavel[i].CalibracaoP3.Value;
                }
            }
        }

        return Task.CompletedTask;
    }

    private Task EventoEletronica(ComandoControladorMotorPosicionalAlterado notification, CancellationToken cancellationToken)
    {
        if (controladorMotorsP1 == null || controladorMotorsP2 == null || controladorMotorsP3 == null) return Task.CompletedTask;

        // Matching here uses the live controller's Identidade and iterates by P1's length,
        // assuming the three arrays are the same size. No semaphore is taken, unlike
        // deregistration.
        for (var i = 0; i < controladorMotorsP1.Length; i++)
        {
            if (controladorMotorsP1[i].Identidade == notification.IdentidadeComponente) controladorMotorsP1[i].Comando = notification.ComandoControladorMotorPosicional;
            if (controladorMotorsP2[i].Identidade == notification.IdentidadeComponente) controladorMotorsP2[i].Comando = notification.ComandoControladorMotorPosicional;
            if (controladorMotorsP3[i].Identidade == notification.IdentidadeComponente) controladorMotorsP3[i].Comando = notification.ComandoControladorMotorPosicional;
        }

        return Task.CompletedTask;
    }

    private Task EventoEletronica(ConfiguracaoControladorMotorPosicionalAlterado notification, CancellationToken cancellationToken)
    {
        if (controladorMotorsP1 == null || controladorMotorsP2 == null || controladorMotorsP3 == null) return Task.CompletedTask;

        // Same matching as the command handler, but it replaces the stored configuration instead.
        for (var i = 0; i < controladorMotorsP1.Length; i++)
        {
            if (controladorMotorsP1[i].Identidade == notification.IdentidadeComponente) controladorMotorsP1[i].Configuracao = notification.ConfiguracaoControladorMotorPosicional;
            if (controladorMotorsP2[i].Identidade == notification.IdentidadeComponente) controladorMotorsP2[i].Configuracao = notification.ConfiguracaoControladorMotorPosicional;
            if (controladorMotorsP3[i].Identidade == notification.IdentidadeComponente) controladorMotorsP3[i].Configuracao = notification.ConfiguracaoControladorMotorPosicional;
        }

        return Task.CompletedTask;
    }

    private async Task EventoEletronica(ControladorMotorPosicionalDescadastrado notification, CancellationToken cancellationToken)
    {
        // Holding the semaphore keeps this check from running while InicializarEletronica is
        // replacing the arrays.
        using (await semaphoreStatus.GetSignalAsync(cancellationToken).NoSync())
        {
            if (controladorMotorsP1 != null && controladorMotorsP2 != null && controladorMotorsP3 != null)
            {
                for (var i = 0; i < controladorMotorsP1.Length; i++)
                {
                    // Losing any motor of any product marks the whole controller unconfigured.
                    if (controladorMotorsP1[i].Identidade == notification.IdentidadeComponente || controladorMotorsP2[i].Identidade == notification.IdentidadeComponente || controladorMotorsP3[i].Identidade == notification.IdentidadeComponente)
                    {
                        // Configurado is set on the given SynchronizationContext, presumably
                        // because it is a bound property; the semaphore is still held across this
                        // switch.
                        await ContextSwitcher.SwitchTo(SynchronizationContext);
                        Configurado = false;
                    }
                }
            }
        }
    }

    private async Task EventoEletronica(ControladorMotorPosicionalCadastrado notification, CancellationToken cancellationToken)
    {
        // Only an unconfigured controller reacts to a new motor registration. It retries the full
        // electronics initialization, which either rebuilds all three arrays or leaves them
        // unchanged.
        if (Configurado) return;

        var configurado = await InicializarEletronica(cancellationToken).NoSync();

        // Configurado is set on the SynchronizationContext only when the retry succeeds; a failed
        // retry leaves it false until the next registration event.
        if (configurado)
        {
            await ContextSwitcher.SwitchTo(SynchronizationContext);
            Configurado = true;
        }
    }
}
