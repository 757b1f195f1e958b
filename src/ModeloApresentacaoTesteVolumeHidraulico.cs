/*
 * Runs a volume test for hydraulic fertilizer controllers on top of the shared volume-test base. A
 * non-hydraulic controller type is rejected before the base start runs. The class then subscribes
 * to motor status and removal events, and sends each motor either the test RPM with its target
 * turns or a zero command to stop. Each status event sets a per-motor baseline on the calling
 * thread and posts the turn count, displayed values and finish checks to the synchronization
 * context. A motor counts as finished two turns short of its target, and the test ends once every
 * motor has finished.
 */
using Solribex.Framework.Aplicacao.Messaging;
using Solribex.Maquina.Embarcado.Componentes.Mensagens.ModuloFrequencia.ControladoresMotorPosicional.Dados;
using Solribex.Maquina.Embarcado.Componentes.Mensagens.ModuloFrequencia.ControladoresMotorPosicional.Eventos;
using Solribex.Maquina.Embarcado.Componentes.Mensagens.ModuloFrequencia.ControladoresMotor.Eventos;
using Solribex.Presentation.View;
using Solribex.Maquina.Cadastro.ServicoAplicacao.DominioControlador.ModuloFertil.TiposControlador;
using Solribex.Maquina.Embarcado.Componentes.Mensagens.ModuloFrequencia.ControladoresMotor.Dados;
using Solribex.Maquina.Embarcado.Componentes.Mensagens.ModuloFrequencia.ControladoresMotor;
using Solribex.Maquina.Embarcado.Componentes.Mensagens.ModuloFrequencia.ControladoresMotorPosicional;

namespace Solribex.Maquina.Controladores.ControladorFertil.ModeloApresentacao;

public class ModeloApresentacaoTesteVolumeHidraulico(Bus bus, MessageDialog messageDialog, SynchronizationContext synchronizatonContext, NavigationController navigationController)
    : ModeloApresentacaoTesteVolumeBase(bus, messageDialog, synchronizatonContext, navigationController)
{
    /// <summary>
    /// Only the four hydraulic types pass; any other type throws before the base start runs, so no
    /// run begins for a wrong controller.
    /// </summary>
    protected override async Task OnRunStarting(IdentidadeTipoControladorFertil input)
    {
        if (input is not (IdentidadeTipoControladorFertil.Produto1Hidraulico
                          or IdentidadeTipoControladorFertil.Produto2Hidraulico
                          or IdentidadeTipoControladorFertil.Produto3Hidraulico
                          or IdentidadeTipoControladorFertil.Produto1HidraulicoZalrevia))
        {
            throw new InvalidOperationException("Informe um tipo de controlador hidraulico válido.");
        }

        await base.OnRunStarting(input);
    }

    /// <summary>
    /// Returns the subscriptions as disposables so they can be released later; they cover status
    /// changes and the removal of plain motor controllers.
    /// </summary>
    protected override IDisposable[] RegistrarEventoMotor() =>
        [
            Bus.RegisterEventHandler<StatusControladorMotorAlterado>(EventoStatusControladorMotorHidraulicoAlterado),
            Bus.RegisterEventHandler<ControladorMotorDescadastrado>(FuncaoEventoMotorDesconectado)
        ];
    
    protected override async Task<bool> EnviarComandoControlador(StatusMotor statusMotor, bool parar = false)
    {
        var identidadeDispositivo = ModeloControlador.SessaoDoDispositivo.Identidade.IdentidadeDispositivo;
        // A stop sends zero RPM with no target; otherwise the command carries the test RPM and the
        // motor's target turns cast to uint.
        var comando = parar ? new ComandoControladorMotor(0) : new ComandoControladorMotor(RpmTest, (uint)statusMotor.VoltasParaPeso);
        var aviso = await Bus.Send(new AlterarComandoControladorMotor(identidadeDispositivo, statusMotor.Componente, comando));
        // Success means the reply carries no warning; any other warning value yields false.
        return aviso == AvisosControladorMotor.Nenhum;
    }

    protected Task FuncaoEventoMotorDesconectado(ControladorMotorDescadastrado notification, CancellationToken cancellationToken)
    {
        // A removal outside a running test, or before a section and a product are chosen, is
        // ignored.
        if (!TesteInicializado || SecaoSelecionada is null || ProdutoSelecionado is null)
        {
            return Task.CompletedTask;
        }

        var motor = StatusPorMotor.FirstOrDefault(s => s.Componente == notification.IdentidadeComponente);

        // With all sections selected, any removal stops the test; otherwise only the removal of a
        // motor taking part in the test does.
        if (TodasSecoesSelecionadas || motor != null)
        {
            // When communication is already flagged as lost, no stop command is issued from here.
            if (!SemComunicacao)
            {
                ComandoPararTesteVolume.Execute(null!);
            }
        }
        return Task.CompletedTask;
    }

    private Task EventoStatusControladorMotorHidraulicoAlterado(StatusControladorMotorAlterado notification, CancellationToken cancellationToken)
    {
        if (!TesteInicializado)
        {
            return Task.CompletedTask;
        }

        var motor = StatusPorMotor.FirstOrDefault(e => e.Componente == notification.IdentidadeComponente);
        // Status from motors outside the test, or from motors already finished, is dropped, so a
        // finished motor's count stays at its target.
        if (motor == null || motor.Finalizado)
        {
            return Task.CompletedTask;
        }

        var status = notification.StatusControladorMotor;

        // The first status received becomes the baseline, even at zero, and turns are counted
        // from it.
        motor.GiroInicial ??= status.TotalDeVoltas;

        // Counts and displayed values change only inside the posted callback, on the
        // synchronization context, while the baseline is set beforehand on the calling thread.
        SynchronizationContext.Post(_ =>
        {
            motor.RpmReal = status.RotacoesPorMinuto;
            motor.VoltasAtual = status.TotalDeVoltas - motor.GiroInicial.Value;

            // The display follows the unfinished motor with the largest target; with targets 40
            // and 60, only the 60-turn motor drives RpmReal and VoltasAtualDoMotor until it
            // finishes, then the 40-turn motor takes over.
            var ultimaSecaoStatus = StatusPorMotor.Where(e => !e.Finalizado).MaxBy(e => e.VoltasParaPeso);
            if (ultimaSecaoStatus?.Componente == notification.IdentidadeComponente)
            {
                RpmReal = motor.RpmReal;
                VoltasAtualDoMotor = motor.VoltasAtual;
            }

            // The threshold sits two turns below the target, so a target of 50 finishes at 48
            // counted turns and is then set to 50. TesteInicializado is checked again because the
            // test may have stopped before the post ran.
            if (motor.VoltasAtual >= motor.VoltasParaPeso-2 && TesteInicializado)
            {
                motor.Finalizado = true;
                motor.VoltasAtual = (uint)motor.VoltasParaPeso;
            }

            // The test ends only when every motor is finished, so one motor that never reaches its
            // target keeps it running; a post queued after the finish does not end it again.
            if (TesteInicializado && StatusPorMotor.All(e => e.Finalizado))
                FinalizarTeste();
        }, null);

        return Task.CompletedTask;
    }
}
