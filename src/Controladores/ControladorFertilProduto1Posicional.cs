/*
 * Drives a fertilizer controller that has a position sensor and, for each section, a positional
 * motor controller. ConfigurarAutomaticamente writes the theoretical components to the work
 * session's microcontroller, and ChecarConfiguracao verifies them. At startup the controller
 * subscribes to motor-controller bus events and loads the motors into controladorMotors, which the
 * event handlers then read or update. Status events feed per-section RPM and the consumed-product
 * total, registration events switch Configurado on or off, and at shutdown each motor gets a fresh
 * default command. semaphoreStatus keeps motor loading and unregistration from interleaving, and
 * sync guards the status counters.
 */
using System;
using Solribex.Framework.Aplicacao.Messaging;
using Solribex.Maquina.Cadastro.ServicoAplicacao.DominioControlador.ModuloBase.DispositivosControlando;
using Solribex.Maquina.Cadastro.ServicoAplicacao.DominioControlador.ModuloFertil.TiposControlador;
using Solribex.Maquina.Cadastro.ServicoAplicacao.DominioEmbarcado.Componentes;
using Solribex.Maquina.Cadastro.ServicoAplicacao.DominioOperacao.SessoesDeTrabalho;
using Solribex.Maquina.Controladores.ControladorFertil.ModeloApresentacao.Cadastro;
using Solribex.Maquina.Embarcado.Componentes.Mensagens.ModuloFrequencia.ControladoresMotorPosicional;
using Solribex.Maquina.Embarcado.Componentes.Mensagens.ModuloFrequencia.ControladoresMotorPosicional.Dados;
using Solribex.Maquina.Embarcado.Componentes.Mensagens.ModuloFrequencia.ControladoresMotorPosicional.Eventos;
using Solribex.Maquina.Embarcado.ComponentesTeorico.Mensagens.ModuloFrequencia.ControladoresMotorPosicional.Dados;
using Solribex.Maquina.Mensagens.ModuloEmbarcado.ComponentesTeorico.Dados;
using Solribex.Maquina.Mensagens.ModuloEmbarcado.Microcontroladores.Dados;
using Solribex.Threading;
using Solribex.Validation;

namespace Solribex.Maquina.Controladores.ControladorFertil.ModeloApresentacao.Controladores
{
    public class ControladorFertilProduto1Posicional : ModeloControladorFertil
    {

        /// <summary>
        /// Loaded motor controllers, indexed like the sections of SecoesComponente; the command,
        /// configuration and status handlers do nothing while this is null.
        /// </summary>
        private ControladorMotorPosicional[]? controladorMotors;

        /// <summary>
        /// Holds the bus subscriptions made in ControladorInicializado; it is disposed at shutdown
        /// and before re-subscribing.
        /// </summary>
        private DisposableContainer? disposable;
        private int contAnormal = 0;

        /// <summary>
        /// Guards the read-modify-write of a motor's Status together with ConsumidoP1 in the status
        /// handler.
        /// </summary>
        private readonly object sync = new object();
        /// <summary>
        /// Created signaled, so the first GetSignalAsync does not wait; it is taken around the
        /// motor fetch and by the unregistration handler so the two do not interleave.
        /// </summary>
        private readonly AsyncAutoResetEvent semaphoreStatus = new AsyncAutoResetEvent(initialState: true);

        public ControladorFertilProduto1Posicional(Bus bus, SynchronizationContext synchronizationContext)
           : base(bus, synchronizationContext)
        {
            // Selects the controller type identity that the base class reports for this model.
            IdentidadeTipoControlador = ServicoTipoControladorFertil.TipoControlador(IdentidadeTipoControladorFertil.Produto1Posicional);
        }

