// Plain stand-in: a eletronica da maquina (um dispositivo). O anfitriao diz que componentes tem; ela
// responde aos pedidos e comandos dos controladores de motor hidraulico e dos sensores de posicao (os
// motores posicionais e os componentes basicos estao em Eletronica.Posicional.cs e Eletronica.Basico.cs). Um motor
// comandado roda a rotacao comandada (ate ao seu maximo), conta voltas com rpm x tempo e publica o seu
// estado (sem filtro: a rotacao filtrada e a lida); um comando com voltas para ao fim delas. Componente
// desconhecido ou desligado: aviso de falha; ao desligar ou religar um componente publica o seu evento de
// descadastrado ou cadastrado.
using System.Collections.Concurrent;
using System.Diagnostics;
using Solribex.Framework.Aplicacao.Messaging;
using Solribex.Maquina.Embarcado.Componentes.Mensagens.ModuloBasico.SaidasTransistor.Dados;
using Solribex.Maquina.Embarcado.Componentes.Mensagens.ModuloBasico.SensoresPosicao;
using Solribex.Maquina.Embarcado.Componentes.Mensagens.ModuloBasico.SensoresPosicao.Dados;
using Solribex.Maquina.Embarcado.Componentes.Mensagens.ModuloBasico.SensoresPosicao.Eventos;
using Solribex.Maquina.Embarcado.Componentes.Mensagens.ModuloFrequencia.ControladoresMotor;
using Solribex.Maquina.Embarcado.Componentes.Mensagens.ModuloFrequencia.ControladoresMotor.Dados;
using Solribex.Maquina.Embarcado.Componentes.Mensagens.ModuloFrequencia.ControladoresMotor.Eventos;
using Solribex.Maquina.Mensagens.ModuloEmbarcado.Componentes.Dados;
using Solribex.Maquina.Mensagens.ModuloEmbarcado.Microcontroladores;
using Solribex.Maquina.Mensagens.ModuloEmbarcado.Microcontroladores.Dados;
using Solribex.Mathematics.Model.Geographic;
using Solribex.Mathematics.Model.TimeDate;

namespace Solribex.StandIns;

public sealed partial class Eletronica : IDisposable
{
    private readonly Bus bus;
    private readonly IdentidadeMicrocontrolador microcontrolador;
    private readonly ConcurrentDictionary<IdentidadeComponente, Motor> motores = new();
    private readonly ConcurrentDictionary<IdentidadeComponente, bool> sensores = new();
    private readonly ConcurrentDictionary<IdentidadeComponente, bool> desligados = new();
    private readonly Timer relogio;
    private readonly List<IDisposable> tratadores;

    private sealed class Motor(IdentidadeComponente identidade, float rpmMaximo)
    {
        public readonly ControladorMotor Dados = new(identidade);
        public readonly float RpmMaximo = rpmMaximo;
        public readonly Giro Giro = new();
        public readonly SemaphoreSlim Ordem = new(1, 1);
    }

    /// <summary> Voltas de um motor, somadas com rpm x tempo; um comando com voltas fixa o fim, onde o motor para. </summary>
    private sealed class Giro
    {
        private double fim = double.MaxValue;
        private long ultimo = Stopwatch.GetTimestamp();

        public double Voltas { get; private set; }

        /// <summary> Soma as voltas desde o ultimo passo a esta rotacao; devolve a rotacao lida (0 chegado ao fim). </summary>
        public float Avancar(float rpm)
        {
            long agora = Stopwatch.GetTimestamp();
            Voltas = Math.Min(fim, Voltas + (rpm / 60 * Stopwatch.GetElapsedTime(ultimo, agora).TotalSeconds));
            ultimo = agora;
            return Voltas >= fim ? 0 : rpm;
        }

        public void Comandar(uint voltas) => fim = voltas > 0 ? Voltas + voltas : double.MaxValue;
    }

