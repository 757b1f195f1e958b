/*
 * Runs calibration for hydraulic fertilizer controllers on top of
 * ModeloApresentacaoCalibracaoBase. At start it rejects any controller type that is not hydraulic.
 * ComandarMotor sends start and stop commands over the Bus; before starting the selected
 * calibration's motor, it first records that motor's turn total in GiroInicialDoMotor.
 * RegisterEventHandler subscribes to motor status events, and each event is passed to
 * AtualizarStatusDoMotor on the SynchronizationContext thread.
 */
using System;
using System.Threading.Tasks;
using Solribex.Framework.Aplicacao.Messaging;
using Solribex.Maquina.Controladores.ControladorFertil.ModeloApresentacao.Cadastro;
using Solribex.Maquina.Mensagens.ModuloEmbarcado.Componentes.Dados;
using Solribex.Maquina.Embarcado.Componentes.Mensagens.ModuloFrequencia.ControladoresMotor.Dados;
using Solribex.Maquina.Cadastro.ServicoAplicacao.DominioControlador.ModuloFertil.TiposControlador;
using Solribex.Presentation.View;
using Solribex.Maquina.Embarcado.Componentes.Mensagens.ModuloFrequencia.ControladoresMotor.Eventos;
using Solribex.Maquina.Embarcado.Componentes.Mensagens.ModuloFrequencia.ControladoresMotor;
using Solribex.Maquina.Embarcado.Componentes.Mensagens.ModuloFrequencia.ControladoresMotorPosicional.Eventos;
using Solribex.Maquina.Embarcado.Componentes.Mensagens.ModuloFrequencia.ControladoresMotorPosicional.Dados;
using System.Threading;

namespace Solribex.Maquina.Controladores.ControladorFertil.ModeloApresentacao
{
    public class ModeloApresentacaoCalibracaoHidraulico : ModeloApresentacaoCalibracaoBase
    {
        public ModeloApresentacaoCalibracaoHidraulico(
            Bus bus,
            NavigationController navigationController,
            MessageDialog messageDialog,
            SynchronizationContext synchronizationContext) :
                base(bus,navigationController,messageDialog,synchronizationContext)
        {
        }

        protected override Task OnRunStarting(ModeloControladorFertil input)
        {
            // Only the four hydraulic identities are accepted. Any other type throws before the
            // base start runs, so none of the base's run setup happens for the wrong controller.
            if(input.Identidade is not (IdentidadeTipoControladorFertil.Produto3Hidraulico or IdentidadeTipoControladorFertil.Produto2Hidraulico
                or IdentidadeTipoControladorFertil.Produto1Hidraulico or IdentidadeTipoControladorFertil.Produto1HidraulicoZalrevia))
            {
                throw new InvalidOperationException("Informe um tipo de controlador hidraulico válido.");
            }
            return base.OnRunStarting(input);
        }

        protected override IDisposable RegisterEventHandler() =>
            Bus.RegisterEventHandler<StatusControladorMotorAlterado>(StatusControladorMotorHidraulicoAlterado_EventHandler);

        protected override async Task<bool> ComandarMotor(IdentidadeComponente idComponente, float rpm, int voltas, bool pararMotor = false)
        {
            // Every link from ModeloControlador down to the device id must be non-null. The name
            // string spells out the whole chain so a failure shows which path was checked.
            Validation.Requires.NotNull(
                    ModeloControlador?.SessaoDoDispositivo?.Identidade?.IdentidadeDispositivo,
                    nameof(ModeloControlador) + "?." +
                    nameof(ModeloControlador.SessaoDoDispositivo) + "?." +
                    nameof(ModeloControlador.SessaoDoDispositivo.Identidade) + "?." +
                    nameof(ModeloControlador.SessaoDoDispositivo.Identidade.IdentidadeDispositivo));
            var idDispositivo = ModeloControlador.SessaoDoDispositivo.Identidade.IdentidadeDispositivo;

            // Only the selected calibration's motor is read before it is started, so its starting
            // turn count can be recorded as a baseline; a stop is always sent.
            if (!pararMotor && idComponente == CalibracaoSelecionada?.IdentidadeComponente)
            {
                // The query is awaited through WithSync. The returned state is only read here, to
                // take the turn baseline.
                var consulta = await Bus.Send(
                    new ObterControladorMotor(idDispositivo, idComponente, anexarDados: true, lerSensor: true))
                        .WithSync();
                // If the reply has no value, carries any warning other than Nenhum, or holds a
                // null controller, the method returns false. No start command is sent and
                // GiroInicialDoMotor is left unchanged.
                if (!consulta.TryGetValue(out ControladorMotor controladorMotorHidraulico, out var aviso) ||
                    aviso != AvisosControladorMotor.Nenhum || controladorMotorHidraulico == null)
                    return false;
                GiroInicialDoMotor = controladorMotorHidraulico.Status.TotalDeVoltas;
            }

            // A stop uses the parameterless command. A start carries the rpm and the turn count,
            // converted to uint.
            var comando = pararMotor ? new ComandoControladorMotor() : new ComandoControladorMotor(rpm, (uint)voltas);
            // The method succeeds only when the device answers the command with Nenhum.
            return await Bus.Send(new AlterarComandoControladorMotor(idDispositivo, idComponente, comando))
                                      .WithSync() == AvisosControladorMotor.Nenhum;
        }
        private Task StatusControladorMotorHidraulicoAlterado_EventHandler(
            StatusControladorMotorAlterado notification,
            CancellationToken cancellationToken)
        {
            // Send blocks the bus thread until the delegate has run on the context thread. Inside
            // it, the status update is also waited on through WithSync, so the handler's completed
            // task is returned only after the update has finished.
            SynchronizationContext.Send(_ =>
            {
                // The hydraulic status supplies the unfiltered RotacoesPorMinuto, and the power
                // comes from the transistor output status.
                var rotacoesPorMinuto = notification.StatusControladorMotor.RotacoesPorMinuto;
                var totalDeVoltas = notification.StatusControladorMotor.TotalDeVoltas;
                var potencia = notification.StatusControladorMotor.StatusSaidaTransistor.Potencia;
                AtualizarStatusDoMotor(
                    rotacoesPorMinuto,
                    totalDeVoltas,
                    notification.IdentidadeComponente,
                    potencia).WithSync();
            }, null);

            return Task.CompletedTask;
        }
    }
}
