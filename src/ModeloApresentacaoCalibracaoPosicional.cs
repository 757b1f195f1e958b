/*
 * Runs calibration for positional fertilizer controllers on top of
 * ModeloApresentacaoCalibracaoBase. OnRunStarting turns away non-positional types before awaiting
 * the base start. ComandarMotor uses the positional controller messages over the Bus to read the
 * selected component's turn baseline and then send a start or stop command. RegisterEventHandler
 * subscribes to positional status events, and each one is marshalled onto the
 * SynchronizationContext and passed to AtualizarStatusDoMotor.
 */
using System;
using System.Threading.Tasks;
using Solribex.Framework.Aplicacao.Messaging;
using Solribex.Maquina.Cadastro.ServicoAplicacao.DominioControlador.ModuloFertil.TiposControlador;
using Solribex.Maquina.Controladores.ControladorFertil.ModeloApresentacao.Cadastro;
using Solribex.Maquina.Embarcado.Componentes.Mensagens.ModuloFrequencia.ControladoresMotorPosicional;
using Solribex.Maquina.Embarcado.Componentes.Mensagens.ModuloFrequencia.ControladoresMotorPosicional.Eventos;
using Solribex.Maquina.Embarcado.Componentes.Mensagens.ModuloFrequencia.ControladoresMotorPosicional.Dados;
using Solribex.Presentation.View;
using Solribex.Maquina.Mensagens.ModuloEmbarcado.Componentes.Dados;
using System.Threading;

namespace Solribex.Maquina.Controladores.ControladorFertil.ModeloApresentacao
{
    public class ModeloApresentacaoCalibracaoPosicional : ModeloApresentacaoCalibracaoBase
    {
        public ModeloApresentacaoCalibracaoPosicional(
            Bus bus,
            NavigationController navigationController,
            MessageDialog messageDialog,
            SynchronizationContext synchronizationContext)
            :
            base(
                bus,
                navigationController,
                messageDialog,
                synchronizationContext)
        {
        }

        protected override async Task OnRunStarting(ModeloControladorFertil input)
        {
            // Only the four positional identities pass. Any other type throws before the base
            // start is awaited.
            if(input.Identidade is not (IdentidadeTipoControladorFertil.Produto3Posicional or IdentidadeTipoControladorFertil.Produto2Posicional or
                IdentidadeTipoControladorFertil.Produto1Posicional or IdentidadeTipoControladorFertil.Produto1PosicionalZalrevia))
            {
                throw new InvalidOperationException("Informe um tipo de controlador posicional válido.");
            }
            await base.OnRunStarting(input).WithSync();
        }

        protected override IDisposable RegisterEventHandler() =>
            Bus.RegisterEventHandler<StatusControladorMotorPosicionalAlterado>(StatusControladorMotorPosicionalAlterado_EventHandler);

        protected override async Task<bool> ComandarMotor(IdentidadeComponente idComponente, float rpm, int voltas, bool pararMotor = false)
        {
            // This requires the full chain from ModeloControlador to the device id to be non-null.
            // The dotted name string records that chain for the failure message.
            Validation.Requires.NotNull(
                ModeloControlador?.SessaoDoDispositivo?.Identidade?.IdentidadeDispositivo,
                nameof(ModeloControlador) + "?." +
                nameof(ModeloControlador.SessaoDoDispositivo) + "?." +
                nameof(ModeloControlador.SessaoDoDispositivo.Identidade) + "?." +
                nameof(ModeloControlador.SessaoDoDispositivo.Identidade.IdentidadeDispositivo));
            var idDispositivo = ModeloControlador.SessaoDoDispositivo.Identidade.IdentidadeDispositivo;

            // The baseline turn count is refreshed only when the currently selected calibration's
            // component is started; a stop is always sent.
            if (!pararMotor && idComponente == CalibracaoSelecionada?.IdentidadeComponente)
            {
                // The positional state is fetched and awaited here only so its TotalDeVoltas can
                // serve as the baseline.
                var consulta = await Bus.Send(
                    new ObterControladorMotorPosicional(idDispositivo, idComponente, anexarDados: true, lerSensor: true))
                        .WithSync();
                // A missing value, a warning other than Nenhum, or a null controller makes the
                // method return false. The command is then never sent and the previous
                // GiroInicialDoMotor stays in place.
                if (!consulta.TryGetValue(out ControladorMotorPosicional controladorMotorPosicional, out var aviso) ||
                    aviso != AvisosControladorMotorPosicional.Nenhum || controladorMotorPosicional == null)
                    return false;
                GiroInicialDoMotor = controladorMotorPosicional.Status.TotalDeVoltas;
            }

            // A stop is the parameterless positional command. A start passes rpm and voltas, with
            // voltas cast to uint.
            var comando = pararMotor ? new ComandoControladorMotorPosicional() : new ComandoControladorMotorPosicional(rpm, (uint)voltas);
            // The method returns true only when the device's reply to the command is Nenhum.
            return await Bus.Send(new AlterarComandoControladorMotorPosicional(idDispositivo, idComponente, comando))
                                      .WithSync() == AvisosControladorMotorPosicional.Nenhum;
        }

        private Task StatusControladorMotorPosicionalAlterado_EventHandler(
            StatusControladorMotorPosicionalAlterado notification,
            CancellationToken cancellationToken)
        {
            // Send runs the delegate synchronously on the context thread. Because the update
            // inside is awaited with WithSync, the status has been applied by the time the
            // completed task is returned.
            SynchronizationContext.Send(_ =>
            {
                // The positional status reports a filtered rpm, and its power comes from
                // OutputPower rather than a transistor status.
                var rotacoesPorMinuto = notification.StatusControladorMotorPosicional.RotacoesPorMinutoFiltrado;
                var totalDeVoltas = notification.StatusControladorMotorPosicional.TotalDeVoltas;
                var potencia = notification.StatusControladorMotorPosicional.OutputPower;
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
