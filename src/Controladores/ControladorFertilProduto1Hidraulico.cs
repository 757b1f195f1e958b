/*
 * Runs one product's hydraulic fertilizer controller: it checks and auto-configures a position
 * sensor, one motor controller per section and the fertilizer sensors over the bus, then loads the
 * live motor controllers. Initialization and the unregistration event both take semaphoreStatus,
 * and the registration and unregistration events flip Configurado on the synchronization context.
 * Motor status events update RPM and current, and add consumed product from the change in
 * revolution count under a lock. On finalization the event handlers are dropped and each section's
 * motor is sent a zero command.
 */
using System.Threading.Tasks;
using System.Threading;
using System;
using System.Linq;
using Solribex.Maquina.Mensagens.ModuloControlador.DispositivosControlando.Dados;
using Solribex.Maquina.Cadastro.ServicoAplicacao.DominioControlador.ModuloFertil.TiposControlador;
using Solribex.Framework.Aplicacao.Messaging;
using Solribex.Maquina.Cadastro.ServicoAplicacao.DominioControlador.ModuloBase.DispositivosControlando;
using Solribex.Maquina.Cadastro.ServicoAplicacao.DominioEmbarcado.Componentes;
using Solribex.Maquina.Mensagens.ModuloEmbarcado.ComponentesTeorico.Dados;
using Solribex.Maquina.Mensagens.ModuloEmbarcado.Microcontroladores.Dados;
using Solribex.Maquina.Embarcado.Componentes.Mensagens.ModuloFrequencia.ControladoresMotor.Eventos;
using Solribex.Maquina.Embarcado.Componentes.Mensagens.ModuloFrequencia.ControladoresMotor.Dados;
using Solribex.Maquina.Embarcado.Componentes.Mensagens.ModuloFrequencia.ControladoresMotor;
using Solribex.Maquina.Embarcado.ComponentesTeorico.Mensagens.ModuloFrequencia.ControladoresMotor.Dados;
using Solribex.Threading;
using Solribex.Maquina.Cadastro.ServicoAplicacao.DominioOperacao.SessoesDeTrabalho;
using Solribex.Maquina.Embarcado.Componentes.Mensagens;
using Solribex.Maquina.Controladores.ControladorFertil.ModeloApresentacao.Cadastro;

namespace Solribex.Maquina.Controladores.ControladorFertil.ModeloApresentacao.Controladores
{
    public class ControladorFertilProduto1Hidraulico : ModeloControladorFertil, IDisposable
    {
        #region Membros

        /// <summary>
        /// Live motor controllers in the same order as DispositivoControlando.SecoesComponente,
        /// since both come from the same ordered Select; the status and finalization loops index it
        /// up to Secoes.Count, so it must be at least that long.
        /// </summary>
        private ControladorMotor[] controladorMotors;
        /// <summary>
        /// Bus event registrations; replaced on every initialization and disposed on finalization
        /// and Dispose.
        /// </summary>
        private DisposableContainer disposable;

        #endregion

        #region Construtores

        public ControladorFertilProduto1Hidraulico(Bus bus, SynchronizationContext synchronizationContext)
            : base(bus, synchronizationContext)
        {
            IdentidadeTipoControlador = ServicoTipoControladorFertil.TipoControlador(IdentidadeTipoControladorFertil.Produto1Hidraulico);
        }
        #endregion

        #region Métodos

        /// <summary>
        /// Guards the read-compare-write of a motor's status and ConsumidoP1 in the status handler.
        /// </summary>
        private readonly object sync = new object();

        #endregion



        #region ControladorBase

        /// <summary>
        /// Stops at the first failed check: when the position sensor check fails, the motors are
        /// not checked at all; fertilizer sensors are not checked here.
        /// </summary>
        public override async Task<bool> ChecarConfiguracao(CancellationToken cancellationToken = default)
        {
            Solribex.Validation.Requires.NotNull(DispositivoControlando, nameof(DispositivoControlando));

            if (!await ServicoComponenteSensorPosicao.ChecarComPreciso(Bus, Solicitante, DispositivoControlando.ComponenteTeoricoSensorPosicao, cancellationToken)) return false;
            var motoresList = DispositivoControlando.SecoesComponente.Select(x => x.ComponenteTeorico0);
            if (!await ServicoComponenteControladorMotor.Checar(Bus, Solicitante, motoresList, cancellationToken)) return false;
            return true;
        }

