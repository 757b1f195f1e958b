/*
 * Drives a three-product hydraulic fertilizer controller in which every section owns one motor
 * controller per product, checking and configuring the position sensor, motors and fertilizer
 * sensors through static services on the bus. When initialized while configured it resolves the
 * motors once and splits them into three per-product arrays, then registers bus handlers for motor
 * events; on finalization it removes those handlers and commands the cached motors to zero
 * rotation. Status events feed per-section real RPM, current and consumed product, while command
 * and configuration events mirror changes into the cached motors. Deregistering a tracked motor
 * clears Configurado, and registering a motor retries initialization while unconfigured, with
 * semaphoreStatus serializing array loading against the deregistration scan.
 */
using Solribex.Maquina.Controladores.ControladorFertil.ModeloApresentacao.Cadastro;
using Solribex.Maquina.Cadastro.ServicoAplicacao.DominioControlador.ModuloFertil.TiposControlador;
using Solribex.Maquina.Embarcado.Componentes.Mensagens.ModuloFrequencia.ControladoresMotor;
using Solribex.Maquina.Embarcado.Componentes.Mensagens.ModuloFrequencia.ControladoresMotor.Dados;
using Solribex.Maquina.Embarcado.Componentes.Mensagens.ModuloFrequencia.ControladoresMotor.Eventos;
using Solribex.Maquina.Mensagens.ModuloEmbarcado.ComponentesTeorico.Dados;
using Solribex.Maquina.Cadastro.ServicoAplicacao.DominioEmbarcado.Componentes;
using Solribex.Maquina.Cadastro.ServicoAplicacao.DominioOperacao.SessoesDeTrabalho;
using Solribex.Threading;
using Solribex.Validation;
using Solribex.Framework.Aplicacao;
using Solribex.Framework.Aplicacao.Messaging;
using Solribex.Maquina.Cadastro.ServicoAplicacao.DominioControlador.ModuloBase.DispositivosControlando;

namespace Solribex.Maquina.Controladores.ControladorFertil.ModeloApresentacao.Controladores;
public class ControladorFertilProduto3Hidraulico : ModeloControladorFertil
{
    /// <summary>
    /// Motor controllers of product 1, 2 and 3 indexed by section; they stay null until
    /// InicializarEletronica succeeds, and every event handler returns early while any of them is
    /// null.
    /// </summary>
    ControladorMotor[]? controladorMotorsP1;
    ControladorMotor[]? controladorMotorsP2;
    ControladorMotor[]? controladorMotorsP3;
    /// <summary>
    /// Holds the bus handler registrations; replaced on each initialization and disposed on
    /// finalization and in Dispose.
    /// </summary>
    DisposableContainer? disposable;
    /// <summary>
    /// One lock per product, so reading the previous TotalDeVoltas, replacing Status and adding to
    /// that product's consumed total happen as one step even if status events for the same product
    /// overlap.
    /// </summary>
    readonly object syncP1 = new();
    readonly object syncP2 = new();
    readonly object syncP3 = new();
    /// <summary>
    /// Taken by InicializarEletronica while it replaces the motor arrays and by the deregistration
    /// handler while it scans them, so a scan never sees arrays from two different loads.
    /// </summary>
    readonly AsyncAutoResetEvent semaphoreStatus = new(true);
    int contAnormalP1;
    int contAnormalP2;
    int contAnormalP3;

    /// <summary>
    /// Tags the instance with the three-product hydraulic controller type identity.
    /// </summary>
    public ControladorFertilProduto3Hidraulico(Bus bus, SynchronizationContext synchronizationContext)
        : base(bus, synchronizationContext) =>
        IdentidadeTipoControlador = ServicoTipoControladorFertil.TipoControlador(IdentidadeTipoControladorFertil.Produto3Hidraulico);

