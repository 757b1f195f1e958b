// Plain stand-in: os motores posicionais da eletronica (ver Eletronica.cs). Um motor comandado roda a rotacao
// comandada (ate ao seu maximo e ao RpmSetPointMax > 0 da configuracao que lhe foi enviada), conta voltas com
// rpm x tempo e publica o seu estado: a rotacao lida, a filtrada (media das ultimas 4 leituras), o total de
// voltas e a potencia de saida (rpm / maximo, em %). Um comando com voltas para ao fim delas. Motor
// desconhecido ou desligado: aviso de falha.
using System.Collections.Concurrent;
using Solribex.Framework.Aplicacao.Messaging;
using Solribex.Maquina.Embarcado.Componentes.Mensagens.ModuloFrequencia.ControladoresMotorPosicional;
using Solribex.Maquina.Embarcado.Componentes.Mensagens.ModuloFrequencia.ControladoresMotorPosicional.Dados;
using Solribex.Maquina.Embarcado.Componentes.Mensagens.ModuloFrequencia.ControladoresMotorPosicional.Eventos;
using Solribex.Maquina.Mensagens.ModuloEmbarcado.Componentes.Dados;

namespace Solribex.StandIns;

public sealed partial class Eletronica
{
    private readonly ConcurrentDictionary<IdentidadeComponente, MotorPosicional> posicionais = new();

    private sealed class MotorPosicional(IdentidadeComponente identidade, float rpmMaximo)
    {
        public readonly ControladorMotorPosicional Dados = new(identidade);
        public readonly float RpmMaximo = rpmMaximo;
        public readonly float[] Leituras = new float[4];
        public int Leitura;
        public readonly Giro Giro = new();
        public readonly SemaphoreSlim Ordem = new(1, 1);
    }

    public void AdicionarMotorPosicional(IdentidadeComponente identidade, float rpmMaximo) => posicionais[identidade] = new(identidade, rpmMaximo);

    /// <summary> Estado atual do motor posicional. </summary>
    public StatusControladorMotorPosicional EstadoPosicional(IdentidadeComponente identidade) => posicionais[identidade].Dados.Status;

    private IEnumerable<IDisposable> TratadoresPosicionais() =>
    [
        bus.RegisterHandler<ObterControladorMotorPosicional, Result<ControladorMotorPosicional, AvisosControladorMotorPosicional>>((m, _) => Task.FromResult(
            PosicionalLigado(m.Componente) is { } motor ? Result<ControladorMotorPosicional, AvisosControladorMotorPosicional>.Ok(Copia(motor.Dados))
            : Result<ControladorMotorPosicional, AvisosControladorMotorPosicional>.Falha(AvisosControladorMotorPosicional.MotorPosicionalNaoConectado))),
        bus.RegisterHandler<ObterTodosControladoresMotorPosicional, Result<ControladorMotorPosicional[], AvisosControladorMotorPosicional>>((m, _) => Task.FromResult(
            m.Microcontrolador == microcontrolador
                ? Result<ControladorMotorPosicional[], AvisosControladorMotorPosicional>.Ok([.. posicionais.Values.Where(x => PosicionalLigado(x.Dados.Identidade) is not null).OrderBy(x => x.Dados.Identidade.Valor).Select(x => Copia(x.Dados))])
                : Result<ControladorMotorPosicional[], AvisosControladorMotorPosicional>.Falha(AvisosControladorMotorPosicional.Generico))),
        bus.RegisterHandler<ConfigurarControladorMotorPosicional, AvisosControladorMotorPosicional>(Configurar),
        bus.RegisterHandler<AlterarComandoControladorMotorPosicional, AvisosControladorMotorPosicional>(Comandar),
    ];

    private Task LigarPosicional(IdentidadeComponente identidade, bool ligado) =>
        ligado ? bus.Publish(new ControladorMotorPosicionalCadastrado(identidade)) : bus.Publish(new ControladorMotorPosicionalDescadastrado(identidade));

    private static ControladorMotorPosicional Copia(ControladorMotorPosicional motor) =>
        new(motor.Identidade) { Status = motor.Status, Comando = motor.Comando, Configuracao = motor.Configuracao?.Clone() };

    private MotorPosicional? PosicionalLigado(IdentidadeComponente? identidade) =>
        identidade is not null && !desligados.ContainsKey(identidade) && posicionais.TryGetValue(identidade, out var motor) ? motor : null;

    private async Task<AvisosControladorMotorPosicional> Configurar(ConfigurarControladorMotorPosicional m, CancellationToken ct)
    {
        if (PosicionalLigado(m.Componente) is not { } motor)
            return AvisosControladorMotorPosicional.MotorPosicionalNaoConectado;
        motor.Dados.Configuracao = m.Configuracao?.Clone();
        await bus.Publish(new ConfiguracaoControladorMotorPosicionalAlterado(m.Componente, m.Configuracao), ct).ConfigureAwait(false);
        return AvisosControladorMotorPosicional.Nenhum;
    }

    private async Task<AvisosControladorMotorPosicional> Comandar(AlterarComandoControladorMotorPosicional m, CancellationToken ct)
    {
        if (PosicionalLigado(m.Componente) is not { } motor)
            return AvisosControladorMotorPosicional.MotorPosicionalNaoConectado;
        await motor.Ordem.WaitAsync().ConfigureAwait(false);
        try
        {
            Avancar(motor);
            motor.Dados.Comando = m.Comando;
            motor.Giro.Comandar(m.Comando.Voltas);
            var status = Ler(motor, Math.Min(m.Comando.Rotacao, motor.Dados.Configuracao?.RpmSetPointMax is > 0 and var limite ? Math.Min(limite, motor.RpmMaximo) : motor.RpmMaximo));
            await bus.Publish(new ComandoControladorMotorPosicionalAlterado(m.Componente, m.Comando), ct).ConfigureAwait(false);
            await bus.Publish(new StatusControladorMotorPosicionalAlterado(m.Componente, status), ct).ConfigureAwait(false);
        }
        finally
        {
            motor.Ordem.Release();
        }
        return AvisosControladorMotorPosicional.Nenhum;
    }

    /// <summary> Soma as voltas desde o ultimo passo e faz uma leitura; chegado ao fim do comando, o motor para. </summary>
    private static void Avancar(MotorPosicional motor) => Ler(motor, motor.Giro.Avancar(motor.Dados.Status.RotacoesPorMinuto));

    private static StatusControladorMotorPosicional Ler(MotorPosicional motor, float rpm)
    {
        motor.Leituras[motor.Leitura++ % motor.Leituras.Length] = rpm;
        return motor.Dados.Status = new(rpm, motor.Leituras.Average(), (uint)motor.Giro.Voltas, rpm / motor.RpmMaximo * 100);
    }

    /// <summary> Passo do relogio: publica o estado dos motores a rodar (ate a rotacao filtrada chegar a zero). </summary>
    private void RodarPosicionais()
    {
        foreach (var motor in posicionais.Values.Where(m => m.Dados.Status.RotacoesPorMinutoFiltrado > 0 && !desligados.ContainsKey(m.Dados.Identidade)))
        {
            // Motor ocupado por um comando: o seu estado sai no proximo passo, depois do do comando.
            if (!motor.Ordem.Wait(0))
                continue;
            try
            {
                Avancar(motor);
                bus.Publish(new StatusControladorMotorPosicionalAlterado(motor.Dados.Identidade, motor.Dados.Status)).GetAwaiter().GetResult();
            }
            finally
            {
                motor.Ordem.Release();
            }
        }
    }
}
