// Substituto da biblioteca do fabricante (Solribex.Presentation.View.UseCase): o apresentador que mostra um
// modelo de apresentacao, a fabrica de apresentadores que o anfitriao entrega e a abertura de um apresentador.
using Solribex.Presentation.View.UseCase;

namespace Solribex.Presentation.View.UseCase
{
    /// <summary> Mostra o seu modelo: abrir o apresentador abre o modelo com a entrada. </summary>
    public class PresenterBase<TModel, TIn, TOut>(TModel model) where TModel : PresentationModelBase<TIn, TOut>
    {
        public TModel Model { get; } = model;
    }

    /// <summary> Cria um T novo a cada pedido, com a funcao que o anfitriao (ou o seu contentor) da. </summary>
    public class Factory<T>(Func<T> criar)
    {
        public T Create() => criar();
    }
}

namespace Solribex.Presentation.View
{
    public partial class NavigationController
    {
        /// <summary> Abre o modelo do apresentador com a sua entrada. </summary>
        public Task PushAsync<TModel, TIn>(PresenterBase<TModel, TIn, Void> presenter, TIn input) where TModel : PresentationModelBase<TIn, Void> =>
            PushAsync<TIn, Void>(presenter.Model, input);
    }
}