        public override async Task<bool> ChecarConfiguracao(CancellationToken cancellationToken = default)
        {
            Requires.NotNull(DispositivoControlando, nameof(DispositivoControlando));

            // The checks short-circuit: motors are not checked if the position sensor check fails.
            if (!await ServicoComponenteSensorPosicao.ChecarComPreciso(Bus, Solicitante, DispositivoControlando.ComponenteTeoricoSensorPosicao, cancellationToken))
                return false;


            // One motor per section, taken from each section's ComponenteTeorico0; the same
            // projection is used in ConfigurarAutomaticamente and InicializarEletronica, and its
            // order is what ties motor i to section i.
            var motoresList = DispositivoControlando.SecoesComponente
               .Select(x => x.ComponenteTeorico0)
               .ToArray();


            if (!await ServicoComponenteControladorMotorPosicional
                        .Checar(Bus, Solicitante, motoresList, cancellationToken))
                return false;

            return true;

        }

        public override async Task<bool> ConfigurarAutomaticamente(CancellationToken cancellationToken = default)
        {
            Requires.NotNull(DispositivoControlando, nameof(DispositivoControlando));

            // Every component below is configured on the microcontroller that the work session
            // associates with the device's electronic identity.
            IdentidadeMicrocontrolador identidadeMicrocontrolador = await ServicoSessaoDeTrabalho
                .ObterMicrocontrolador(Bus,
                                       Solicitante,
                                       DispositivoControlando!.IdentidadeEletronica,
                                       cancellationToken);

            if (!await ServicoComponenteSensorPosicao
                  .ConfigurarTeoricoComPreciso(Bus,
                                               Solicitante,
                                               identidadeMicrocontrolador,
                                               DispositivoControlando.ComponenteTeoricoSensorPosicao,
                                               cancellationToken))
                return false;


            var motoresList = DispositivoControlando!.SecoesComponente
                    .Select(x => x.ComponenteTeorico0)
                    .ToArray();

            // ComponenteTeorico2 is passed alongside the motors as a one-element array.
            if (!await ServicoComponenteControladorMotorPosicional
                    .ConfigurarTeorico(Bus,
                                       Solicitante,
                                       identidadeMicrocontrolador,
                                       motoresList,
                                       [DispositivoControlando!.ComponenteTeorico2],
                                       cancellationToken))
                return false;


            IEnumerable<ComponenteTeorico> sensoresList = DispositivoControlando!.SecoesComponente
                    .Select(x => x.ComponenteTeorico1);

            // Each section's ComponenteTeorico1 goes to ServicoComponenteSensorAdubo; its result
            // does not affect the return value, so true follows once the sensor-position and motor
            // steps succeed.
            await ServicoComponenteSensorAdubo
                    .ConfigurarTeorico(Bus,
                                           Solicitante,
                                           identidadeMicrocontrolador,
                                           sensoresList,
                                           cancellationToken);

            return true;
        }

        protected override void Dispose(bool disposing)
        {
            // Subscriptions are released before the semaphore that the unregistration handler
            // waits on.
            disposable?.Dispose();
            semaphoreStatus.Dispose();

            base.Dispose(disposing);
        }

        protected override async Task ControladorInicializado(CancellationToken cancellationToken)
        {
            // Releasing earlier subscriptions before creating new ones avoids duplicate handlers
            // if the controller is initialized again.
            disposable?.Dispose();
            disposable = new DisposableContainer();
            // Handlers are registered before base initialization runs, so a motor registration
            // arriving while the controller is unconfigured can still trigger
            // InicializarEletronica.
            disposable.Add(Bus.RegisterEventHandler(new TransientEventMessageHandler<ComandoControladorMotorPosicionalAlterado>(EventoEletronica)));
            disposable.Add(Bus.RegisterEventHandler(new TransientEventMessageHandler<ConfiguracaoControladorMotorPosicionalAlterado>(EventoEletronica)));
            disposable.Add(Bus.RegisterEventHandler(new TransientEventMessageHandler<StatusControladorMotorPosicionalAlterado>(EventoEletronica)));
            disposable.Add(Bus.RegisterEventHandler(new TransientEventMessageHandler<ControladorMotorPosicionalDescadastrado>(EventoEletronica)));
            disposable.Add(Bus.RegisterEventHandler(new TransientEventMessageHandler<ControladorMotorPosicionalCadastrado>(EventoEletronica)));

            await base.ControladorInicializado(cancellationToken);
            // A configured controller loads its motors; if that fails without them, the operation
            // fails with ComponenteNaoEncontrado. An unconfigured one waits for a motor registration
            // event.
            if (Configurado && !await InicializarEletronica(cancellationToken))
                Verify.Operation(controladorMotors is not null, StringsFertil.ComponenteNaoEncontrado);
        }

