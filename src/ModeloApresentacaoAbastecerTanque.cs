/*
 * Drives a tank-refill screen for up to three products and hands the resulting levels back to the
 * caller. OnRunStarting stores the input, copies its levels into saida and builds one
 * ProdutosTanque row per product, with the first row selected. The refill command validates the
 * rows, writes each selected row's amount into its level and into the matching saida slot, and
 * then runs the popup command. The back command pops navigation with saida, so OnRunStarting must
 * run before either command.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using Solribex.Maquina.Controladores.ControladorFertil.ModeloApresentacao.Base;
using Solribex.Presentation.View;
using Solribex.Presentation.View.UseCase;
using Solribex.Validation;

namespace Solribex.Maquina.Controladores.ControladorFertil.ModeloApresentacao;

public class ModeloApresentacaoAbastecerTanque : PresentationModelBase<EntradaAbastecerTanque, SaidaAbastecerTanque>
{
    private readonly MessageDialog messageDialog;
    private readonly NavigationController navigationController;
    private EntradaAbastecerTanque entrada = new();
    /// <summary>
    /// Returned on back navigation; its levels are seeded from the input so tanks that are never
    /// refilled come back unchanged.
    /// </summary>
    private SaidaAbastecerTanque saida = new();
    private ICommand? comandoAbastecer;
    private ICommand? showPopupAbastecer;
    private bool habilitarAbastecer = true;
    private ICommand? comandoVoltar;

    public ObservableCollection<DadosTanqueProdutos> ProdutosTanque { get; } = [];

    public ModeloApresentacaoAbastecerTanque(MessageDialog messageDialog, NavigationController navigationController)
    {
        this.messageDialog = messageDialog;
        this.navigationController = navigationController;
        ComandoAbastecer = new SynchronizedCommand(FuncaoAbastecerTanque);
        // Starts as a no-op, so FuncaoAbastecerTanque shows nothing until another command is
        // assigned through the setter.
        ShowPopupAbastecer = new SynchronizedCommand(() => { });
        ComandoVoltar = new SynchronizedCommand(FuncaoVoltar);
    }

    public ICommand? ComandoAbastecer
    {
        get => comandoAbastecer;
        set
        {
            if (Equals(comandoAbastecer, value))
            {
                return;
            }

            comandoAbastecer = value;
            OnPropertyChanged();
        }
    }

    public ICommand? ShowPopupAbastecer
    {
        get => showPopupAbastecer;
        set
        {
            if (Equals(showPopupAbastecer, value))
            {
                return;
            }

            showPopupAbastecer = value;
            OnPropertyChanged();
        }
    }

    public ICommand? ComandoVoltar
    {
        get => comandoVoltar;
        set
        {
            if (Equals(comandoVoltar, value))
            {
                return;
            }

            comandoVoltar = value;
            OnPropertyChanged();
        }
    }

    public bool HabilitarAbastecer
    {
        get => habilitarAbastecer;
        set
        {
            if (habilitarAbastecer == value)
            {
                return;
            }

            habilitarAbastecer = value;
            OnPropertyChanged();
        }
    }

    protected override async Task OnRunStarting(EntradaAbastecerTanque input)
    {
        Requires.NotNull(input);
        entrada = input;

        saida.NivelTanqueP1 = input.NivelTanqueP1;
        saida.NivelTanqueP2 = input.NivelTanqueP2;
        saida.NivelTanqueP3 = input.NivelTanqueP3;
        // QuantidadeProduto decides the row count, for example 2 gives P1 and P2 rows. Any value
        // other than 1, 2 or 3 throws, so the list is never empty when the first row is selected
        // below.
        DadosTanqueProdutos[]? tanques = entrada.QuantidadeProduto switch
        {
            1 => [CriarDadosTanqueP1()],
            2 =>
            [
                CriarDadosTanqueP1(),
                CriarDadosTanqueP2(),
            ],
            3 =>
            [
                CriarDadosTanqueP1(),
                CriarDadosTanqueP2(),
                CriarDadosTanqueP3(),
            ],
            _ => throw new ArgumentOutOfRangeException(nameof(input)),
        };

        ProdutosTanque.AddRange(tanques);

        // Selecting the first row by default lets a single-product screen refill without the user
        // choosing a tank.
        ProdutosTanque[0].Selecionado = true;
    }

    private DadosTanqueProdutos CriarDadosTanqueP1() => new()
    {
        Nome = entrada.NomeProdutoP1,
        Capacidade = entrada.TanqueP1,
        PorcentagemNivelDoAlarme = entrada.PorcentagemNivelTanqueP1,
        TanqueAtualEmKg = entrada.NivelTanqueP1,
    };

    private DadosTanqueProdutos CriarDadosTanqueP2() => new()
    {
        Nome = entrada.NomeProdutoP2,
        Capacidade = entrada.TanqueP2,
        PorcentagemNivelDoAlarme = entrada.PorcentagemNivelTanqueP2,
        TanqueAtualEmKg = entrada.NivelTanqueP2,
    };

    private DadosTanqueProdutos CriarDadosTanqueP3() => new()
    {
        Nome = entrada.NomeProdutoP3 ?? StringsFertil.ApresentacaoVelocidadeSimuladaProduto3,
        Capacidade = entrada.TanqueP3,
        PorcentagemNivelDoAlarme = entrada.PorcentagemNivelTanqueP3,
        TanqueAtualEmKg = entrada.NivelTanqueP3,
    };

    private async Task FuncaoAbastecerTanque()
    {
        if (!await ValidaAbastecimento().WithSync())
        {
            return;
        }

        bool temTanque = false;
        for (var i = 0; i < ProdutosTanque.Count; i++)
        {
            if (ProdutosTanque[i].Selecionado)
            {
                // An empty amount means fill to capacity. For a capacity of 500 with Abastecer
                // null, the level becomes 500.
                ProdutosTanque[i].Abastecer ??= ProdutosTanque[i].Capacidade;
                ProdutosTanque[i].TanqueAtualEmKg = ProdutosTanque[i].Abastecer!.Value;

                // The row index maps to a saida slot (0 to P1, 1 to P2, 2 to P3). This holds
                // because OnRunStarting creates the rows in that order.
                AbastecerIndicador(i, ProdutosTanque[i].TanqueAtualEmKg);

                temTanque = true;
                // With several rows, each refilled row is deselected and refilling is then
                // disabled. A single row stays selected, so it can be refilled again.
                if (ProdutosTanque.Count > 1)
                    ProdutosTanque[i].Selecionado = false;
                ProdutosTanque[i].Abastecer = null;
            }
        }

        if (temTanque)
        {
            ShowPopupAbastecer?.Execute(null);
        }

        if (ProdutosTanque.Count > 1)
            HabilitarAbastecer = false;
    }

    private async Task<bool> ValidaAbastecimento()
    {
        // A selected row asking for more than its capacity, such as 600 against 500, aborts with a
        // warning that names the product. A null Abastecer compares false, so it never triggers
        // this.
        var produtoExcedido = ProdutosTanque.FirstOrDefault(p => p.Selecionado && p.Abastecer > p.Capacidade);
        if (produtoExcedido is not null)
        {
            await messageDialog.ShowAsync(string.Format(CultureInfo.CurrentCulture, StringsFertil.AbastecerMaiorQueCapacidade, produtoExcedido.Nome), StringsFertil.Atencao, EventLevel.Warning).WithSync();
            return false;
        }

        // If any row has a positive amount, at least one such row must either be selected with a
        // positive LimiteAbastecimento or be below capacity. Otherwise the tank-full warning is
        // shown. With no amounts entered, this check passes.
        if (ProdutosTanque.Any(p => p.Abastecer > 0) &&
            !ProdutosTanque.Any(p => p.Abastecer > 0 && ((p.Selecionado && p.LimiteAbastecimento > 0) || p.Abastecer < p.Capacidade)))
        {
            await messageDialog.ShowAsync(StringsFertil.TanqueCheio, StringsFertil.Atencao, EventLevel.Warning).WithSync();
            return false;
        }

        return true;
    }

    private void AbastecerIndicador(int i, float tanqueAtualEmKg)
    {
        // Indices other than 0 to 2 leave saida untouched.
        switch (i)
        {
            case 0:
                saida.NivelTanqueP1 = tanqueAtualEmKg;
                saida.AbasteceuP1 = true;
                break;
            case 1:
                saida.NivelTanqueP2 = tanqueAtualEmKg;
                saida.AbasteceuP2 = true;
                break;
            case 2:
                saida.NivelTanqueP3 = tanqueAtualEmKg;
                saida.AbasteceuP3 = true;
                break;
        }
    }

    private async Task FuncaoVoltar()
    {
        // Popping with saida hands the refilled levels and flags to the screen that opened this
        // one.
        await navigationController.PopAsync(this, saida).WithSync();
    }
}
