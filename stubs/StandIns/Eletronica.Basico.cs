// Plain stand-in: os componentes basicos da eletronica (ver Eletronica.cs): saidas transistor (guardam a
// configuracao recebida e publicam a mudanca), saidas ponte H, entradas digitais (botoes) e as consultas aos
// sensores de posicao precisos. Componente desconhecido ou desligado: aviso de falha.
using System.Collections.Concurrent;
using Solribex.Framework.Aplicacao.Messaging;
using Solribex.Maquina.Embarcado.Componentes.Mensagens.ModuloBasico.EntradasDigital;
using Solribex.Maquina.Embarcado.Componentes.Mensagens.ModuloBasico.EntradasDigital.Dados;
using Solribex.Maquina.Embarcado.Componentes.Mensagens.ModuloBasico.SaidasPonteH;
using Solribex.Maquina.Embarcado.Componentes.Mensagens.ModuloBasico.SaidasPonteH.Dados;
using Solribex.Maquina.Embarcado.Componentes.Mensagens.ModuloBasico.SaidasTransistor;
using Solribex.Maquina.Embarcado.Componentes.Mensagens.ModuloBasico.SaidasTransistor.Dados;
using Solribex.Maquina.Embarcado.Componentes.Mensagens.ModuloBasico.SaidasTransistor.Eventos;
using Solribex.Maquina.Embarcado.Componentes.Mensagens.ModuloBasico.SensoresPosicaoPreciso;
using Solribex.Maquina.Embarcado.Componentes.Mensagens.ModuloBasico.SensoresPosicaoPreciso.Dados;
using Solribex.Maquina.Mensagens.ModuloEmbarcado.Componentes.Dados;

namespace Solribex.StandIns;

public sealed partial class Eletronica
{
    private readonly ConcurrentDictionary<IdentidadeComponente, object> basicos = new();

    public void AdicionarSaidaTransistor(IdentidadeComponente identidade) => basicos[identidade] = new SaidaTransistor(identidade);

    public void AdicionarSaidaPonteH(IdentidadeComponente identidade) => basicos[identidade] = new SaidaPonteH(identidade);

    public void AdicionarEntradaDigital(IdentidadeComponente identidade) => basicos[identidade] = new EntradaDigital(identidade);

    private IEnumerable<IDisposable> TratadoresBasicos() =>
    [
        bus.RegisterHandler<ObterSaidaTransistor, Result<SaidaTransistor, AvisosSaidaTransistor>>((m, _) =>
            Responder(Basico<SaidaTransistor>(m.Componente) is { } s ? Copia(s) : null, AvisosSaidaTransistor.NaoEncontrada)),
        bus.RegisterHandler<ObterTodasSaidasTransistor, Result<SaidaTransistor[], AvisosSaidaTransistor>>((m, _) =>
            Responder(m.Microcontrolador == microcontrolador ? basicos.Keys.Select(Basico<SaidaTransistor>).OfType<SaidaTransistor>().OrderBy(x => x.Identidade.Valor).Select(Copia).ToArray() : null,
                AvisosSaidaTransistor.NaoEncontrada)),
        bus.RegisterHandler<ConfigurarSaidaTransistor, AvisosSaidaTransistor>(async (m, ct) =>
        {
            if (Basico<SaidaTransistor>(m.Componente) is not { } saida)
                return AvisosSaidaTransistor.NaoEncontrada;
            saida.Configuracao = m.Configuracao;
            await bus.Publish(new ConfiguracaoSaidaTransistorAlterada(m.Componente), ct).ConfigureAwait(false);
            return AvisosSaidaTransistor.Nenhum;
        }),
        bus.RegisterHandler<ObterSaidaPonteH, Result<SaidaPonteH, AvisosSaidaPonteH>>((m, _) => Responder(Basico<SaidaPonteH>(m.Componente), AvisosSaidaPonteH.NaoEncontrada)),
        bus.RegisterHandler<ObterEntradaDigital, Result<EntradaDigital, AvisosEntradaDigital>>((m, _) => Responder(Basico<EntradaDigital>(m.Componente), AvisosEntradaDigital.NaoEncontrada)),
        bus.RegisterHandler<ObterSensorPosicaoPreciso, Result<SensorPosicaoPreciso, AvisosSensorPosicaoPreciso>>((m, _) =>
            Responder(Sensor(m.Componente, true).Success ? new SensorPosicaoPreciso(m.Componente!) : null, AvisosSensorPosicaoPreciso.NaoEncontrado)),
        bus.RegisterHandler<ObterTodosSensoresPosicaoPreciso, Result<SensorPosicaoPreciso[], AvisosSensorPosicaoPreciso>>((m, _) =>
            Responder(m.Microcontrolador is null || m.Microcontrolador == microcontrolador
                ? sensores.Where(s => s.Value && !desligados.ContainsKey(s.Key)).Select(s => new SensorPosicaoPreciso(s.Key)).ToArray() : null,
                AvisosSensorPosicaoPreciso.NaoEncontrado)),
    ];

    private Task LigarBasico(IdentidadeComponente identidade, bool ligado) => !basicos.TryGetValue(identidade, out var b) || b is not SaidaTransistor ? Task.CompletedTask
        : ligado ? bus.Publish(new SaidaTransistorCadastrada(identidade)) : bus.Publish(new SaidaTransistorDescadastrada(identidade));

    private T? Basico<T>(IdentidadeComponente? identidade) where T : class =>
        identidade is not null && !desligados.ContainsKey(identidade) && basicos.TryGetValue(identidade, out var b) ? b as T : null;

    private static SaidaTransistor Copia(SaidaTransistor saida) => new(saida.Identidade) { Configuracao = saida.Configuracao };

    private static Task<Result<T, TAviso>> Responder<T, TAviso>(T? valor, TAviso falha) where T : class =>
        Task.FromResult(valor is null ? Result<T, TAviso>.Falha(falha) : Result<T, TAviso>.Ok(valor));
}