    public override async Task<bool> ChecarConfiguracao(CancellationToken cancellationToken = default)
    {
        Requires.NotNull(DispositivoControlando, nameof(DispositivoControlando));
        // The position sensor is checked first; if it fails the motors are not checked at all.
        if (!await ServicoComponenteSensorPosicao.ChecarComPreciso(Bus, Solicitante, DispositivoControlando.ComponenteTeoricoSensorPosicao, cancellationToken)) return false;
        var motoresListP1 = DispositivoControlando.SecoesComponente.Select(x => x.ComponenteTeorico0);
        var motoresListP2 = DispositivoControlando.SecoesComponente.Select(x => x.ComponenteTeorico2);
        var motoresListP3 = DispositivoControlando.SecoesComponente.Select(x => x.ComponenteTeorico4);
        // Order is all product-1 motors (ComponenteTeorico0 of each section), then product 2
        // (ComponenteTeorico2), then product 3 (ComponenteTeorico4); with 4 sections the array
        // holds 12 entries.
        var motoresList = motoresListP1.Concat(motoresListP2).Concat(motoresListP3).ToArray();
        if (!await ServicoComponenteControladorMotor.Checar(Bus, Solicitante, motoresList, cancellationToken)) return false;
        return true;
    }

    public override async Task<bool> ConfigurarAutomaticamente(CancellationToken cancellationToken = default)
    {
        Requires.NotNull(DispositivoControlando, nameof(DispositivoControlando));
        // Every later configuration step targets the microcontroller resolved from the device's
        // electronic identity.
        var identidadeMicrocontrolador = await ServicoSessaoDeTrabalho.ObterMicrocontrolador(Bus, Solicitante, DispositivoControlando.IdentidadeEletronica, cancellationToken);
        if (!await ServicoComponenteSensorPosicao.ConfigurarTeoricoComPreciso(Bus, Solicitante, identidadeMicrocontrolador, DispositivoControlando.ComponenteTeoricoSensorPosicao, cancellationToken)) return false;
        var motoresListP1 = DispositivoControlando.SecoesComponente.Select(x => x.ComponenteTeorico0);
        var motoresListP2 = DispositivoControlando.SecoesComponente.Select(x => x.ComponenteTeorico2);
        var motoresListP3 = DispositivoControlando.SecoesComponente.Select(x => x.ComponenteTeorico4);
        var motoresList = motoresListP1.Concat(motoresListP2).Concat(motoresListP3).ToArray();
        if (!await ServicoComponenteControladorMotor.ConfigurarTeorico(Bus, Solicitante, identidadeMicrocontrolador, motoresList, [DispositivoControlando.ComponenteTeorico2], cancellationToken)) return false;
        var sensoresP1List = DispositivoControlando.SecoesComponente.Select(x => x.ComponenteTeorico1);
        var sensoresP2List = DispositivoControlando.SecoesComponente.Select(x => x.ComponenteTeorico3);
        var sensoresP3List = DispositivoControlando.SecoesComponente.Select(x => x.ComponenteTeorico5);
        // Fertilizer sensors use the odd theoretical components (1, 3, 5) and follow the same
        // product-by-product order as the motors.
        var sensoresList = sensoresP1List.Concat(sensoresP2List).Concat(sensoresP3List).ToArray();
        // The result of this call is not checked, so once the motors are configured the method
        // returns true.
        await ServicoComponenteSensorAdubo.ConfigurarTeorico(Bus, Solicitante, identidadeMicrocontrolador, sensoresList, cancellationToken);
        return true;
    }

    protected override void Dispose(bool disposing)
    {
        // Handler registrations are released before the semaphore and the base class.
        disposable?.Dispose();
        semaphoreStatus.Dispose();
        base.Dispose(disposing);
    }