    public Eletronica(Bus bus, IdentidadeMicrocontrolador microcontrolador)
    {
        (this.bus, this.microcontrolador) = (bus, microcontrolador);
        tratadores =
        [
            bus.RegisterHandler<ObterControladorMotor, Result<ControladorMotor, AvisosControladorMotor>>((m, _) => Task.FromResult(
                MotorLigado(m.Componente) is { } motor ? Result<ControladorMotor, AvisosControladorMotor>.Ok(Copia(motor.Dados))
                : Result<ControladorMotor, AvisosControladorMotor>.Falha(AvisosControladorMotor.MotorHidraulicoNaoConectado))),
            bus.RegisterHandler<ObterTodosControladoresMotor, Result<ControladorMotor[], AvisosControladorMotor>>((m, _) => Task.FromResult(
                m.Microcontrolador == microcontrolador ? Result<ControladorMotor[], AvisosControladorMotor>.Ok([.. motores.Values.Where(x => MotorLigado(x.Dados.Identidade) is not null).OrderBy(x => x.Dados.Identidade.Valor).Select(x => Copia(x.Dados))])
                : Result<ControladorMotor[], AvisosControladorMotor>.Falha(AvisosControladorMotor.Generico))),
            bus.RegisterHandler<ConfigurarControladorMotor, AvisosControladorMotor>(Configurar),
            bus.RegisterHandler<AlterarComandoControladorMotor, AvisosControladorMotor>(Comandar),
            bus.RegisterHandler<ObterSensorPosicao, Result<SensorPosicao, AvisosSensorPosicao>>((m, _) => Task.FromResult(Sensor(m.Componente, false))),
            bus.RegisterHandler<ObterTodosSensoresPosicao, Result<SensorPosicao[], AvisosSensorPosicao>>((m, _) => Task.FromResult(
                m.Microcontrolador == microcontrolador ? Result<SensorPosicao[], AvisosSensorPosicao>.Ok([.. sensores.Keys.Where(s => !sensores[s] && !desligados.ContainsKey(s)).Select(s => new SensorPosicao(s))])
                : Result<SensorPosicao[], AvisosSensorPosicao>.Falha(AvisosSensorPosicao.NaoEncontrado))),
            bus.RegisterHandler<ObterMicrocontrolador, Result<IdentidadeMicrocontrolador, AvisosSensorPosicao>>((_, _) =>
                Task.FromResult(Result<IdentidadeMicrocontrolador, AvisosSensorPosicao>.Ok(microcontrolador))),
            .. TratadoresPosicionais(),
            .. TratadoresBasicos(),
        ];
        relogio = new(_ => Rodar(), null, 50, 50);
    }

    public void AdicionarMotorHidraulico(IdentidadeComponente identidade, float rpmMaximo) => motores[identidade] = new(identidade, rpmMaximo);

    public void AdicionarSensorPosicao(IdentidadeComponente identidade, bool preciso = false) => sensores[identidade] = preciso;

    /// <summary> Liga ou desliga (sem comunicacao) um componente e publica o seu evento de cadastrado ou descadastrado. </summary>
    public Task Ligar(IdentidadeComponente identidade, bool ligado)
    {
        if (ligado) desligados.TryRemove(identidade, out _);
        else desligados[identidade] = true;
        if (motores.ContainsKey(identidade))
            return ligado ? bus.Publish(new ControladorMotorCadastrado(identidade)) : bus.Publish(new ControladorMotorDescadastrado(identidade));
        return posicionais.ContainsKey(identidade) ? LigarPosicional(identidade, ligado) : LigarBasico(identidade, ligado);
    }

    /// <summary> Estado atual do motor (rotacao e total de voltas). </summary>
    public StatusControladorMotor Estado(IdentidadeComponente identidade) => motores[identidade].Dados.Status;

    /// <summary> O sensor publica a posicao, a velocidade (km/h) e a hora GPS dadas. </summary>
    public Task Posicionar(IdentidadeComponente sensor, Position2D posicao, float velocidade, CoarseSolribexEpochDateTime dataHora) =>
        bus.Publish(new StatusSensorPosicaoAlterado(sensor, new(posicao, velocidade, dataHora)));

