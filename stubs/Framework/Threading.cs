// Substituto da biblioteca do fabricante (Solribex.Threading e Solribex): evento assincrono de reposicao
// automatica, troca de contexto e contentor de IDisposable.
using System.Collections;
using System.Runtime.CompilerServices;

namespace Solribex.Threading
{
    /// <summary> Sinal obtido de um AsyncAutoResetEvent; descarta-lo volta a sinalizar o evento. </summary>
    public sealed class AsyncAutoResetSignal(SemaphoreSlim semaforo) : IDisposable
    {
        private int feito;

        public void Dispose()
        {
            if (Interlocked.Exchange(ref feito, 1) == 0)
                semaforo.Release();
        }
    }

    public sealed class AsyncAutoResetEvent(bool initialState) : IDisposable
    {
        private readonly SemaphoreSlim semaforo = new(initialState ? 1 : 0, 1);

        public async Task<AsyncAutoResetSignal> GetSignalAsync(CancellationToken cancellationToken = default)
        {
            await semaforo.WaitAsync(cancellationToken).ConfigureAwait(false);
            return new(semaforo);
        }

        public void Dispose() => semaforo.Dispose();
    }

    public static class ContextSwitcher
    {
        /// <summary> Retoma no contexto dado (por Post); sem contexto, no pool de threads. </summary>
        public static ContextAwaitable SwitchTo(this SynchronizationContext? contexto) => new(contexto);
    }

    public readonly struct ContextAwaitable(SynchronizationContext? contexto) : INotifyCompletion
    {
        public ContextAwaitable GetAwaiter() => this;

        public bool IsCompleted => contexto is not null && SynchronizationContext.Current == contexto;

        public void OnCompleted(Action continuation)
        {
            if (contexto is null)
                ThreadPool.QueueUserWorkItem(_ => continuation());
            else
                contexto.Post(_ => continuation(), null);
        }

        public void GetResult()
        {
        }
    }
}

namespace Solribex
{
    /// <summary> Descarta, uma so vez, todos os itens juntados. </summary>
    public sealed class DisposableContainer : IDisposable, IEnumerable<IDisposable>
    {
        private readonly List<IDisposable> itens = [];

        public void Add(IDisposable item)
        {
            lock (itens)
                itens.Add(item);
        }

        public void AddRange(IEnumerable<IDisposable> novos)
        {
            lock (itens)
                itens.AddRange(novos);
        }

        public void Dispose()
        {
            IDisposable[] todos;
            lock (itens)
            {
                todos = [.. itens];
                itens.Clear();
            }

            foreach (var item in todos)
                item.Dispose();
        }

        public IEnumerator<IDisposable> GetEnumerator() => itens.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