    protected override async Task ControladorInicializado(CancellationToken cancellationToken)
    {
        await base.ControladorInicializado(cancellationToken);
        if (Configurado)
        {
            // Electronics are loaded only for a configured controller; an unconfigured one still
            // gets its handlers below so that a later motor registration can trigger loading.
            var configurado = await InicializarEletronica(cancellationToken);
            if (!configurado)
            {
                // Reached only when loading the motors failed; if no motors were ever resolved,
                // initialization stops with a missing-component error instead of running with no
                // motors.
                Verify.Operation(controladorMotorsP1 is not null, StringsFertil.ComponenteNaoEncontrado);
                Verify.Operation(controladorMotorsP2 is not null, StringsFertil.ComponenteNaoEncontrado);
                Verify.Operation(controladorMotorsP3 is not null, StringsFertil.ComponenteNaoEncontrado);
            }
        }

        // Disposing the previous container before creating a new one keeps a repeated
        // initialization from registering every handler twice.
        disposable?.Dispose();
        disposable = [];
        disposable.Add(Bus.RegisterEventHandler<ComandoControladorMotorAlterado>(EventoEletronica));
        disposable.Add(Bus.RegisterEventHandler<ConfiguracaoControladorMotorAlterado>(EventoEletronica));
        disposable.Add(Bus.RegisterEventHandler<StatusControladorMotorAlterado>(EventoEletronica));
        disposable.Add(Bus.RegisterEventHandler<ControladorMotorDescadastrado>(EventoEletronica));
        disposable.Add(Bus.RegisterEventHandler<ControladorMotorCadastrado>(EventoEletronica));
    }

    protected override async Task ControladorFinalizado(CancellationToken cancellationToken)
    {
        // Handlers are removed first so no incoming motor event updates the arrays while the stop
        // commands are issued.
        disposable?.Dispose();

        await base.ControladorFinalizado(cancellationToken);
        if (Configurado && controladorMotorsP1 is not null && controladorMotorsP2 is not null && controladorMotorsP3 is not null)
        {
            // Loops over the section count, so each per-product array needs at least that many
            // entries.
            for (int i = 0; i < DispositivoControlando.Secoes.Count; i++)
            {
                // The cached command is zeroed before sending it; the Send tasks are discarded, so
                // finalization does not wait for the bus to deliver them.
                controladorMotorsP1[i].Comando = new(Rotacao: 0.0f);
                _ = Bus.Send(new AlterarComandoControladorMotor(Solicitante, controladorMotorsP1[i].Identidade, controladorMotorsP1[i].Comando));
                controladorMotorsP2[i].Comando = new(Rotacao: 0.0f);
                _ = Bus.Send(new AlterarComandoControladorMotor(Solicitante, controladorMotorsP2[i].Identidade, controladorMotorsP2[i].Comando));
                controladorMotorsP3[i].Comando = new(Rotacao: 0.0f);
                _ = Bus.Send(new AlterarComandoControladorMotor(Solicitante, controladorMotorsP3[i].Identidade, controladorMotorsP3[i].Comando));
            }
        }
    }

    async Task<bool> InicializarEletronica(CancellationToken cancellationToken = default)
    {
        if (!await ServicoComponenteSensorPosicao.ConfigurarComPreciso(Bus, Solicitante, DispositivoControlando.ComponenteTeoricoSensorPosicao, cancellationToken)) return false;
        var motoresListP1 = DispositivoControlando.SecoesComponente.Select(x => x.ComponenteTeorico0);
        var motoresListP2 = DispositivoControlando.SecoesComponente.Select(x => x.ComponenteTeorico2);
        var motoresListP3 = DispositivoControlando.SecoesComponente.Select(x => x.ComponenteTeorico4);
        var motoresList = motoresListP1.Concat(motoresListP2).Concat(motoresListP3).ToArray();
        // The theoretical controller is fetched before taking the semaphore; only the real motors
        // are fetched and configured while holding it.
        var controladorTeorico = await ServicoComponenteControladorMotor.ObterTeorico(Bus, Solicitante, motoresList, cancellationToken);

        using (await semaphoreStatus.GetSignalAsync(cancellationToken).NoSync())
        {
            var controladorMotors = await ServicoComponenteControladorMotor.Obter(Bus, Solicitante, motoresList, cancellationToken);
            // Returning false here or on a failed configuration leaves any previously loaded
            // arrays untouched.
            if (controladorTeorico is null || controladorMotors is null) return false;
            if (!await ServicoComponenteControladorMotor.Configurar(Bus, Solicitante, controladorTeorico, controladorMotors, cancellationToken)) return false;
            // Relies on the product-by-product order built above. With 9 motors the count is 3: P1
            // takes indexes 0-2, P2 3-5 and P3 6-8. With 10 it is still 3, and P3 takes the
            // remaining 4.
            var quantidadePorProduto = controladorMotors.Length / 3;
            controladorMotorsP1 = [.. controladorMotors.Take(quantidadePorProduto)];
            controladorMotorsP2 = [.. controladorMotors.Skip(quantidadePorProduto).Take(quantidadePorProduto)];
            controladorMotorsP3 = [.. controladorMotors.Skip(quantidadePorProduto * 2)];
        }
        return true;
    }

