// Substituto da biblioteca do fabricante (Solribex.Presentation.View): o quadro dos modelos de apresentacao.
// As vistas sao do anfitriao: MessageDialog e abstrato e o anfitriao mostra-o.
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows.Input;
using CommunityToolkit.Mvvm.ComponentModel;
using Solribex.Framework.Aplicacao.Messaging;
using Solribex.Presentation.View.UseCase;

namespace Solribex.Presentation.View.UseCase
{
    /// <summary>
    /// Modelo de apresentacao: corre com uma entrada (OnRunStarting) e termina com o resultado que
    /// recebe no PopAsync do NavigationController (OnRunFinishing).
    /// </summary>
    public abstract class PresentationModelBase<TIn, TOut> : ObservableObject
    {
        private readonly TaskCompletionSource<TOut> conclusao = new(TaskCreationOptions.RunContinuationsAsynchronously);
        private int terminado;

        /// <summary> Termina com o resultado do PopAsync. </summary>
        public Task<TOut> Completion => conclusao.Task;

        public new virtual void OnPropertyChanged([CallerMemberName] string? propertyName = null) =>
            base.OnPropertyChanged(new PropertyChangedEventArgs(propertyName));

        protected virtual Task OnRunStarting(TIn input) => Task.CompletedTask;

        protected virtual Task OnRunFinishing() => Task.CompletedTask;

        internal Task Iniciar(TIn input) => OnRunStarting(input);

        internal async Task Terminar(TOut resultado)
        {
            if (Interlocked.Exchange(ref terminado, 1) == 1)
                return;
            try
            {
                await OnRunFinishing().ConfigureAwait(true);
            }
            finally
            {
                conclusao.TrySetResult(resultado);
            }
        }
    }
}

namespace Solribex.Presentation.View
{
    public enum EventLevel
    {
        Notification,
        LOW,
        Important,
        Warning,
        Alert,
        Error,
    }

    public enum MessageDialogResult
    {
        Ok,
        Affirmative,
        Negative,
    }

    public enum SynchronizationBehavior
    {
        /// <summary> Cada execucao corre logo, mesmo com outra a correr. </summary>
        Default,
        Concurrent,

        /// <summary> As execucoes correm uma de cada vez, pela ordem de chegada. </summary>
        Exclusive,
        Square,

        /// <summary> Uma execucao pedida enquanto outra corre e ignorada. </summary>
        Ignore,
        IgnoreWhileRunning,
        OnlyWhenNotRunning,
        InstanceCallAsync,
    }

    /// <summary> Caixa de mensagens mostrada pelo anfitriao. </summary>
    public abstract class MessageDialog
    {
        public abstract Task<MessageDialogResult> ShowAsync(string mensagem, string? titulo = null, EventLevel eventLevel = EventLevel.Notification, MessageDialogResult button = MessageDialogResult.Ok);

        public abstract Task<MessageDialogResult> ShowQuestionAsync(string mensagem, string? titulo = null, MessageDialogResult defaultButton = MessageDialogResult.Affirmative);
    }

    /// <summary> Abre (push) e fecha (pop) os modelos de apresentacao. </summary>
    public partial class NavigationController
    {
        /// <summary> Abre o modelo com a sua entrada; termina quando o modelo acabou de arrancar. </summary>
        public Task PushAsync<TIn, TOut>(PresentationModelBase<TIn, TOut> model, TIn input) => model.Iniciar(input);

        public Task PopAsync<TIn>(PresentationModelBase<TIn, Void> model) => model.Terminar(default);

        public Task PopAsync<TIn, TOut>(PresentationModelBase<TIn, TOut> model, TOut result) => model.Terminar(result);
    }

    /// <summary> Comando que respeita o seu SynchronizationBehavior. </summary>
    public class SynchronizedCommand : ICommand
    {
        private readonly Func<object?, Task> execucao;
        private readonly SynchronizationBehavior behavior;
        private readonly bool observesCanExecute;
        private readonly SemaphoreSlim fila = new(1, 1);
        private int emExecucao;

        public SynchronizedCommand(Func<object?, Task> execute, SynchronizationBehavior behavior = SynchronizationBehavior.Default, bool observesCanExecute = false)
        {
            execucao = execute;
            this.behavior = behavior;
            this.observesCanExecute = observesCanExecute;
        }

        public SynchronizedCommand(Func<Task> execute, SynchronizationBehavior behavior = SynchronizationBehavior.Default, bool observesCanExecute = false)
            : this(_ => execute(), behavior, observesCanExecute)
        {
        }

        public SynchronizedCommand(Action execute, SynchronizationBehavior behavior = SynchronizationBehavior.Default, bool observesCanExecute = false)
            : this(_ => { execute(); return Task.CompletedTask; }, behavior, observesCanExecute)
        {
        }

        public SynchronizedCommand(Action<object?> execute, SynchronizationBehavior behavior = SynchronizationBehavior.Default, bool observesCanExecute = false)
            : this(o => { execute(o); return Task.CompletedTask; }, behavior, observesCanExecute)
        {
        }

        public event EventHandler? CanExecuteChanged;

        public bool IsRunning => Volatile.Read(ref emExecucao) > 0;

        public bool CanExecute(object? parameter) => !(observesCanExecute && IsRunning && Ignora);

        public void Execute(object? parameter) => ExecuteAsync(parameter).Forget();

        /// <summary> Executa e termina quando a execucao termina (ou logo, se foi ignorada). </summary>
        public async Task ExecuteAsync(object? parameter = null)
        {
            if (Ignora && Interlocked.CompareExchange(ref emExecucao, 1, 0) != 0)
                return;
            if (!Ignora)
                Interlocked.Increment(ref emExecucao);
            bool emFila = behavior is SynchronizationBehavior.Exclusive or SynchronizationBehavior.Square;
            AvisarMudanca();
            try
            {
                if (emFila)
                    await fila.WaitAsync().ConfigureAwait(true);
                try
                {
                    await execucao(parameter).ConfigureAwait(true);
                }
                finally
                {
                    if (emFila)
                        fila.Release();
                }
            }
            finally
            {
                if (Ignora)
                    Volatile.Write(ref emExecucao, 0);
                else
                    Interlocked.Decrement(ref emExecucao);
                AvisarMudanca();
            }
        }

        private bool Ignora => behavior is SynchronizationBehavior.Ignore or SynchronizationBehavior.IgnoreWhileRunning
            or SynchronizationBehavior.OnlyWhenNotRunning or SynchronizationBehavior.InstanceCallAsync;

        private void AvisarMudanca()
        {
            if (observesCanExecute)
                CanExecuteChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    /// <summary> Modelo de apresentacao de um ecra sem resultado, com barramento, dialogo, contexto e navegacao. </summary>
    public abstract class ModeloApresentacaoBase<TIn> : PresentationModelBase<TIn, Void>, IDisposable
    {
        protected ModeloApresentacaoBase(Bus bus, MessageDialog messageDialog, SynchronizationContext synchronizationContext, NavigationController navigationController)
        {
            Bus = bus;
            MessageDialog = messageDialog;
            SynchronizationContext = synchronizationContext;
            NavigationController = navigationController;
            ComandoVoltar = new SynchronizedCommand(TaskComandoVoltar, SynchronizationBehavior.OnlyWhenNotRunning);
        }

        public ICommand ComandoVoltar { get; }

        protected Bus Bus { get; }

        protected MessageDialog MessageDialog { get; }

        protected SynchronizationContext SynchronizationContext { get; }

        protected NavigationController NavigationController { get; }

        protected virtual Task TaskComandoVoltar() => NavigationController.PopAsync(this);

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
        }
    }
}
