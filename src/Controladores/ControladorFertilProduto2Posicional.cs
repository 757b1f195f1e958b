/*
 * Runs a two-product fertilizer controller in which every section drives two positional motor
 * controllers: the P1 motor from ComponenteTeorico0 and the P2 motor from ComponenteTeorico2.
 * Checking, automatic configuration and electronics initialization each build the same motor list,
 * with every section's P1 motor first and then every section's P2 motor. InicializarEletronica
 * splits the returned controllers back into two arrays by that order. Bus handlers registered
 * after initialization keep the cached command, configuration and status current, and add up
 * consumed product per tank. Registration and unregistration events set Configurado on the
 * synchronization context, and finalization unsubscribes and then sends a new command to every
 * motor.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Solribex.Framework.Aplicacao.Messaging;
using Solribex.Maquina.Controladores.ControladorFertil.ModeloApresentacao.Cadastro;
using Solribex.Maquina.Cadastro.ServicoAplicacao.DominioControlador.ModuloBase.DispositivosControlando;
using Solribex.Maquina.Cadastro.ServicoAplicacao.DominioEmbarcado.Componentes;
using Solribex.Maquina.Cadastro.ServicoAplicacao.DominioOperacao.SessoesDeTrabalho;
using Solribex.Maquina.Cadastro.ServicoAplicacao.DominioControlador.ModuloFertil.TiposControlador;
using Solribex.Maquina.Embarcado.Componentes.Mensagens.ModuloFrequencia.ControladoresMotorPosicional;
using Solribex.Maquina.Embarcado.Componentes.Mensagens.ModuloFrequencia.ControladoresMotorPosicional.Dados;
using Solribex.Maquina.Embarcado.Componentes.Mensagens.ModuloFrequencia.ControladoresMotorPosicional.Eventos;
using Solribex.Maquina.Embarcado.ComponentesTeorico.Mensagens.ModuloFrequencia.ControladoresMotorPosicional.Dados;
using Solribex.Maquina.Mensagens.ModuloControlador.DispositivosControlando.Dados;
using Solribex.Maquina.Mensagens.ModuloEmbarcado.ComponentesTeorico.Dados;
using Solribex.Maquina.Mensagens.ModuloEmbarcado.Microcontroladores.Dados;
using Solribex.Threading;
using Solribex.Validation;

namespace Solribex.Maquina.Controladores.ControladorFertil.ModeloApresentacao.Controladores
{
    public class ControladorFertilProduto2Posicional : ModeloControladorFertil
    {
        /// <summary>
        /// First half of the controllers fetched by InicializarEletronica, indexed by section. It
        /// stays null until that method succeeds, and every handler returns early while it is null.
        /// </summary>
        private ControladorMotorPosicional[]? controladorMotorsP1;
        private ControladorMotorPosicional[]? controladorMotorsP2;
        /// <summary>
        /// Holds the bus subscriptions. It is replaced on each ControladorInicializado and disposed
        /// on finalization and Dispose.
        /// </summary>
        private DisposableContainer disposable;
        private int contAnormalP1;
        private int contAnormalP2;
        /// <summary>
        /// Guards the read, subtract and store of a P1 motor's status together with the ConsumidoP1
        /// update. Without it, two status notifications handled at once could count the same turns
        /// twice.
        /// </summary>
        private readonly object syncP1 = new object();
        private readonly object syncP2 = new object();
        /// <summary>
        /// Created signalled, so the first waiter passes at once. It serializes the fetch,
        /// configure and split in InicializarEletronica with the unregistration handler, so the
        /// arrays are not replaced while that handler scans them.
        /// </summary>
        private readonly AsyncAutoResetEvent semaphoreStatus = new AsyncAutoResetEvent(true);

        public ControladorFertilProduto2Posicional(Bus bus, SynchronizationContext synchronizationContext)
            : base(bus, synchronizationContext)
        {
            IdentidadeTipoControlador = ServicoTipoControladorFertil.TipoControlador(IdentidadeTipoControladorFertil.Produto2Posicional);
        }

        public async override Task<bool> ChecarConfiguracao(CancellationToken cancellationToken = default)
        {
            // The device must already be set; the sensor and motor checks below dereference it.
            Requires.NotNull(DispositivoControlando, nameof(DispositivoControlando));
            if (!await ServicoComponenteSensorPosicao.ChecarComPreciso(Bus, Solicitante,
                DispositivoControlando.ComponenteTeoricoSensorPosicao, cancellationToken).WithSync()) return false;

            var motoresListP1 = DispositivoControlando.SecoesComponente.Select(x => x.ComponenteTeorico0);
            var motoresListP2 = DispositivoControlando.SecoesComponente.Select(x => x.ComponenteTeorico2);
            // The order is all P1 motors, then all P2 motors. InicializarEletronica depends on
            // this same order when it splits the controllers in half.
            var motoresList = motoresListP1.Concat(motoresListP2).ToArray();

            if (!await ServicoComponenteControladorMotorPosicional.Checar(Bus, Solicitante,
                motoresList, cancellationToken).WithSync()) return false;

            return true;
        }

        public async override Task<bool> ConfigurarAutomaticamente(CancellationToken cancellationToken = default)
        {
            Requires.NotNull(DispositivoControlando, nameof(DispositivoControlando));
            // The microcontroller is resolved from the work session by the device's electronic
            // identity, and every teorico configuration below is tied to it.
            var identidadeMicrocontrolador = await ServicoSessaoDeTrabalho.ObterMicrocontrolador(Bus, Solicitante, 
                DispositivoControlando.IdentidadeEletronica, cancellationToken: cancellationToken).WithSync();

            if (!await ServicoComponenteSensorPosicao.ConfigurarTeoricoComPreciso(Bus, Solicitante, identidadeMicrocontrolador, 
                DispositivoControlando.ComponenteTeoricoSensorPosicao, cancellationToken).WithSync()) return false;

            var motoresP1List = DispositivoControlando.SecoesComponente.Select(x => x.ComponenteTeorico0);
            var motoresP2List = DispositivoControlando.SecoesComponente.Select(x => x.ComponenteTeorico2);
            var motoresList = motoresP1List.Concat(motoresP2List).ToArray();
            if (!await ServicoComponenteControladorMotorPosicional.ConfigurarTeorico(Bus, Solicitante, identidadeMicrocontrolador, motoresList,
                [DispositivoControlando.ComponenteTeorico2], cancellationToken).WithSync()) return false;

            var sensoresP1List = DispositivoControlando.SecoesComponente.Select(x => x.ComponenteTeorico1);
            var sensoresP2List = DispositivoControlando.SecoesComponente.Select(x => x.ComponenteTeorico3);
            var sensoresList = sensoresP1List.Concat(sensoresP2List).ToArray();
            // The result of the fertilizer sensor configuration is not checked, so the method
            // returns true once the position sensor and motors are configured.
            await ServicoComponenteSensorAdubo.ConfigurarTeorico(Bus, Solicitante, identidadeMicrocontrolador, sensoresList, cancellationToken).WithSync();

            return true;
        }

        protected override void Dispose(bool disposing)
        {
            // Null-conditional because the container exists only after ControladorInicializado has
            // run.
            disposable?.Dispose();
            semaphoreStatus.Dispose();
            base.Dispose(disposing);
        }

        protected async override Task ControladorInicializado(CancellationToken cancellationToken)
        {
            // The base runs first so that Configurado reflects its state before the electronics
            // are brought up.
            await base.ControladorInicializado(cancellationToken).WithSync();
            if (Configurado)
            {
                await InicializarEletronica(cancellationToken).WithSync();
                // If InicializarEletronica returned false before assigning the arrays,
                // initialization stops here with the ComponenteNaoEncontrado message instead of
                // subscribing handlers.
                Verify.Operation(controladorMotorsP1 != null, StringsFertil.ComponenteNaoEncontrado);
                Verify.Operation(controladorMotorsP2 != null, StringsFertil.ComponenteNaoEncontrado);
            }

            // Disposing the old container first means a repeated initialization does not leave a
            // second set of handlers registered.
            disposable?.Dispose();
            disposable = new DisposableContainer();
            disposable.Add(Bus.RegisterEventHandler<ComandoControladorMotorPosicionalAlterado>(EventoEletronica));
            disposable.Add(Bus.RegisterEventHandler<ConfiguracaoControladorMotorPosicionalAlterado>(EventoEletronica));
            disposable.Add(Bus.RegisterEventHandler<StatusControladorMotorPosicionalAlterado>(EventoEletronica));
            disposable.Add(Bus.RegisterEventHandler<ControladorMotorPosicionalDescadastrado>(EventoEletronica));
            disposable.Add(Bus.RegisterEventHandler<ControladorMotorPosicionalCadastrado>(EventoEletronica));
        }

        protected async override Task ControladorFinalizado(CancellationToken cancellationToken)
        {
            // Subscriptions are dropped before the commands below are sent, so the handlers no
            // longer update the arrays while the motors are being commanded.
            disposable?.Dispose();
            await base.ControladorFinalizado(cancellationToken).WithSync();

            // Indexes both arrays by section count, which relies on each half holding exactly one
            // controller per section.
            if (Configurado && controladorMotorsP1 != null && controladorMotorsP2 != null)
                for (int i = 0; i < DispositivoControlando.Secoes.Count; i++)
                {
                    // The cached command is replaced as well as sent, so the local state matches
                    // what the motors were told.
                    controladorMotorsP1[i].Comando = new ComandoControladorMotorPosicional();
                    Bus.Send(new AlterarComandoControladorMotorPosicional(Solicitante,
                        controladorMotorsP1[i].Identidade, controladorMotorsP1[i].Comando));

                    controladorMotorsP2[i].Comando = new ComandoControladorMotorPosicional();
                    Bus.Send(new AlterarComandoControladorMotorPosicional(Solicitante,
                        controladorMotorsP2[i].Identidade, controladorMotorsP2[i].Comando));
                }
        }

        async Task<bool> InicializarEletronica(CancellationToken cancellationToken = default)
        {
            if (!await ServicoComponenteSensorPosicao.ConfigurarComPreciso(Bus, Solicitante, 
                DispositivoControlando.ComponenteTeoricoSensorPosicao, cancellationToken).WithSync()) return false;

            var motoresP1List = DispositivoControlando.SecoesComponente.Select(x => x.ComponenteTeorico0);
            var motoresP2List = DispositivoControlando.SecoesComponente.Select(x => x.ComponenteTeorico2);
            var motoresList = motoresP1List.Concat(motoresP2List).ToArray();

            // The teorico definitions are fetched before the semaphore is taken. Only the live
            // fetch, the configuration and the array assignment are serialized.
            ControladorMotorPosicionalTeorico[]? controladorTeorico = await ServicoComponenteControladorMotorPosicional
                .ObterTeorico(Bus, Solicitante, motoresList, cancellationToken).WithSync();

            // The using declaration releases the signal when the method exits, including on each
            // early return false.
            using var semaphoreSignal = await semaphoreStatus.GetSignalAsync(cancellationToken).NoSync();

            var controladorMotors = await ServicoComponenteControladorMotorPosicional.Obter(Bus, Solicitante,
                motoresList, cancellationToken).WithSync();
            if (controladorTeorico == null || controladorMotors == null)
                return false;
            if (!await ServicoComponenteControladorMotorPosicional.Configurar(Bus, Solicitante,
                controladorTeorico, controladorMotors, cancellationToken).WithSync()) return false;

            // Length / 2 mirrors motoresList, where the first half holds each section's P1 motor.
            // For example, with 3 sections the 6 controllers split into indices 0–2 for P1 and 3–5
            // for P2.
            controladorMotorsP1 = controladorMotors.Take(controladorMotors.Length / 2).ToArray();
            controladorMotorsP2 = controladorMotors.Skip(controladorMotors.Length / 2).ToArray();

            return true;
        }

        /// <summary>
        /// A status notification is matched against each section's P1 and P2 motor identity. A
        /// matching section gets its real RPM and, unless paused, the product dispensed since the
        /// previous status.
        /// </summary>
        Task EventoEletronica(StatusControladorMotorPosicionalAlterado notification, CancellationToken cancellationToken)
        {
            if (controladorMotorsP1 == null || controladorMotorsP2 == null)
                return Task.CompletedTask;

            for (int i = 0; i < DispositivoControlando.Secoes.Count; i++)
            {
                if (DispositivoControlando.SecoesComponente[i].ComponenteTeorico0.IdentidadeComponente == notification.IdentidadeComponente)
                {
                    // The RPM is updated even while paused; only the consumption below depends on
                    // Pausado.
                    SensoresSecaoEditavel[i].RpmRealP1 = notification.StatusControladorMotorPosicional.RotacoesPorMinuto;
                    lock (syncP1)
                    {
                        // Turns since the last stored status. For example, a previous total of 100
                        // and a new total of 103 give 3 turns; with a calibration of 0.5 this adds
                        // 1.5 to ConsumidoP1.
                        uint voltas = notification.StatusControladorMotorPosicional.TotalDeVoltas - controladorMotorsP1[i].Status.TotalDeVoltas;
                        // The status is stored even when paused, so turns made during a pause are
                        // not counted once it ends.
                        controladorMotorsP1[i].Status = notification.StatusControladorMotorPosicional;
                        // A jump whose product with the calibration reaches the tank capacity
                        // TanqueP1 is discarded rather than added. The calibration is dereferenced
                        // with ! and must have a value whenever turns are counted.
                        if (!Pausado && voltas > 0 && (voltas * ParametrosSecaoEditavel[i].CalibracaoP1!.Value) < Parametros.TanqueP1)
                            ConsumidoP1 += voltas * ParametrosSecaoEditavel[i].CalibracaoP1!.Value;
                    }
                }

                if (DispositivoControlando.SecoesComponente[i].ComponenteTeorico2.IdentidadeComponente == notification.IdentidadeComponente)
                {
                    SensoresSecaoEditavel[i].RpmRealP2 = notification.StatusControladorMotorPosicional.RotacoesPorMinuto;
                    lock (syncP2)
                    {
                        uint voltas = notification.StatusControladorMotorPosicional.TotalDeVoltas - controladorMotorsP2[i].Status.TotalDeVoltas;
                        controladorMotorsP2[i].Status = notification.StatusControladorMotorPosicional;
                        // Same rule as P1, using CalibracaoP2 and TanqueP2.
                        if (!Pausado && voltas > 0 && (voltas * ParametrosSecaoEditavel[i].CalibracaoP2!.Value) < Parametros.TanqueP2)
                            ConsumidoP2 += voltas * ParametrosSecaoEditavel[i].CalibracaoP2!.Value;
                    }
                }
            }

            return Task.CompletedTask;
        }

        /// <summary>
        /// Copies the new command into whichever cached controller has the notified identity. The
        /// loop bound comes from P1 and indexes P2 with the same i, which relies on the two halves
        /// having equal length.
        /// </summary>
        Task EventoEletronica(ComandoControladorMotorPosicionalAlterado notification, CancellationToken cancellationToken)
        {
            if (controladorMotorsP1 == null || controladorMotorsP2 == null)
                return Task.CompletedTask;
  
            for (int i = 0; i < controladorMotorsP1.Length; i++)
            {
                if (controladorMotorsP1[i].Identidade == notification.IdentidadeComponente)
                    controladorMotorsP1[i].Comando = notification.ComandoControladorMotorPosicional;

                if (controladorMotorsP2[i].Identidade == notification.IdentidadeComponente)
                    controladorMotorsP2[i].Comando = notification.ComandoControladorMotorPosicional;
            }
            return Task.CompletedTask;
        }

        /// <summary>
        /// Same matching as the command handler, but it stores the motor's configuration.
        /// </summary>
        Task EventoEletronica(ConfiguracaoControladorMotorPosicionalAlterado notification, CancellationToken cancellationToken)
        {
      
            if (controladorMotorsP1 == null || controladorMotorsP2 == null)
                return Task.CompletedTask;

            for (int i = 0; i < controladorMotorsP1.Length; i++)
            {
                if (controladorMotorsP1[i].Identidade == notification.IdentidadeComponente)
                    controladorMotorsP1[i].Configuracao = notification.ConfiguracaoControladorMotorPosicional;

                if (controladorMotorsP2[i].Identidade == notification.IdentidadeComponente)
                    controladorMotorsP2[i].Configuracao = notification.ConfiguracaoControladorMotorPosicional;
            }
            return Task.CompletedTask;
        }

        /// <summary>
        /// Waits on the same signal as InicializarEletronica so the scan does not interleave with a
        /// reinitialization. Any matching P1 or P2 motor marks the controller as not configured.
        /// </summary>
        async Task EventoEletronica(ControladorMotorPosicionalDescadastrado notification, CancellationToken cancellationToken)
        {
            using var semaphoreSignal = await semaphoreStatus.GetSignalAsync(cancellationToken).NoSync();
            if (controladorMotorsP1 != null && controladorMotorsP2 != null)
                for (int i = 0; i < controladorMotorsP1.Length; i++)
                {
                    if (controladorMotorsP1[i].Identidade == notification.IdentidadeComponente || 
                        controladorMotorsP2[i].Identidade == notification.IdentidadeComponente)
                    {
                        // Configurado is written only after switching to the captured
                        // synchronization context.
                        await ContextSwitcher.SwitchTo(SynchronizationContext);
                        Configurado = false;
                    }
                }
        }

        /// <summary>
        /// When not configured, a newly registered motor triggers another electronics
        /// initialization. Configurado becomes true only if that initialization succeeds, and it is
        /// set on the synchronization context.
        /// </summary>
        async Task EventoEletronica(ControladorMotorPosicionalCadastrado notification, CancellationToken cancellationToken)
        {
            if (Configurado) return;
            bool configurado = await InicializarEletronica(cancellationToken).NoSync();
            if (configurado)
            {
                await ContextSwitcher.SwitchTo(SynchronizationContext);
                Configurado = true;
            }
        }
    }
}