    /// <summary>
    /// Matches the event against each section's theoretical component identity rather than the
    /// motor Identidade used by the other handlers, and checks all three products for every
    /// section.
    /// </summary>
    Task EventoEletronica(StatusControladorMotorAlterado notification, CancellationToken cancellationToken)
    {
        if (controladorMotorsP1 is null || controladorMotorsP2 is null || controladorMotorsP3 is null) return Task.CompletedTask;
        for (int i = 0; i < DispositivoControlando.Secoes.Count; i++)
        {
            if (DispositivoControlando.SecoesComponente[i].ComponenteTeorico0.IdentidadeComponente == notification.IdentidadeComponente)
            {
                // AmperP1 is a single value for the product, so the section that reported last
                // determines it.
                AmperP1 = notification.StatusControladorMotor.StatusSaidaTransistor.Ampere;
                SensoresSecaoEditavel[i].RpmRealP1 = notification.StatusControladorMotor.RotacoesPorMinuto;
                lock (syncP1)
                {
                    // Turns since the previous status, as an unsigned difference of the motor's
                    // running totals; for example 100 then 103 gives 3.
                    uint voltas = notification.StatusControladorMotor.TotalDeVoltas - controladorMotorsP1[i].Status.TotalDeVoltas;
                    // Status is replaced even when the turns are not counted, so turns reported
                    // while paused are dropped rather than added later.
                    controladorMotorsP1[i].Status = notification.StatusControladorMotor;
                    // With 3 turns and calibration 0.5 the increment is 1.5, added only if it is
                    // below the tank size TanqueP1. CalibracaoP1 must be set for a reporting
                    // section, since Value on an empty nullable throws.
                    if (!Pausado && voltas > 0 && voltas * ParametrosSecaoEditavel[i].CalibracaoP1!.Value < Parametros.TanqueP1)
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
                    // Same turn difference as product 1, using product 2's cached status.
                    uint voltas = notification.StatusControladorMotor.TotalDeVoltas - controladorMotorsP2[i].Status.TotalDeVoltas;
                    controladorMotorsP2[i].Status = notification.StatusControladorMotor;
                    if (!Pausado && voltas > 0 && voltas * ParametrosSecaoEditavel[i].CalibracaoP2!.Value < Parametros.TanqueP2)
                    {
                        ConsumidoP2 += voltas * ParametrosSecaoEditavel[i].CalibracaoP2!.Value;
                    }
                }
            }
            if (DispositivoControlando.SecoesComponente[i].ComponenteTeorico4.IdentidadeComponente == notification.IdentidadeComponente)
            {
                AmperP3 = notification.StatusControladorMotor.StatusSaidaTransistor.Ampere;
                SensoresSecaoEditavel[i].RpmRealP3 = notification.StatusControladorMotor.RotacoesPorMinuto;
                lock (syncP3)
                {
                    // Same turn difference as product 1, using product 3's cached status.
                    uint voltas = notification.StatusControladorMotor.TotalDeVoltas - controladorMotorsP3[i].Status.TotalDeVoltas;
                    controladorMotorsP3[i].Status = notification.StatusControladorMotor;
                    if (!Pausado && voltas > 0 && voltas * ParametrosSecaoEditavel[i].CalibracaoP3!.Value < Parametros.TanqueP3)
                    {
                        ConsumidoP3 += voltas * ParametrosSecaoEditavel[i].CalibracaoP3!.Value;
                    }
                }
            }
        }
        return Task.CompletedTask;
    }