        protected override async Task ControladorFinalizado(CancellationToken cancellationToken)
        {
            // Unsubscribing first stops events from changing the motors, the counters or
            // Configurado while the motors are being stopped.
            disposable?.Dispose();

            await base.ControladorFinalizado(cancellationToken);
            if (!Configurado || controladorMotors is null)
                return;

            // The loop is bounded by the section count but indexes controladorMotors, relying on
            // one loaded motor per section.
            for (int i = 0; i < DispositivoControlando.Secoes.Count; i++)
            {
                // A default-constructed command replaces each motor's local command and is sent to
                // its controller; with three sections, three
                // AlterarComandoControladorMotorPosicional messages go out.
                controladorMotors[i].Comando = new ComandoControladorMotorPosicional();
                Bus.Send(new AlterarComandoControladorMotorPosicional(Solicitante,
                                                                      controladorMotors[i].Identidade,
                                                                      controladorMotors[i].Comando));
            }
        }

        /// <summary>
        /// Adds nothing to the base control loop.
        /// </summary>
        protected override async Task Controlando()
        {
            await base.Controlando();
        }

        /// <summary>
        /// Returns true only when the position sensor is configured, both the theoretical and the
        /// live motor arrays are obtained, and Configurar applies the theoretical settings to the
        /// live controllers. It is called from ControladorInicializado when already configured and
        /// from the registration handler when not.
        /// </summary>
        private async Task<bool> InicializarEletronica(CancellationToken cancellationToken = default)
        {

            if (!await ServicoComponenteSensorPosicao.ConfigurarComPreciso(Bus, Solicitante, DispositivoControlando.ComponenteTeoricoSensorPosicao, cancellationToken))
                return false;


            var motoresList = DispositivoControlando.SecoesComponente
                  .Select(x => x.ComponenteTeorico0)
                  .ToArray();

            ControladorMotorPosicionalTeorico[] controladorTeorico = await ServicoComponenteControladorMotorPosicional.
                   ObterTeorico(Bus, Solicitante, motoresList, cancellationToken);

            using AsyncAutoResetSignal signal = await semaphoreStatus.GetSignalAsync(cancellationToken);
            // The signal taken just above is held by the using declaration until return, so an
            // unregistration event waits until controladorMotors is assigned and configured.
            controladorMotors = await ServicoComponenteControladorMotorPosicional.
                   Obter(Bus, Solicitante, motoresList, cancellationToken);

            // controladorMotors keeps whatever Obter returned even when this returns false, and
            // ControladorInicializado uses its nullness to decide whether to fail.
            if (controladorTeorico is null || controladorMotors is null)
                return false;

            return await ServicoComponenteControladorMotorPosicional.
                   Configurar(Bus, Solicitante, controladorTeorico, controladorMotors, cancellationToken);
        }

