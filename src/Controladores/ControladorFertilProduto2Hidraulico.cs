/*
 * Drives a two-product fertilizer controller in which each section has one motor controller for
 * product 1 and one for product 2. Configuration checks and automatic setup pass the position
 * sensor, then the product 1 motors followed by the product 2 motors, to shared services. At
 * start-up the live motor controllers are fetched and split back into two per-product arrays. Bus
 * handlers registered at start keep those arrays current, add consumed product from motor turn
 * counts, and change Configurado as motors are registered or removed. On finish the handlers are
 * dropped and every section's motors are commanded to zero.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Solribex.Framework.Aplicacao.Messaging;
using Solribex.Maquina.Cadastro.ServicoAplicacao.DominioControlador.ModuloFertil.TiposControlador;
using Solribex.Maquina.Cadastro.ServicoAplicacao.DominioEmbarcado.Componentes;
using Solribex.Maquina.Cadastro.ServicoAplicacao.DominioOperacao.SessoesDeTrabalho;
using Solribex.Maquina.Controladores.ControladorFertil.ModeloApresentacao.Cadastro;
using Solribex.Maquina.Embarcado.Componentes.Mensagens;
using Solribex.Maquina.Embarcado.Componentes.Mensagens.ModuloFrequencia.ControladoresMotor;
using Solribex.Maquina.Embarcado.Componentes.Mensagens.ModuloFrequencia.ControladoresMotor.Dados;
using Solribex.Maquina.Embarcado.Componentes.Mensagens.ModuloFrequencia.ControladoresMotor.Eventos;
using Solribex.Maquina.Embarcado.ComponentesTeorico.Mensagens.ModuloFrequencia.ControladoresMotor.Dados;
using Solribex.Maquina.Mensagens.ModuloEmbarcado.ComponentesTeorico.Dados;
using Solribex.Maquina.Mensagens.ModuloEmbarcado.Microcontroladores.Dados;
using Solribex.Threading;
using Solribex.Validation;

namespace Solribex.Maquina.Controladores.ControladorFertil.ModeloApresentacao.Controladores;

public class ControladorFertilProduto2Hidraulico : ModeloControladorFertil
{
    /// <summary>
    /// Separate locks for the product 1 and product 2 turn-count bookkeeping, so a status update
    /// for one product does not wait on the other.
    /// </summary>
    private readonly object syncP1 = new();
    private readonly object syncP2 = new();

    /// <summary>
    /// Starts signaled, so the first waiter passes at once. It serializes the fetch and configure
    /// step in InicializarEletronica with the deregistration handler, and each holder releases it
    /// when its using scope ends.
    /// </summary>
    private readonly AsyncAutoResetEvent semaphoreStatus = new AsyncAutoResetEvent(true);

    /// <summary>
    /// Filled by InicializarEletronica, where index i holds section i's motor. While either array
    /// is null, the event handlers do nothing.
    /// </summary>
    private ControladorMotor[]? controladorMotorsP1;
    private ControladorMotor[]? controladorMotorsP2;

    /// <summary>
    /// Holds the bus handler registrations so they can be removed together on finish, dispose or
    /// re-initialization.
    /// </summary>
    private DisposableContainer? disposable;

    private int contAnormalP1;

    private int contAnormalP2;

    public ControladorFertilProduto2Hidraulico(Bus bus, SynchronizationContext? synchronizationContext) : base(bus, synchronizationContext)
    {
        IdentidadeTipoControlador = ServicoTipoControladorFertil.TipoControlador(IdentidadeTipoControladorFertil.Produto2Hidraulico);
    }

    public override async Task<bool> ChecarConfiguracao(CancellationToken cancellationToken = default)
    {
        Requires.NotNull(DispositivoControlando, nameof(DispositivoControlando));

        // Stops at the first failing check, and the position sensor is checked before any motor.
        if (!(await ServicoComponenteSensorPosicao.ChecarComPreciso(Bus, Solicitante, DispositivoControlando.ComponenteTeoricoSensorPosicao, cancellationToken).WithSync())) return false;

        var motoresListP1 = DispositivoControlando.SecoesComponente.Select(x => x.ComponenteTeorico0);
        var motoresListP2 = DispositivoControlando.SecoesComponente.Select(x => x.ComponenteTeorico2);

        // Product 1 motors come first and product 2 motors after, one of each per section; with 4
        // sections this gives 8 entries.
        var motoresList = motoresListP1.Concat(motoresListP2).ToArray();

        if (!(await ServicoComponenteControladorMotor.Checar(Bus, Solicitante, motoresList, cancellationToken).WithSync())) return false;

        return true;
    }

    /// <summary>
    /// Configures the theoretical position sensor, motors and product sensors on the device's
    /// microcontroller. Returns false if the sensor or motor step fails.
    /// </summary>
    public override async Task<bool> ConfigurarAutomaticamente(CancellationToken cancellationToken = default)
    {
        Requires.NotNull(DispositivoControlando, nameof(DispositivoControlando));

        // The microcontroller found for the device's electronic identity is the target for every
        // theoretical component configured below.
        var identidadeMicrocontrolador = await ServicoSessaoDeTrabalho.ObterMicrocontrolador(Bus, Solicitante, DispositivoControlando.IdentidadeEletronica, cancellationToken).WithSync();

        if (!(await ServicoComponenteSensorPosicao.ConfigurarTeoricoComPreciso(Bus, Solicitante, identidadeMicrocontrolador, DispositivoControlando.ComponenteTeoricoSensorPosicao, cancellationToken).WithSync())) return false;

        var motoresP1List = DispositivoControlando.SecoesComponente.Select(x => x.ComponenteTeorico0);
        var motoresP2List = DispositivoControlando.SecoesComponente.Select(x => x.ComponenteTeorico2);

        var motoresList = motoresP1List.Concat(motoresP2List).ToArray();

        if (!(await ServicoComponenteControladorMotor.ConfigurarTeorico(Bus, Solicitante, identidadeMicrocontrolador, motoresList, [DispositivoControlando.ComponenteTeorico2], cancellationToken).WithSync())) return false;

        // Sensors follow the same layout as the motors: product 1 for each section, then product
        // 2.
        var sensoresP1List = DispositivoControlando.SecoesComponente.Select(x => x.ComponenteTeorico1);
        var sensoresP2List = DispositivoControlando.SecoesComponente.Select(x => x.ComponenteTeorico3);

        var sensoresList = sensoresP1List.Concat(sensoresP2List).ToArray();

        // The sensor configuration result is not checked, so once the motors configure, the method
        // reports success.
        await ServicoComponenteSensorAdubo.ConfigurarTeorico(Bus, Solicitante, identidadeMicrocontrolador, sensoresList, cancellationToken).WithSync();

        return true;
    }

    protected override void Dispose(bool disposing)
    {
        // Bus handlers are removed first so no further events reach this instance while it is torn
        // down.
        disposable?.Dispose();
        semaphoreStatus.Dispose();

        base.Dispose(disposing);
    }

    protected override async Task ControladorInicializado(CancellationToken cancellationToken)
    {
        await base.ControladorInicializado(cancellationToken).WithSync();

        // A configured controller loads its motors; if that fails, it requires both motor arrays to
        // be set. An unconfigured one waits for a motor registration event.
        if (Configurado && !(await InicializarEletronica(cancellationToken).WithSync()))
        {
            Verify.Operation(controladorMotorsP1 is not null, StringsFertil.ComponenteNaoEncontrado);
            Verify.Operation(controladorMotorsP2 is not null, StringsFertil.ComponenteNaoEncontrado);
        }

        // Earlier registrations are released before new ones are made, so a second initialization
        // does not leave each event handled twice.
        disposable?.Dispose();

        disposable = new DisposableContainer();

        disposable.Add(Bus.RegisterEventHandler<ComandoControladorMotorAlterado>(EventoEletronica));
        disposable.Add(Bus.RegisterEventHandler<ConfiguracaoControladorMotorAlterado>(EventoEletronica));
        disposable.Add(Bus.RegisterEventHandler<StatusControladorMotorAlterado>(EventoEletronica));
        disposable.Add(Bus.RegisterEventHandler<ControladorMotorDescadastrado>(EventoEletronica));
        disposable.Add(Bus.RegisterEventHandler<ControladorMotorCadastrado>(EventoEletronica));
    }

    protected override async Task ControladorFinalizado(CancellationToken cancellationToken)
    {
        // Handlers go first so incoming motor events cannot change the arrays or the consumed
        // totals while the motors are being stopped.
        disposable?.Dispose();

        await base.ControladorFinalizado(cancellationToken).WithSync();

        if (Configurado &&
            controladorMotorsP1 is not null &&
            controladorMotorsP2 is not null)
        {
            // Each section gets a zero command for both of its motors. The local Comando is set as
            // well as sent on the bus, so the arrays reflect the stop at once.
            for (int i = 0; i < DispositivoControlando!.Secoes.Count; i++)
            {
                controladorMotorsP1[i].Comando = new ComandoControladorMotor(0);
                Bus.Send(new AlterarComandoControladorMotor(Solicitante, controladorMotorsP1[i].Identidade, controladorMotorsP1[i].Comando!));

                controladorMotorsP2[i].Comando = new ComandoControladorMotor(0);
                Bus.Send(new AlterarComandoControladorMotor(Solicitante, controladorMotorsP2[i].Identidade, controladorMotorsP2[i].Comando!));
            }
        }
    }

    private async Task<bool> InicializarEletronica(CancellationToken cancellationToken = default)
    {
        if (!(await ServicoComponenteSensorPosicao.ConfigurarComPreciso(Bus, Solicitante, DispositivoControlando.ComponenteTeoricoSensorPosicao, cancellationToken).WithSync())) return false;

        var motoresP1List = DispositivoControlando.SecoesComponente.Select(x => x.ComponenteTeorico0);
        var motoresP2List = DispositivoControlando.SecoesComponente.Select(x => x.ComponenteTeorico2);

        var motoresList = motoresP1List.Concat(motoresP2List).ToArray();

        // The theoretical data is read before the signal is taken; only the fetch of live motors
        // and their configuration run under it.
        var controladorTeorico = await ServicoComponenteControladorMotor.ObterTeorico(Bus, Solicitante, motoresList, cancellationToken).WithSync();

        // Held until the method returns, including the early false returns, because the using
        // declaration releases it at scope end.
        using var sinal = await semaphoreStatus.GetSignalAsync(cancellationToken).NoSync();

        var controladorMotors = await ServicoComponenteControladorMotor.Obter(Bus, Solicitante, motoresList, cancellationToken).WithSync();

        // A null from either fetch returns false and leaves both arrays as they were.
        if (controladorTeorico is null) return false;
        if (controladorMotors is null) return false;

        if (!(await ServicoComponenteControladorMotor.Configurar(Bus, Solicitante, controladorTeorico, controladorMotors, cancellationToken).WithSync())) return false;

        // The first half becomes product 1 and the rest product 2, mirroring the order of
        // motoresList; for 6 motors that is Take(3) and Skip(3).
        controladorMotorsP1 = [.. controladorMotors.Take(controladorMotors.Length / 2)];
        controladorMotorsP2 = [.. controladorMotors.Skip(controladorMotors.Length / 2)];

        return true;
    }

    private Task EventoEletronica(StatusControladorMotorAlterado notification, CancellationToken cancellationToken)
    {
        if (controladorMotorsP1 is null || controladorMotorsP2 is null) return Task.CompletedTask;

        for (int i = 0; i < DispositivoControlando!.Secoes.Count; i++)
        {
            // Status messages are matched against the section's theoretical component identity,
            // while the command and configuration handlers match the live controller's Identidade.
            if (DispositivoControlando.SecoesComponente[i].ComponenteTeorico0.IdentidadeComponente == notification.IdentidadeComponente)
            {
                // AmperP1 is a single value, so it keeps the reading of whichever product 1 motor
                // reported last.
                AmperP1 = notification.StatusControladorMotor.StatusSaidaTransistor.Ampere;
                SensoresSecaoEditavel[i].RpmRealP1 = notification.StatusControladorMotor.RotacoesPorMinuto;

                lock (syncP1)
                {
                    // Turns since this motor's previous status; for example, a stored total of 100
                    // and a new total of 104 give 4.
                    var voltas = notification.StatusControladorMotor.TotalDeVoltas - controladorMotorsP1[i].Status!.TotalDeVoltas;

                    // The new status is stored even when the delta is not counted, so the next
                    // delta is measured from this report.
                    controladorMotorsP1[i].Status = notification.StatusControladorMotor;
                    // Only positive deltas while not paused are added, and only when the amount
                    // stays below the tank size. With calibration 0.5, the 4 turns add 2, unless
                    // TanqueP1 is 2 or less.
                    if (!Pausado && voltas > 0 && (voltas * ParametrosSecaoEditavel[i].CalibracaoP1!.Value) < Parametros.TanqueP1)
                    {
                        ConsumidoP1 += voltas * ParametrosSecaoEditavel[i].CalibracaoP1!.Value;
                    }
                }
            }

            if (DispositivoControlando.SecoesComponente[i].ComponenteTeorico2.IdentidadeComponente == notification.IdentidadeComponente)
            {
                AmperP2 = notification.StatusControladorMotor.StatusSaidaTransistor.Ampere;
                SensoresSecaoEditavel[i].RpmRealP2 = notification.StatusControladorMotor.RotacoesPorMinuto;

                lock (syncP2)
                {
                    var voltas = notification.StatusControladorMotor.TotalDeVoltas - controladorMotorsP2[i].Status!.TotalDeVoltas;

                    controladorMotorsP2[i].Status = notification.StatusControladorMotor;
                    if (!Pausado && voltas > 0 && (voltas * ParametrosSecaoEditavel[i].CalibracaoP2!.Value) < Parametros.TanqueP2)
                    {
                        ConsumidoP2 += voltas * ParametrosSecaoEditavel[i].CalibracaoP2!.Value;
                    }
                }
            }
        }

        return Task.CompletedTask;
    }

    private Task EventoEletronica(ComandoControladorMotorAlterado notification, CancellationToken cancellationToken)
    {
        if (controladorMotorsP1 is null || controladorMotorsP2 is null) return Task.CompletedTask;

        // Index i covers section i's pair, so one pass checks both products' motors against the
        // command's component identity.
        for (int i = 0; i < controladorMotorsP1.Length; i++)
        {
            if (controladorMotorsP1[i].Identidade == notification.IdentidadeComponente)
                controladorMotorsP1[i].Comando = notification.ComandoControladorMotor;

            if (controladorMotorsP2[i].Identidade == notification.IdentidadeComponente)
                controladorMotorsP2[i].Comando = notification.ComandoControladorMotor;
        }

        return Task.CompletedTask;
    }

    /// <summary>
    /// Keeps the local configuration copy in step with bus changes, using the same index pairing as
    /// the command handler.
    /// </summary>
    private Task EventoEletronica(ConfiguracaoControladorMotorAlterado notification, CancellationToken cancellationToken)
    {
        if (controladorMotorsP1 is null || controladorMotorsP2 is null) return Task.CompletedTask;

        for (int i = 0; i < controladorMotorsP1.Length; i++)
        {
            if (controladorMotorsP1[i].Identidade == notification.IdentidadeComponente)
                controladorMotorsP1[i].Configuracao = notification.ConfiguracaoControladorMotor;

            if (controladorMotorsP2[i].Identidade == notification.IdentidadeComponente)
                controladorMotorsP2[i].Configuracao = notification.ConfiguracaoControladorMotor;
        }

        return Task.CompletedTask;
    }

    private async Task EventoEletronica(ControladorMotorDescadastrado notification, CancellationToken cancellationToken)
    {
        // Taken before the arrays are read, so a concurrent InicializarEletronica cannot replace
        // them during the check.
        using var sinal = await semaphoreStatus.GetSignalAsync(cancellationToken).NoSync();

        if (Configurado &&
            controladorMotorsP1 is not null &&
            controladorMotorsP2 is not null)
        {
            for (int i = 0; i < controladorMotorsP1.Length; i++)
            {
                if (controladorMotorsP1[i].Identidade == notification.IdentidadeComponente ||
                    controladorMotorsP2[i].Identidade == notification.IdentidadeComponente)
                {
                    // Configurado is changed on the controller's synchronization context. The loop
                    // keeps going after a match, so a further match sets it again.
                    await ContextSwitcher.SwitchTo(SynchronizationContext);

                    Configurado = false;
                }
            }
        }
    }

    private async Task EventoEletronica(ControladorMotorCadastrado notification, CancellationToken cancellationToken)
    {
        // Once configured, further registrations are ignored; otherwise each one retries the full
        // electronics start-up.
        if (Configurado) return;

        var configurado = await InicializarEletronica(cancellationToken).NoSync();

        // A failed attempt leaves Configurado false, so the next registration event tries again.
        if (configurado)
        {
            await ContextSwitcher.SwitchTo(SynchronizationContext);

            Configurado = configurado;
        }
    }
}
