/*
 * Runs the Isobus variant of the fertilizer controller on top of Cadastro.ModeloControladorFertil,
 * using queries on the shared Bus to check and fill in the hardware components of the controlled
 * device. ChecarConfiguracao confirms that each referenced component resolves.
 * ConfigurarAutomaticamente picks a position sensor from the device's microcontroller. The
 * lifecycle overrides keep a handler for H-bridge output status events registered, in the
 * disposable field, between initialization and finalization. The control and alarm hooks do no
 * work of their own here.
 */
namespace Solribex.Maquina.Controladores.ControladorFertil.ModeloApresentacao.Controladores;
using Maquina.Cadastro.ServicoAplicacao.DominioControlador.ModuloFertil.TiposControlador;
using Maquina.Embarcado.Componentes.Mensagens.ModuloBasico.EntradasDigital;
using Maquina.Embarcado.Componentes.Mensagens.ModuloBasico.EntradasDigital.Dados;
using Maquina.Embarcado.Componentes.Mensagens.ModuloBasico.SaidasPonteH;
using Maquina.Embarcado.Componentes.Mensagens.ModuloBasico.SaidasPonteH.Dados;
using Maquina.Embarcado.Componentes.Mensagens.ModuloBasico.SaidasPonteH.Eventos;
using Maquina.Embarcado.Componentes.Mensagens.ModuloBasico.SensoresPosicao;
using Maquina.Embarcado.Componentes.Mensagens.ModuloBasico.SensoresPosicao.Dados;
using Maquina.Embarcado.Componentes.Mensagens.ModuloBasico.SensoresPosicaoPreciso;
using Maquina.Embarcado.Componentes.Mensagens.ModuloBasico.SensoresPosicaoPreciso.Dados;
#pragma warning disable CS1591

using Maquina.Cadastro.ServicoAplicacao.DominioControlador.ModuloBase.DispositivosControlando;
using Framework.Aplicacao.Messaging;

public class ControladorFertilIsobus : Cadastro.ModeloControladorFertil, IDisposable
{
    /// <summary>
    /// Holds the bus event-handler registration made in ControladorInicializado; it is null until
    /// the first initialization and is disposed on finalization or Dispose, after which the handler
    /// stops receiving events.
    /// </summary>
    private DisposableContainer? disposable;

    public ControladorFertilIsobus(Bus bus, SynchronizationContext? synchronizationContext) : base(bus, synchronizationContext)
    {
        // Tags this instance with the controller type resolved for
        // IdentidadeTipoControladorFertil.Isobus, set once at construction.
        IdentidadeTipoControlador = ServicoTipoControladorFertil.TipoControlador(IdentidadeTipoControladorFertil.Isobus);
    }

    /// <summary>
    /// Returns true only when every component the device references resolves on the bus; the first
    /// null identity or failed lookup returns false at once, so later components are not queried.
    /// </summary>
    public override async Task<bool> ChecarConfiguracao(CancellationToken cancellationToken)
    {
        if (DispositivoControlando is null)
            return false;

        if (DispositivoControlando.ComponenteTeoricoSensorPosicao.IdentidadeComponente == null)
            return false;

        Result<SensorPosicao, AvisosSensorPosicao> sensorPosicao = await Bus.Send(new ObterSensorPosicao(Solicitante, DispositivoControlando.ComponenteTeoricoSensorPosicao.IdentidadeComponente, true, true), cancellationToken);

        // A failed standard lookup is not final: the same component identity is retried as a
        // precise position sensor, and the configuration is rejected only when both lookups fail.
        if (!sensorPosicao.TryGetValue(out SensorPosicao? _, out AvisosSensorPosicao? _))
        {
            // Unlike the other queries, this one is keyed by the device's own identity instead of
            // Solicitante.
            Result<SensorPosicaoPreciso, AvisosSensorPosicaoPreciso> sensorPosicaoPreciso = await Bus.Send(new ObterSensorPosicaoPreciso(DispositivoControlando.Identidade.IdentidadeDispositivo, DispositivoControlando.ComponenteTeoricoSensorPosicao.IdentidadeComponente, true, true), cancellationToken).NoSync();
            if (!sensorPosicaoPreciso.TryGetValue(out SensorPosicaoPreciso? _, out AvisosSensorPosicaoPreciso? _))
                return false;
        }

        // In mock mode only the position sensor is checked; the two digital inputs and the
        // sections are skipped.
        if (Mock)
            return true;

        if (DispositivoControlando.ComponenteTeorico1.IdentidadeComponente == null)
            return false;

        Result<EntradaDigital, AvisosEntradaDigital> botaoEsquerdo = await Bus.Send(new ObterEntradaDigital(Solicitante, DispositivoControlando.ComponenteTeorico1.IdentidadeComponente, true, true), cancellationToken);
        if (!botaoEsquerdo.TryGetValue(out EntradaDigital? _, out AvisosEntradaDigital? _))
            return false;

        if (DispositivoControlando.ComponenteTeorico2.IdentidadeComponente == null)
            return false;

        Result<EntradaDigital, AvisosEntradaDigital> botaoDireito = await Bus.Send(new ObterEntradaDigital(Solicitante, DispositivoControlando.ComponenteTeorico2.IdentidadeComponente, true, true), cancellationToken);
        if (!botaoDireito.TryGetValue(out EntradaDigital? _, out AvisosEntradaDigital? _))
            return false;

        // Each section needs both an H-bridge output and a digital input; a device with no
        // sections passes this loop and returns true.
        foreach (DispositivoControlandoComponenteSecao secao in DispositivoControlando.SecoesComponente)
        {
            if (secao.ComponenteTeorico1.IdentidadeComponente == null)
                return false;

            Result<SaidaPonteH, AvisosSaidaPonteH> ponteH = await Bus.Send(new ObterSaidaPonteH(Solicitante, secao.ComponenteTeorico1.IdentidadeComponente, true, true), cancellationToken);
            if (!ponteH.TryGetValue(out SaidaPonteH? _, out AvisosSaidaPonteH? _))
                return false;

            if (secao.ComponenteTeorico2.IdentidadeComponente == null)
                return false;

            Result<EntradaDigital, AvisosEntradaDigital> botaoPonteH = await Bus.Send(new ObterEntradaDigital(Solicitante, secao.ComponenteTeorico2.IdentidadeComponente, true, true), cancellationToken);
            if (!botaoPonteH.TryGetValue(out EntradaDigital? _, out AvisosEntradaDigital? _))
                return false;
        }

        return true;
    }