        /// <summary>
        /// Configures the position sensor, then the motors, then the fertilizer sensors, all in the
        /// microcontroller work session found by IdentidadeEletronica; the sensor result is
        /// discarded, so it returns true once the motors succeed.
        /// </summary>
        public override async Task<bool> ConfigurarAutomaticamente(CancellationToken cancellationToken = default)
        {
            Solribex.Validation.Requires.NotNull(DispositivoControlando, nameof(DispositivoControlando));

            var sessaoDeTrabalho = await ServicoSessaoDeTrabalho.ObterMicrocontrolador(Bus, Solicitante, DispositivoControlando.IdentidadeEletronica, cancellationToken);

            if (!await ServicoComponenteSensorPosicao.ConfigurarTeoricoComPreciso(Bus, Solicitante, sessaoDeTrabalho, DispositivoControlando.ComponenteTeoricoSensorPosicao, cancellationToken)) return false;
            var motoresList = DispositivoControlando.SecoesComponente.Select(x => x.ComponenteTeorico0);
            // ComponenteTeorico2 is passed as a one-element collection beside the per-section
            // motors.
            if (!await ServicoComponenteControladorMotor.ConfigurarTeorico(Bus, Solicitante, sessaoDeTrabalho, motoresList, [DispositivoControlando.ComponenteTeorico2], cancellationToken)) return false;
            var sensoresList = DispositivoControlando.SecoesComponente.Select(x => x.ComponenteTeorico1);
            await ServicoComponenteSensorAdubo.ConfigurarTeorico(Bus, Solicitante, sessaoDeTrabalho, sensoresList, cancellationToken);
            return true;
        }

        protected override void Dispose(bool disposing)
        {
            // Registrations are released before the semaphore that the handlers wait on is
            // disposed.
            disposable?.Dispose();
            semaphoreStatus.Dispose();
            base.Dispose(disposing);
        }
        protected override async Task ControladorInicializado(CancellationToken cancellationToken)
        {
            await base.ControladorInicializado(cancellationToken);

            // The controladorMotors check only runs when initialization failed: it fails with
            // ComponenteNaoEncontrado when no motors were obtained, but lets start-up continue
            // when they were obtained and only Configurar returned false.
            if (Configurado && !await InicializarEletronica(cancellationToken))
                Solribex.Validation.Verify.Operation(controladorMotors != null, StringsFertil.ComponenteNaoEncontrado);

            // Old registrations are disposed first so a second initialization does not leave
            // duplicate handlers.
            disposable?.Dispose();
            disposable = new DisposableContainer
            {
                Bus.RegisterEventHandler<ComandoControladorMotorAlterado>(EventoEletronica),
                Bus.RegisterEventHandler<ConfiguracaoControladorMotorAlterado>(EventoEletronica),
                Bus.RegisterEventHandler<StatusControladorMotorAlterado>(EventoEletronica),
                Bus.RegisterEventHandler<ControladorMotorDescadastrado>(EventoEletronica),
                Bus.RegisterEventHandler<ControladorMotorCadastrado>(EventoEletronica),
            };

        }
        protected override async Task ControladorFinalizado(CancellationToken cancellationToken)
        {
            // Unregisters handlers before the stop commands below, so their events are not
            // processed here.
            disposable?.Dispose();
            await base.ControladorFinalizado(cancellationToken);
            if (!Configurado || controladorMotors == null)
                return;

            // Each section's motor gets command 0, kept in the local copy and sent on the bus.
            for (int i = 0; i < DispositivoControlando.Secoes.Count; i++)
            {
                controladorMotors[i].Comando = new ComandoControladorMotor(0);
                Bus.Send(new AlterarComandoControladorMotor(Solicitante, controladorMotors[i].Identidade, controladorMotors[i].Comando));
            }
        }
        #endregion
        #region Metodos

        /// <summary>
        /// Theoretical descriptors are fetched outside the semaphore; obtaining and configuring the
        /// live controllers happens inside it, so an unregistration event cannot run in between.
        /// controladorMotors is assigned before the null checks, so a failed run still leaves
        /// whatever Obter returned.
        /// </summary>
        private async Task<bool> InicializarEletronica(CancellationToken cancellationToken = default)
        {
            if (!await ServicoComponenteSensorPosicao.ConfigurarComPreciso(Bus, Solicitante, DispositivoControlando.ComponenteTeoricoSensorPosicao, cancellationToken)) return false;
            // ToArray so the same section list is reused by both ObterTeorico and Obter.
            var motoresList = DispositivoControlando.SecoesComponente.Select(x => x.ComponenteTeorico0).ToArray();
            var controladorTeorico = await ServicoComponenteControladorMotor.ObterTeorico(Bus, Solicitante, motoresList, cancellationToken);
            using (var aguardar = await semaphoreStatus.GetSignalAsync(cancellationToken).NoSync())
            {
                controladorMotors = await ServicoComponenteControladorMotor.Obter(Bus, Solicitante, motoresList, cancellationToken);
                if (controladorTeorico == null || controladorMotors == null) return false;
                return await ServicoComponenteControladorMotor.Configurar(Bus, Solicitante, controladorTeorico, controladorMotors, cancellationToken);
            }
        }