        /// <summary>
        /// Status updates are matched by the section's motor component identity, while the command
        /// and configuration handlers match the loaded controller's Identidade.
        /// </summary>
        private Task EventoEletronica(StatusControladorMotorPosicionalAlterado notification, CancellationToken cancellationToken)
        {
            if (controladorMotors is null)
                return Task.CompletedTask;

            for (int i = 0; i < DispositivoControlando.Secoes.Count; i++)
            {
                if (DispositivoControlando.SecoesComponente[i].ComponenteTeorico0.IdentidadeComponente == notification.IdentidadeComponente)
                {
                    // RPM is written for the matching section outside the lock; only the counter
                    // update below is serialized.
                    SensoresSecaoEditavel[i].RpmRealP1 = notification.StatusControladorMotorPosicional.RotacoesPorMinutoFiltrado;
                    lock (sync)
                    {
                        // Example: a previous TotalDeVoltas of 100, a new one of 103 and a
                        // CalibracaoP1 of 0.5 give novasVoltas 3, which adds 1.5 to ConsumidoP1 if
                        // 1.5 is below TanqueP1 and the controller is not paused. A zero or
                        // negative delta, or a jump at least as large as the tank, adds nothing,
                        // yet Status is replaced in every case so the next delta starts from the
                        // new total.
                        var novasVoltas = notification.StatusControladorMotorPosicional.TotalDeVoltas - controladorMotors[i].Status.TotalDeVoltas;
                        controladorMotors[i].Status = notification.StatusControladorMotorPosicional;
                        // CalibracaoP1 must have a value here or .Value throws, but it is only
                        // read when the delta is positive.
                        if (!Pausado && (novasVoltas > 0) && (novasVoltas * ParametrosSecaoEditavel[i].CalibracaoP1!.Value < Parametros.TanqueP1))
                            ConsumidoP1 += novasVoltas * ParametrosSecaoEditavel[i].CalibracaoP1!.Value;

                    }

                }
            }
            return Task.CompletedTask;
        }

        private Task EventoEletronica(ComandoControladorMotorPosicionalAlterado notification, CancellationToken cancellationToken)
        {
            if (controladorMotors is null)
                return Task.CompletedTask;

            for (int i = 0; i < controladorMotors.Length; i++)
            {
                // Every motor whose Identidade matches takes the new command; with no match the
                // array is left unchanged.
                if (controladorMotors[i].Identidade == notification.IdentidadeComponente)
                    controladorMotors[i].Comando = notification.ComandoControladorMotorPosicional;
            }

            return Task.CompletedTask;
        }

        private Task EventoEletronica(ConfiguracaoControladorMotorPosicionalAlterado notification, CancellationToken cancellationToken)
        {
            if (controladorMotors is null)
                return Task.CompletedTask;

            for (int i = 0; i < controladorMotors.Length; i++)
            {
                if (controladorMotors[i].Identidade == notification.IdentidadeComponente)
                    controladorMotors[i].Configuracao = notification.ConfiguracaoControladorMotorPosicional;
            }

            return Task.CompletedTask;
        }


        private async Task EventoEletronica(ControladorMotorPosicionalDescadastrado notification, CancellationToken cancellationToken)
        {
            // Held for the whole handler, so unregistration cannot clear Configurado while
            // InicializarEletronica is assigning and configuring the motors.
            using (await semaphoreStatus.GetSignalAsync(cancellationToken))
            {
                if (Configurado && controladorMotors is not null)
                {
                    for (int i = 0; i < controladorMotors.Length; i++)
                    {
                        if (controladorMotors[i].Identidade == notification.IdentidadeComponente)
                        {
                            // Configurado is changed only on the SynchronizationContext given to
                            // the constructor; the loop goes on after a match, so a repeated
                            // identity just sets it false again.
                            await ContextSwitcher.SwitchTo(SynchronizationContext);
                            Configurado = false;
                        }
                    }
                }
            }
        }

        private async Task EventoEletronica(ControladorMotorPosicionalCadastrado notification, CancellationToken cancellationToken)
        {
            // A configured controller ignores new registrations; only an unconfigured one retries
            // the full initialization.
            if (Configurado)
                return;

            bool configurado = await InicializarEletronica(cancellationToken);
            if (configurado)
            {
                // As with unregistration, Configurado is set on the constructor's
                // SynchronizationContext, and only after initialization succeeds.
                await ContextSwitcher.SwitchTo(SynchronizationContext);
                Configurado = true;
            }
        }
    }
}