    public void Dispose()
    {
        relogio.Dispose();
        tratadores.ForEach(t => t.Dispose());
    }

    private static ControladorMotor Copia(ControladorMotor motor) => new(motor.Identidade) { Status = motor.Status, Comando = motor.Comando, Configuracao = motor.Configuracao.Clone() };

    private Motor? MotorLigado(IdentidadeComponente? identidade) =>
        identidade is not null && !desligados.ContainsKey(identidade) && motores.TryGetValue(identidade, out var motor) ? motor : null;

    private Result<SensorPosicao, AvisosSensorPosicao> Sensor(IdentidadeComponente? identidade, bool preciso) =>
        identidade is not null && !desligados.ContainsKey(identidade) && sensores.TryGetValue(identidade, out var p) && p == preciso
            ? Result<SensorPosicao, AvisosSensorPosicao>.Ok(new(identidade)) : Result<SensorPosicao, AvisosSensorPosicao>.Falha(AvisosSensorPosicao.NaoEncontrado);

    private async Task<AvisosControladorMotor> Configurar(ConfigurarControladorMotor m, CancellationToken ct)
    {
        if (MotorLigado(m.Componente) is not { } motor)
            return AvisosControladorMotor.MotorHidraulicoNaoConectado;
        motor.Dados.Configuracao = m.Configuracao.Clone();
        await bus.Publish(new ConfiguracaoControladorMotorAlterado(m.Componente, m.Configuracao), ct).ConfigureAwait(false);
        return AvisosControladorMotor.Nenhum;
    }

    private async Task<AvisosControladorMotor> Comandar(AlterarComandoControladorMotor m, CancellationToken ct)
    {
        if (MotorLigado(m.Componente) is not { } motor)
            return AvisosControladorMotor.MotorHidraulicoNaoConectado;
        // Ordem: um so comando ou passo do relogio de cada vez muda e publica o estado do motor.
        await motor.Ordem.WaitAsync().ConfigureAwait(false);
        try
        {
            Avancar(motor);
            motor.Dados.Comando = m.Comando;
            motor.Giro.Comandar(m.Comando.Voltas);
            float rpm = Math.Min(m.Comando.Rotacao, motor.RpmMaximo);
            var status = motor.Dados.Status = motor.Dados.Status with { RotacoesPorMinuto = rpm, RotacoesPorMinutoFiltrado = rpm };
            await bus.Publish(new ComandoControladorMotorAlterado(m.Componente, m.Comando), ct).ConfigureAwait(false);
            await bus.Publish(new StatusControladorMotorAlterado(m.Componente, status), ct).ConfigureAwait(false);
        }
        finally
        {
            motor.Ordem.Release();
        }
        return AvisosControladorMotor.Nenhum;
    }

    /// <summary> Soma as voltas desde o ultimo passo; chegado ao fim do comando, o motor para. </summary>
    private static void Avancar(Motor motor)
    {
        float lida = motor.Giro.Avancar(motor.Dados.Status.RotacoesPorMinuto);
        motor.Dados.Status = new(lida, (uint)motor.Giro.Voltas, new StatusSaidaTransistor()) { RotacoesPorMinutoFiltrado = lida };
    }

    private void Rodar()
    {
        if (!Monitor.TryEnter(motores))
            return;
        try
        {
            foreach (var motor in motores.Values.Where(m => m.Dados.Status.RotacoesPorMinuto > 0 && !desligados.ContainsKey(m.Dados.Identidade)))
            {
                // Motor ocupado por um comando: o seu estado sai no proximo passo, depois do do comando.
                if (!motor.Ordem.Wait(0))
                    continue;
                try
                {
                    Avancar(motor);
                    bus.Publish(new StatusControladorMotorAlterado(motor.Dados.Identidade, motor.Dados.Status)).GetAwaiter().GetResult();
                }
                finally
                {
                    motor.Ordem.Release();
                }
            }

            RodarPosicionais();
        }
        finally
        {
            Monitor.Exit(motores);
        }
    }
}
