/*
 * Holds the presentation state of a simulation screen for a ModeloControladorFertil. When a run
 * starts, ModeloApresentacaoSimulacao reads the controller type to decide which of three product
 * panels are shown and what they are called. It then builds one inactive status entry per section
 * of the controlled device. Each settable property raises a change notification only when the new
 * value differs from the stored one, so bound views refresh only on real changes.
 * DadosSimularTrabalho carries per-product dose, calibration weight and rpm figures with value
 * equality, and SecoesSimulacao groups component identities under a numbered section with an
 * on/off status.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.CompilerServices;
using System.Runtime.Versioning;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Input;
using Solribex.Framework.Aplicacao.Messaging;
using Solribex.Maquina.Cadastro.ModeloAplicacao;
using Solribex.Maquina.Cadastro.ModeloAplicacao.DominioControlador.Controladores;
using Solribex.Maquina.Cadastro.ServicoAplicacao.DominioControlador.ModuloFertil.TiposControlador;
using Solribex.Maquina.Controladores.ControladorFertil.ModeloApresentacao.Base;
using Solribex.Maquina.Controladores.ControladorFertil.ModeloApresentacao.Cadastro;
using Solribex.Maquina.Mensagens.ModuloEmbarcado.Componentes.Dados;
using Solribex.Presentation.View;
using Solribex.Presentation.View.UseCase;
using Solribex.Validation;

namespace Solribex.Maquina.Controladores.ControladorFertil.ModeloApresentacao
{
/// <summary>
/// Screen model whose product panels and section list stay at their defaults until OnRunStarting
/// receives the controller model. It is also disposable through its base Dispose.
/// </summary>
public class ModeloApresentacaoSimulacao : ModeloApresentacaoBase<ModeloControladorFertil>, IDisposable
{
    public ModeloApresentacaoSimulacao(Bus bus, MessageDialog messageDialog, SynchronizationContext synchronizatonContext,
                                       NavigationController navigationController,
                                       Factory<PresenterBase<ModeloApresentacaoTabelaCalibracao, EntradaTabelaCalibracao, Void>>
                                           fabricaTabela) :
        base(bus, messageDialog, synchronizatonContext, navigationController)
    {
        // The command is created once and exposed through a get-only property, so every binding
        // sees the same instance for the model's lifetime.
        ComandoTabelaCalibracao = new SynchronizedCommand(FuncaoComandoTabelaCalibracao, SynchronizationBehavior.Ignore, true);
        this.fabricaTabela = fabricaTabela;
    }

    /// <summary>
    /// Only OnRunStarting replaces this list. Collections do not override Equals, so the guard
    /// below skips only the very same instance, and each new wrapper notifies.
    /// </summary>
    public ReadOnlyObservableCollection<StatusSecaoControlador>? ListaSessoes { get; 
        private set {
            if (Equals(this.ListaSessoes, value))
                return;
            field = value;
            OnPropertyChanged(nameof(ListaSessoes));
        }
    }
    public bool Status
    {
        get;
        set
        {
            if (this.Status == value)
                return;
            field = value;
            OnPropertyChanged(nameof(Status));
        }
    }

    public ICommand? ComandoMudarStatus { get; }

    /// <summary>
    /// The backing field is allowed to be null although the property type is not. Before anything
    /// assigns this command, the getter can return null.
    /// </summary>
    [field: MaybeNull]
    [field: AllowNull]
    public ICommand ComandoVelocidadeSimulada
    {
        get;
        set
        {
            if (Equals(this.ComandoVelocidadeSimulada, value))
                return;
            field = value;
            OnPropertyChanged(nameof(ComandoVelocidadeSimulada));
        }
    }

    public ICommand ComandoTabelaCalibracao { get; }

    [field: MaybeNull]
    [field: AllowNull]
    public ICommand ComandoAlterarStatusSecao
    {
        get;
        set
        {
            if (Equals(this.ComandoAlterarStatusSecao, value))
                return;
            field = value;
            OnPropertyChanged(nameof(ComandoAlterarStatusSecao));
        }
    }

    [field: MaybeNull]
    [field: AllowNull]
    public ICommand ComandoDose
    {
        get;
        set
        {
            if (Equals(this.ComandoDose, value))
                return;
            field = value;
            OnPropertyChanged(nameof(ComandoDose));
        }
    }

    /// <summary>
    /// The three product entries are get-only, so views keep the same instances. OnRunStarting only
    /// renames them, replacing these default resource names.
    /// </summary>
    public DadosSimularTrabalho Produto1 { get; } = new(StringsFertil.ApresentacaoVelocidadeSimuladaProduto1);
    public DadosSimularTrabalho Produto2 { get; } = new(StringsFertil.ApresentacaoVelocidadeSimuladaProduto2);
    public DadosSimularTrabalho Produto3 { get; } = new(StringsFertil.ApresentacaoVelocidadeSimuladaProduto3);
    public double Largura
    {
        get;
        set
        {
            if (this.Largura == value)
                return;
            field = value;
            OnPropertyChanged(nameof(Largura));
        }
    }
    /// <summary>
    /// The comparison is exact float equality, so any change at all, even 10f to 10.0001f, raises a
    /// notification. The default is 10.
    /// </summary>
    public float VelocidadeSimulada
    {
        get;
        set
        {
            if (this.VelocidadeSimulada == value)
                return;
            field = value;
            
            OnPropertyChanged(nameof(VelocidadeSimulada));
        }
    } = 10f;

    /// <summary>
    /// Before a run starts, only the first product panel is visible. The second and third start
    /// hidden because they default to false.
    /// </summary>
    public bool Produto1Visivel
    {
        get;
        set
        {
            if (this.Produto1Visivel == value)
                return;
            field = value;
            OnPropertyChanged(nameof(Produto1Visivel));
        }
    } = true;

    public bool Produto2Visivel
    {
        get;
        set
        {
            if (this.Produto2Visivel == value)
                return;
            field = value;
            OnPropertyChanged(nameof(Produto2Visivel));
        }
    }

    public bool Produto3Visivel
    {
        get;
        set
        {
            if (this.Produto3Visivel == value)
                return;
            field = value;
            OnPropertyChanged(nameof(Produto3Visivel));
        }
    }

    public bool IsDefinirEnabled
    {
        get;
        set
        {
            if (this.IsDefinirEnabled == value)
                return;
            field = value;
            OnPropertyChanged(nameof(IsDefinirEnabled));
        }
    }

    public bool IsChangingVelocidadeEnabled
    {
        get;
        set
        {
            if (this.IsChangingVelocidadeEnabled == value)
                return;
            field = value;
            OnPropertyChanged(nameof(IsChangingVelocidadeEnabled));
        }
    } = true;

    public ModeloControladorFertil? ModeloControlador
    {
        get;
        private set
        {
            if (Equals(this.ModeloControlador, value))
                return;
            field = value;
            OnPropertyChanged(nameof(ModeloControlador));
        }
    }

    /// <summary>
    /// Stores the input, shows one, two or three product panels according to the controller
    /// identity, and resets the section list. A null input fails at Requires before any state
    /// changes.
    /// </summary>
    protected override async Task OnRunStarting(ModeloControladorFertil input)
    {
        Requires.NotNull(input, nameof(input));
        ModeloControlador = input;
        // Valor is unboxed straight into the enum. A null Valor throws at this cast, and the
        // result is kept in identidadeTipoControladorFertil.
        identidadeTipoControladorFertil = (IdentidadeTipoControladorFertil)ModeloControlador.IdentidadeTipoControlador.Valor!;
        // An identity that matches no case leaves visibility and names as they already were. On a
        // fresh model that means only product 1, under its default name.
        switch (identidadeTipoControladorFertil)
        {
            case IdentidadeTipoControladorFertil.Produto1Hidraulico:
            case IdentidadeTipoControladorFertil.Produto1HidraulicoZalrevia:
            case IdentidadeTipoControladorFertil.Produto1Posicional:
            case IdentidadeTipoControladorFertil.Produto1PosicionalZalrevia:
                Produto1Visivel = true;
                // The resource string is used only when the stored product name is null. An empty
                // name is kept and shown as empty.
                Produto1.Name = ModeloControlador.Parametros.NomeProdutoP1 ?? StringsFertil.ApresentacaoVelocidadeSimuladaProduto1;
                Produto2Visivel = false;
                Produto3Visivel = false;
                break;

            // Two-product types show panels 1 and 2 and keep panel 3 hidden, even if an earlier
            // run had shown it.
            case IdentidadeTipoControladorFertil.Produto2Hidraulico:
            case IdentidadeTipoControladorFertil.Produto2Posicional:
                Produto1Visivel = true;
                Produto1.Name = ModeloControlador.Parametros.NomeProdutoP1 ?? StringsFertil.ApresentacaoVelocidadeSimuladaProduto1;
                Produto2Visivel = true;
                Produto2.Name = ModeloControlador.Parametros.NomeProdutoP2 ?? StringsFertil.ApresentacaoVelocidadeSimuladaProduto2;
                Produto3Visivel = false;
                break;

            // Three-product types show all panels, each named from its own parameter or its
            // default string.
            case IdentidadeTipoControladorFertil.Produto3Hidraulico:
            case IdentidadeTipoControladorFertil.Produto3Posicional:
                Produto1Visivel = true;
                Produto1.Name = ModeloControlador.Parametros.NomeProdutoP1 ?? StringsFertil.ApresentacaoVelocidadeSimuladaProduto1;
                Produto2Visivel = true;
                Produto2.Name = ModeloControlador.Parametros.NomeProdutoP2 ?? StringsFertil.ApresentacaoVelocidadeSimuladaProduto2;
                Produto3Visivel = true;
                Produto3.Name = ModeloControlador.Parametros.NomeProdutoP3 ?? StringsFertil.ApresentacaoVelocidadeSimuladaProduto3;
                break;
        }
        // Every run builds a new list rather than editing the old one. A device with 4 sections
        // yields entries 0, 1, 2 and 3, all with status false.
        var list = new ObservableCollection<StatusSecaoControlador>();
        // The section index is a byte, starting at 0 and counting up to one less than the section
        // count.
        for (var secao = (byte)0; secao < ModeloControlador.DispositivoControlando.Secoes.Count; secao++)
            list.Add(new StatusSecaoControlador(secao, false));
        // The read-only wrapper lets views observe the list without adding or removing sections.
        ListaSessoes = new ReadOnlyObservableCollection<StatusSecaoControlador>(list);
    }

    private async Task FuncaoComandoTabelaCalibracao()
    {
        
    }

    private readonly Factory<PresenterBase<ModeloApresentacaoTabelaCalibracao, EntradaTabelaCalibracao, Void>> fabricaTabela;
    private IdentidadeTipoControladorFertil identidadeTipoControladorFertil;
    /// <summary>
    /// The explicit interface member forwards to the parameterless Dispose available to this class,
    /// so disposing through IDisposable runs the same cleanup.
    /// </summary>
    void IDisposable.Dispose() => Dispose();
}
}

namespace Solribex.Maquina.Controladores.ControladorFertil.ModeloApresentacao.Base
{
    /// <summary>
    /// Per-product simulation figures that notify on every real change and compare by value over
    /// all six properties.
    /// </summary>
    public class DadosSimularTrabalho : IEquatable<DadosSimularTrabalho>, INotifyPropertyChanged
    {
        /// <summary>
        /// This constructor leaves Name at its initializer, string.Empty.
        /// </summary>
        public DadosSimularTrabalho(float erroDose, float doseReal, float doseTeorica, float pesoCalibracao, float rpmAtual)
        {
            this.ErroDaDose = erroDose;
            this.DoseReal = doseReal;
            this.DoseTeorica = doseTeorica;
            this.PesoCalibracao = pesoCalibracao;
            this.RpmAtual = rpmAtual;
        }

        /// <summary>
        /// This constructor leaves every numeric figure at 0.
        /// </summary>
        public DadosSimularTrabalho(string name)
        {
            Name = name;
        }

        /// <summary>
        /// Only the name "Produto" makes a difference here. The zero assignments match the
        /// defaults, so those setters return early and raise nothing.
        /// </summary>
        public DadosSimularTrabalho()
        {
            Name = "Produto";
            ErroDaDose = 0;
            DoseReal = 0;
            DoseTeorica = 0;
            PesoCalibracao = 0;
            RpmAtual = 0;
        }

        public float ErroDaDose
        {
            get;
            set
            {
                // Because NaN == NaN is false, assigning NaN raises a notification every time,
                // even when the value is already NaN. The same holds for the other float setters.
                if (this.ErroDaDose == value)
                    return;
                field = value;
                this.OnPropertyChanged(nameof(ErroDaDose));
            }
        }

        public float DoseReal
        {
            get;
            set
            {
                if (this.DoseReal == value)
                    return;
                field = value;
                this.OnPropertyChanged(nameof(DoseReal));
            }
        }

        public float DoseTeorica
        {
            get;
            set
            {
                if (this.DoseTeorica == value)
                    return;
                field = value;
                this.OnPropertyChanged(nameof(DoseTeorica));
            }
        }

        public float PesoCalibracao
        {
            get;
            set
            {
                if (this.PesoCalibracao == value)
                    return;
                field = value;
                this.OnPropertyChanged(nameof(PesoCalibracao));
            }
        }

        public float RpmAtual
        {
            get;
            set
            {
                if (this.RpmAtual == value)
                    return;
                field = value;
                this.OnPropertyChanged(nameof(RpmAtual));
            }
        }

        public string Name
        {
            get;
            set
            {
                // The comparison is ordinal, so "produto" and "Produto" count as different and a
                // change of case notifies.
                if (string.Equals(this.Name, value, StringComparison.Ordinal))
                    return;
                field = value;
                this.OnPropertyChanged(nameof(Name));
            }
        } = string.Empty;

        /// <summary>
        /// Null is never equal, and the same reference is equal at once. Otherwise all five floats
        /// and the name must match.
        /// </summary>
        public bool Equals(DadosSimularTrabalho? other)
        {
            if (other is null)
            {
                return false;
            }
            if (ReferenceEquals(this, other))
            {
                return true;
            }
            // float.Equals, unlike ==, treats NaN as equal to NaN, so two instances that both hold
            // NaN in a field can still be equal.
            return ErroDaDose.Equals(other.ErroDaDose) &&
                   DoseReal.Equals(other.DoseReal) &&
                   DoseTeorica.Equals(other.DoseTeorica) &&
                   PesoCalibracao.Equals(other.PesoCalibracao) &&
                   RpmAtual.Equals(other.RpmAtual) &&
                   Name == other.Name;
        }

        /// <summary>
        /// The hash covers the same six values as Equals, so equal instances hash alike. It follows
        /// current values and changes whenever a property is set.
        /// </summary>
        public override int GetHashCode()
        {
            return HashCode.Combine(ErroDaDose, DoseReal, DoseTeorica, PesoCalibracao, RpmAtual, Name);
        }

        /// <summary>
        /// Any object that is not a DadosSimularTrabalho becomes null through the as cast and is
        /// reported as not equal.
        /// </summary>
        public override bool Equals(object? obj)
        {
            return Equals(obj as DadosSimularTrabalho);
        }

        public event PropertyChangedEventHandler? PropertyChanged;

        protected void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}

namespace Solribex.Maquina.Controladores.ControladorFertil.ModeloApresentacao.Base
{
    /// <summary>
    /// A numbered section with the component identities that belong to it and an on/off status that
    /// notifies when it changes.
    /// </summary>
    public class SecoesSimulacao : INotifyPropertyChanged
    {
        public ObservableCollection<IdentidadeComponente> IdentidadesComponente { get; } = new();
        public SecoesSimulacao(IdentidadeComponente[] identidadesComponente, int numeroSecao)
        {
            // The collection is freshly initialized at this point, so the Clear has nothing to
            // remove. The array order is kept, and a null array throws in the foreach.
            IdentidadesComponente.Clear();
            foreach (var identidadeComponente in identidadesComponente)
            {
                IdentidadesComponente.Add(identidadeComponente);
            }
            NumeroSecao = numeroSecao;
        }
        public int NumeroSecao { get; }

        public bool Status
        {
            get;
            set
            {
                if (this.Status == value)
                    return;
                field = value;
                this.OnPropertyChanged(nameof(Status));
            }
        }

        public event PropertyChangedEventHandler? PropertyChanged;

        protected void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