    /// <summary>
    /// Copies a changed command into whichever cached motor has the matching Identidade; the loop
    /// uses P1's length and indexes P2 and P3 with it.
    /// </summary>
    Task EventoEletronica(ComandoControladorMotorAlterado notification, CancellationToken cancellationToken)
    {
        if (controladorMotorsP1 is null || controladorMotorsP2 is null || controladorMotorsP3 is null) return Task.CompletedTask;
        for (int i = 0; i < controladorMotorsP1.Length; i++)
        {
            if (controladorMotorsP1[i].Identidade == notification.IdentidadeComponente)
                controladorMotorsP1[i].Comando = notification.ComandoControladorMotor;
            if (controladorMotorsP2[i].Identidade == notification.IdentidadeComponente)
                controladorMotorsP2[i].Comando = notification.ComandoControladorMotor;
            if (controladorMotorsP3[i].Identidade == notification.IdentidadeComponente)
                controladorMotorsP3[i].Comando = notification.ComandoControladorMotor;
        }
        return Task.CompletedTask;
    }

    /// <summary>
    /// Copies a changed configuration into the cached motor with the matching Identidade, walking
    /// the three arrays by the same index.
    /// </summary>
    Task EventoEletronica(ConfiguracaoControladorMotorAlterado notification, CancellationToken cancellationToken)
    {
        if (controladorMotorsP1 is null || controladorMotorsP2 is null || controladorMotorsP3 is null) return Task.CompletedTask;
        for (int i = 0; i < controladorMotorsP1.Length; i++)
        {
            if (controladorMotorsP1[i].Identidade == notification.IdentidadeComponente)
                controladorMotorsP1[i].Configuracao = notification.ConfiguracaoControladorMotor;
            if (controladorMotorsP2[i].Identidade == notification.IdentidadeComponente)
                controladorMotorsP2[i].Configuracao = notification.ConfiguracaoControladorMotor;
            if (controladorMotorsP3[i].Identidade == notification.IdentidadeComponente)
                controladorMotorsP3[i].Configuracao = notification.ConfiguracaoControladorMotor;
        }
        return Task.CompletedTask;
    }

    async Task EventoEletronica(ControladorMotorDescadastrado notification, CancellationToken cancellationToken)
    {
        // Held for the whole scan so InicializarEletronica cannot replace the arrays part way
        // through.
        using (await semaphoreStatus.GetSignalAsync(cancellationToken).NoSync())
        {
            if (controladorMotorsP1 is null || controladorMotorsP2 is null || controladorMotorsP3 is null) return;
            for (int i = 0; i < controladorMotorsP1.Length; i++)
            {
                if ((controladorMotorsP1[i].Identidade == notification.IdentidadeComponente)
                    || (controladorMotorsP2[i].Identidade == notification.IdentidadeComponente)
                    || (controladorMotorsP3[i].Identidade == notification.IdentidadeComponente))
                {
                    // Configurado is written only after switching to the controller's
                    // synchronization context; the arrays are kept, so status, command and
                    // configuration events keep updating them.
                    await ContextSwitcher.SwitchTo(SynchronizationContext);
                    Configurado = false;
                }
            }
        }
    }

    async Task EventoEletronica(ControladorMotorCadastrado notification, CancellationToken cancellationToken)
    {
        // A motor registration is acted on only while unconfigured, which is the state the
        // deregistration handler leaves behind.
        if (Configurado) return;
        var configurado = await InicializarEletronica(cancellationToken).NoSync();
        if (configurado)
        {
            // Configurado is set on the controller's synchronization context, and only when the
            // motors were loaded, configured and split successfully.
            await ContextSwitcher.SwitchTo(SynchronizationContext);
            Configurado = true;
        }
    }
}
