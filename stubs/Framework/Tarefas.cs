// Substituto da biblioteca do fabricante (Solribex): extensoes de Task e o tipo Void.
using System.Runtime.CompilerServices;
namespace Solribex;

/// <summary> Extensoes de espera usadas por todo o modulo. </summary>
public static class ExtensoesTask
{
    /// <summary> Retoma no contexto capturado. </summary>
    public static ConfiguredTaskAwaitable WithSync(this Task task) => task.ConfigureAwait(true);

    public static ConfiguredTaskAwaitable<T> WithSync<T>(this Task<T> task) => task.ConfigureAwait(true);

    /// <summary> Retoma em qualquer thread. </summary>
    public static ConfiguredTaskAwaitable NoSync(this Task task) => task.ConfigureAwait(false);

    public static ConfiguredTaskAwaitable<T> NoSync<T>(this Task<T> task) => task.ConfigureAwait(false);

    /// <summary> Dispara sem esperar; uma falha fica registada no Trace. </summary>
    public static void Forget(this Task task) =>
        task.ContinueWith(t => System.Diagnostics.Trace.TraceError(t.Exception!.ToString()), TaskContinuationOptions.OnlyOnFaulted);
}

/// <summary> Resultado vazio de um modelo de apresentacao que nao devolve nada. </summary>
public readonly record struct Void;
