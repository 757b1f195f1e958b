/*
 * Runs a volume test for positional fertilizer controllers on top of the shared volume-test base.
 * A non-positional controller type is rejected before the base start runs. The class subscribes to
 * positional status and removal events, and sends either the test RPM with the target turns or a
 * default command to stop. Each status event fixes a per-motor baseline and then posts the count,
 * display and finish logic to the synchronization context. A motor finishes two turns short of its
 * target or when it loses speed and power after having turned, and the test ends once every motor
 * has finished.
 */
using Solribex.Framework.Aplicacao.Messaging;
using Solribex.Maquina.Embarcado.Componentes.Mensagens.ModuloFrequencia.ControladoresMotorPosicional.Dados;
using Solribex.Maquina.Embarcado.Componentes.Mensagens.ModuloFrequencia.ControladoresMotorPosicional.Eventos;
using Solribex.Presentation.View;
using Solribex.Maquina.Embarcado.Componentes.Mensagens.ModuloFrequencia.ControladoresMotor.Eventos;
using Solribex.Maquina.Cadastro.ServicoAplicacao.DominioControlador.ModuloFertil.TiposControlador;
using Solribex.Maquina.Embarcado.Componentes.Mensagens.ModuloFrequencia.ControladoresMotor.Dados;
using Solribex.Maquina.Embarcado.Componentes.Mensagens.ModuloFrequencia.ControladoresMotor;
using Solribex.Maquina.Embarcado.Componentes.Mensagens.ModuloFrequencia.ControladoresMotorPosicional;

namespace Solribex.Maquina.Controladores.ControladorFertil.ModeloApresentacao;

public class ModeloApresentacaoTesteVolumePosicional(Bus bus, MessageDialog messageDialog, SynchronizationContext synchronizatonContext, NavigationController navigationController)
    : ModeloApresentacaoTesteVolumeBase(bus, messageDialog, synchronizatonContext, navigationController)
{
    /// <summary>
    /// Only the four positional types pass; any other type throws before the base start runs.
    /// </summary>
    protected override async Task OnRunStarting(IdentidadeTipoControladorFertil input)
    {
        if (input is not (IdentidadeTipoControladorFertil.Produto1PosicionalZalrevia
                          or IdentidadeTipoControladorFertil.Produto1Posicional
                          or IdentidadeTipoControladorFertil.Produto2Posicional
                          or IdentidadeTipoControladorFertil.Produto3Posicional))
        {
            throw new InvalidOperationException("Informe um tipo de controlador posicional válido.");
        }

        await base.OnRunStarting(input);
    }

    /// <summary>
    /// The subscriptions cover positional status changes and the removal of positional controllers,
    /// and are returned as disposables for later release.
    /// </summary>
    protected override IDisposable[] RegistrarEventoMotor() =>
    [
        Bus.RegisterEventHandler<StatusControladorMotorPosicionalAlterado>(EventoStatusControladorMotorPosicionalAlterado),
        Bus.RegisterEventHandler<ControladorMotorPosicionalDescadastrado>(FuncaoEventoMotorDesconectado)
    ];
    
    protected override async Task<bool> EnviarComandoControlador(StatusMotor statusMotor, bool parar = false)
    {
        var identidadeDispositivo = ModeloControlador.SessaoDoDispositivo.Identidade.IdentidadeDispositivo;
        // A stop sends a default-constructed command; otherwise the command carries the test RPM
        // and the target turns cast to uint.
        var comando = parar ? new ComandoControladorMotorPosicional() : new ComandoControladorMotorPosicional(RpmTest, (uint)statusMotor.VoltasParaPeso);
        var aviso = await Bus.Send(new AlterarComandoControladorMotorPosicional(identidadeDispositivo, statusMotor.Componente, comando));
        // Success means the reply carries no warning.
        return aviso == AvisosControladorMotorPosicional.Nenhum;
    }
    
    protected Task FuncaoEventoMotorDesconectado(ControladorMotorPosicionalDescadastrado notification, CancellationToken cancellationToken)
    {
        // A removal outside a running test, or before a section and a product are chosen, is
        // ignored.
        if (!TesteInicializado || SecaoSelecionada is null || ProdutoSelecionado is null)
        {
            return Task.CompletedTask;
        }

        var motor = StatusPorMotor.FirstOrDefault(s => s.Componente == notification.IdentidadeComponente);

        // With all sections selected, any removal stops the test; otherwise only the removal of a
        // tested motor does. When communication is already flagged as lost, no stop is issued.
        if (TodasSecoesSelecionadas || motor != null)
        {
            if (!SemComunicacao)
            {
                ComandoPararTesteVolume.Execute(null!);
            }
        }
        return Task.CompletedTask;
    }
    
    private Task EventoStatusControladorMotorPosicionalAlterado(StatusControladorMotorPosicionalAlterado notification, CancellationToken cancellationToken)
    {
        if (!TesteInicializado)
            return Task.CompletedTask;

        var motor = StatusPorMotor.FirstOrDefault(e => e.Componente == notification.IdentidadeComponente);
        // Finished motors are not filtered out here, so later status still rewrites their RPM and
        // turn count inside the post.
        if (motor == null)
            return Task.CompletedTask;

        var status = notification.StatusControladorMotorPosicional;

        // The first status received becomes the baseline, even at zero, and turns are counted
        // from it.
        motor.GiroInicial ??= status.TotalDeVoltas;

        SynchronizationContext.Post(_ =>
        {
            // The display uses the filtered RPM reading.
            motor.RpmReal = status.RotacoesPorMinutoFiltrado;
            motor.VoltasAtual = status.TotalDeVoltas - motor.GiroInicial.Value;

            // The display follows the unfinished motor with the largest target; other motors
            // update only their own entries.
            var ultimaSecaoStatus = StatusPorMotor.Where(e => !e.Finalizado).MaxBy(e => e.VoltasParaPeso);
            if (ultimaSecaoStatus?.Componente == notification.IdentidadeComponente)
            {
                RpmReal = motor.RpmReal;
                VoltasAtualDoMotor = motor.VoltasAtual;
            }

            // A low-power stop needs filtered RPM at or below 10 and output power below 1. It also
            // needs a nonzero count, so a motor still at zero turns at the start is not finished.
            // For example, with a target of 50, a motor at 30 turns reading 5 RPM and 0.5 power is
            // finished and its count is set to 50.
            var baixaRotacao = status.RotacoesPorMinutoFiltrado <= 10;
            var baixaPotencia = status.OutputPower < 1;
            var baixaPotenciaValida = baixaRotacao && baixaPotencia && motor.VoltasAtual != 0; 
            // The threshold sits two turns below the target, so a target of 50 finishes at 48
            // turns.
            var motorParou = motor.VoltasAtual >= motor.VoltasParaPeso-2;

            // TesteInicializado is checked again because the test may have stopped between the
            // post being queued and it running.
            if ((motorParou || baixaPotenciaValida) && TesteInicializado)
            {
                motor.Finalizado = true;
                motor.VoltasAtual = (uint)motor.VoltasParaPeso; // Se parou antes para baixa potência, considera que completou o volume.
            }

            // The test ends only when every motor is finished, whether by reaching its target or
            // by losing power; a post queued after the finish does not end it again.
            if (TesteInicializado && StatusPorMotor.All(e => e.Finalizado))
            {
                FinalizarTeste();
            }
        }, null);

        return Task.CompletedTask;
    }
}