        #region EventosEletronica
        /// <summary>
        /// Finds the section whose motor component matches the notification; AmperP1 holds the
        /// current of whichever section reported last.
        /// </summary>
        private Task EventoEletronica(StatusControladorMotorAlterado notification, CancellationToken cancellationToken)
        {
            if (controladorMotors == null) return Task.CompletedTask;
            for (int i = 0; i < DispositivoControlando.Secoes.Count; i++)
            {
                if (DispositivoControlando.SecoesComponente[i].ComponenteTeorico0.IdentidadeComponente == notification.IdentidadeComponente)
                {
                    AmperP1 = notification.StatusControladorMotor.StatusSaidaTransistor.Ampere;

                    SensoresSecaoEditavel[i].RpmRealP1 = notification.StatusControladorMotor.RotacoesPorMinuto;

                    lock (sync)
                    {
                        // Turns since the last stored status; a lower new total wraps to a large
                        // unsigned value. Example: stored 100, new 103, calibration 0.5 gives
                        // delta 3 and adds 1.5 to ConsumidoP1 if 1.5 is below TanqueP1.
                        uint deltaVoltas = (notification.StatusControladorMotor.TotalDeVoltas - controladorMotors[i].Status.TotalDeVoltas);
                        // Status is stored even while paused, so turns made during the pause are
                        // not counted after it ends.
                        controladorMotors[i].Status = notification.StatusControladorMotor;
                        if (!Pausado && deltaVoltas > 0 && deltaVoltas * ParametrosSecaoEditavel[i].CalibracaoP1.Value < Parametros.TanqueP1)
                            ConsumidoP1 += deltaVoltas * ParametrosSecaoEditavel[i].CalibracaoP1.Value;
                    }
                }
            }

            return Task.CompletedTask;
        }
        /// <summary>
        /// Keeps the local command copy of the matching controller in step with the bus.
        /// </summary>
        private Task EventoEletronica(ComandoControladorMotorAlterado notification, CancellationToken cancellationToken)
        {
            if (controladorMotors == null) return Task.CompletedTask;
            for (int i = 0; i < controladorMotors.Length; i++)
            {
                if (controladorMotors[i].Identidade == notification.IdentidadeComponente)
                    controladorMotors[i].Comando = notification.ComandoControladorMotor;
            }
            return Task.CompletedTask;
        }
        /// <summary>
        /// Keeps the local configuration copy of the matching controller in step with the bus.
        /// </summary>
        private Task EventoEletronica(ConfiguracaoControladorMotorAlterado notification, CancellationToken cancellationToken)
        {
            if (controladorMotors == null) return Task.CompletedTask;
            for (int i = 0; i < controladorMotors.Length; i++)
            {
                if (controladorMotors[i].Identidade == notification.IdentidadeComponente)
                    controladorMotors[i].Configuracao = notification.ConfiguracaoControladorMotor;
            }
            return Task.CompletedTask;
        }
        /// <summary>
        /// Created signaled, so the first waiter passes at once; shared by InicializarEletronica
        /// and the unregistration handler.
        /// </summary>
        private readonly AsyncAutoResetEvent semaphoreStatus = new(true);
        private int contAnormal;

        /// <summary>
        /// When a held controller is unregistered, Configurado is cleared on the synchronization
        /// context; controladorMotors is left as it is, so the other handlers keep using the old
        /// array.
        /// </summary>
        private async Task EventoEletronica(ControladorMotorDescadastrado notification, CancellationToken cancellationToken)
        {
            using (var aguardar = await semaphoreStatus.GetSignalAsync(cancellationToken).NoSync())
            {
                if (Configurado && controladorMotors != null)
                {
                    for (int i = 0; i < controladorMotors.Length; i++)
                    {
                        if (controladorMotors[i].Identidade == notification.IdentidadeComponente)
                        {
                            await ContextSwitcher.SwitchTo(SynchronizationContext);
                            Configurado = false;
                        }
                    }

                }
            }
        }
        /// <summary>
        /// When already configured the event is ignored; otherwise it re-runs initialization off
        /// the context and sets Configurado on the synchronization context only when that succeeds.
        /// </summary>
        private async Task EventoEletronica(ControladorMotorCadastrado notification, CancellationToken cancellationToken)
        {
            if (Configurado)
                return;
            var configurado = await InicializarEletronica(cancellationToken).NoSync();
            if (configurado) {
                await ContextSwitcher.SwitchTo(SynchronizationContext);
                Configurado = true;
            }
        }

        #endregion

        #endregion
    }
}
