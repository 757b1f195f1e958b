// Substituto da biblioteca do fabricante (Solribex.Framework.Aplicacao.Messaging):
// o barramento de mensagens, que entrega cada pedido ao seu tratador e cada evento aos seus assinantes.
using System.Collections.Concurrent;
using System.Diagnostics.CodeAnalysis;

namespace Solribex.Framework.Aplicacao.Messaging;

/// <summary> Pedido cuja resposta e do tipo TResposta. </summary>
public interface IMensagem<TResposta>;

/// <summary> Resultado de um pedido: o valor, ou o aviso que explica a falha. </summary>
public sealed class Result<T, TAviso>
{
    private Result(bool success, T value, TAviso aviso)
    {
        Success = success;
        Value = value;
        Aviso = aviso;
    }

    public bool Success { get; }

    public T Value { get; }

    public TAviso Aviso { get; }

    public static Result<T, TAviso> Ok(T value) => new(true, value, default!);

    public static Result<T, TAviso> Falha(TAviso aviso) => new(false, default!, aviso);

    public bool TryGetValue([MaybeNullWhen(false)] out T value, out TAviso aviso)
    {
        value = Value;
        aviso = Aviso;
        return Success;
    }
}

public static class ResultExtensions
{
    /// <summary> TryGetValue com o aviso lido como anulavel (aviso enum). </summary>
    public static bool TryGetValue<T, TAviso>(this Result<T, TAviso> resultado, [MaybeNullWhen(false)] out T value, out TAviso? aviso) where TAviso : struct
    {
        aviso = resultado.Aviso;
        return resultado.TryGetValue(out value, out _);
    }
}

/// <summary> Tratador de eventos que o assinante pode desligar a qualquer momento. </summary>
public sealed class TransientEventMessageHandler<TEvento>(Func<TEvento, CancellationToken, Task> tratador)
{
    public Task Handle(TEvento evento, CancellationToken cancellationToken) => tratador(evento, cancellationToken);
}

public class Bus
{
    private readonly ConcurrentDictionary<Type, Func<object, CancellationToken, Task<object?>>> tratadores = new();
    private readonly ConcurrentDictionary<Type, ListaAssinantes> assinantes = new();

    private sealed record ListaAssinantes(IReadOnlyList<Func<object, CancellationToken, Task>> Lista);

    /// <summary> Regista o tratador unico de um tipo de pedido. </summary>
    public IDisposable RegisterHandler<TMensagem, TResposta>(Func<TMensagem, CancellationToken, Task<TResposta>> tratador)
        where TMensagem : IMensagem<TResposta>
    {
        tratadores[typeof(TMensagem)] = async (m, ct) => await tratador((TMensagem)m, ct).ConfigureAwait(false);
        return new Acao(() => tratadores.TryRemove(typeof(TMensagem), out _));
    }

    /// <summary> Entrega o pedido ao tratador do seu tipo e devolve a resposta; sem tratador, falha. </summary>
    public async Task<TResposta> Send<TResposta>(IMensagem<TResposta> mensagem, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(mensagem);
        if (!tratadores.TryGetValue(mensagem.GetType(), out var tratador))
            throw new InvalidOperationException($"Nenhum tratador registado para {mensagem.GetType().Name}.");
        return (TResposta)(await tratador(mensagem, cancellationToken).ConfigureAwait(false))!;
    }

    public IDisposable RegisterEventHandler<TEvento>(Func<TEvento, CancellationToken, Task> tratador)
    {
        Func<object, CancellationToken, Task> item = (e, ct) => tratador((TEvento)e, ct);
        assinantes.AddOrUpdate(typeof(TEvento), _ => new([item]), (_, h) => new([.. h.Lista, item]));
        return new Acao(() => assinantes.AddOrUpdate(typeof(TEvento), _ => new([]), (_, h) => new(h.Lista.Where(x => x != item).ToList())));
    }

    public IDisposable RegisterEventHandler<TEvento>(TransientEventMessageHandler<TEvento> tratador) =>
        RegisterEventHandler<TEvento>(tratador.Handle);

    /// <summary> Corre, por ordem de registo, todos os assinantes do tipo do evento. </summary>
    public async Task Publish<TEvento>(TEvento evento, CancellationToken cancellationToken = default)
    {
        if (!assinantes.TryGetValue(typeof(TEvento), out var h))
            return;
        foreach (var item in h.Lista)
            await item(evento!, cancellationToken).ConfigureAwait(false);
    }

    private sealed class Acao(Action acao) : IDisposable
    {
        private int feito;

        public void Dispose()
        {
            if (Interlocked.Exchange(ref feito, 1) == 0)
                acao();
        }
    }
}