    /// <summary>
    /// Only the position-sensor component is filled in; the digital inputs and section components
    /// are left unchanged. The result is false when the device is missing or no sensor of either
    /// kind is found.
    /// </summary>
    public override async Task<bool> ConfigurarAutomaticamente(CancellationToken cancellationToken)
    {
        if (DispositivoControlando is null)
            return false;

        var identidadeMicrocontrolador = await Maquina.Cadastro.ServicoAplicacao.DominioOperacao.SessoesDeTrabalho.ServicoSessaoDeTrabalho.ObterMicrocontrolador(Bus, Solicitante, DispositivoControlando.IdentidadeEletronica, cancellationToken);

        var resultadoSensoresPosicao = await Bus.Send(new ObterTodosSensoresPosicao(Solicitante, identidadeMicrocontrolador), cancellationToken);

        // A failed query and an empty array both fall through to the precise sensors; for example,
        // zero standard sensors and two precise ones assigns the first precise sensor's identity.
        if (!resultadoSensoresPosicao.TryGetValue(out SensorPosicao[]? sensoresPosicao, out AvisosSensorPosicao? _) || sensoresPosicao.Length == 0)
        {
            // The precise-sensor fallback is limited to the same microcontroller.
            var resultadoSensoresPosicaoPreciso = await Bus.Send(new ObterTodosSensoresPosicaoPreciso(Solicitante, identidadeMicrocontrolador), cancellationToken);
            if (!resultadoSensoresPosicaoPreciso.TryGetValue(out SensorPosicaoPreciso[]? sensoresPosicaoPreciso, out AvisosSensorPosicaoPreciso? _) || sensoresPosicaoPreciso.Length == 0)
                return false;

            DispositivoControlando.ComponenteTeoricoSensorPosicao.IdentidadeComponente = sensoresPosicaoPreciso[0].Identidade;
        }
        else
        {
            // When several standard sensors are returned, the first element of the array is
            // chosen.
            DispositivoControlando.ComponenteTeoricoSensorPosicao.IdentidadeComponente = sensoresPosicao[0].Identidade;
        }

        if (Mock)
            return true;

        return true;
    }

    protected override void Dispose(bool disposing)
    {
        // The event registration is released before the base class disposes.
        disposable?.Dispose();
        base.Dispose(disposing);
    }

    protected override async Task ControladorInicializado(CancellationToken cancellationToken)
    {
        await base.ControladorInicializado(cancellationToken);

        // Disposing any earlier container first keeps a repeated initialization from leaving a
        // second handler registered for the same event.
        disposable?.Dispose();
        disposable = new();

        // Routes StatusSaidaPonteHAlterado events from the bus to EventoEletronica for as long as
        // the container lives.
        disposable.Add(Bus.RegisterEventHandler(new TransientEventMessageHandler<StatusSaidaPonteHAlterado>(EventoEletronica)));
    }

    protected override async Task ControladorFinalizado(CancellationToken cancellationToken)
    {
        await base.ControladorFinalizado(cancellationToken);
        // Runs after the base finalization and removes the event handler; the field keeps the
        // disposed container until the next initialization replaces it.
        disposable?.Dispose();
    }

    /// <summary>
    /// Delegates the control step to the base class and returns an already completed task.
    /// </summary>
    protected override Task Controlando()
    {
        base.Controlando();
        return Task.CompletedTask;
    }

    /// <summary>
    /// No alarm checks are made; the task completes immediately.
    /// </summary>
    protected override Task ChecandoAlarmes()
    {
        return Task.CompletedTask;
    }

    private async Task<bool> InicializarEletronica(CancellationToken cancellationToken = default)
    {
        return true;
    }

    /// <summary>
    /// Handler for H-bridge status changes; it takes no action and returns a completed task whether
    /// or not a device is being controlled.
    /// </summary>
    private Task EventoEletronica(StatusSaidaPonteHAlterado notification, CancellationToken cancellationToken)
    {
        if (DispositivoControlando is null)
            return Task.CompletedTask;

        return Task.CompletedTask;
    }
}
