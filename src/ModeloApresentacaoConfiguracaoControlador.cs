/*
 * Loads per-product calibration values (turns and RPM) and a simulated speed from the controller
 * model's stored parameters into an observable list when a run starts. It also shows the number of
 * sections and their summed width. Edits to the selected product or the speed switch the save flag
 * on or off. Saving checks every product, copies the rows by position into the editable P1–P3
 * parameters and delegates to the base save. Change handlers are attached while loading and
 * detached in OnRunFinishing. Going back with unsaved edits asks the operator first.
 */
using System.Collections.ObjectModel;
using System.Windows.Input;
using Solribex.Framework.Aplicacao.Messaging;
using Solribex.Maquina.Cadastro.ServicoAplicacao.DominioControlador.ModuloFertil.TiposControlador;
using Solribex.Maquina.Controladores.ControladorFertil.ModeloApresentacao.Base;
using Solribex.Maquina.Mensagens.ModuloControlador.DispositivosControlando.Dados;
using Solribex.Presentation.View;
using Solribex.Validation;

namespace Solribex.Maquina.Controladores.ControladorFertil.ModeloApresentacao;

public partial class ModeloApresentacaoConfiguracaoControlador
    : ModeloApresentacaoControladorFertilIdentidade
{
    /// <summary>
    /// Holds one to three rows in product order; a row's position decides whether it is saved to
    /// the P1, P2 or P3 parameters.
    /// </summary>
    public ObservableCollection<DadosParametrosControladorProduto> Produtos { get; } = [];

    public ModeloApresentacaoConfiguracaoControlador(
        Bus bus,
        MessageDialog messageDialog,
        SynchronizationContext synchronizationContext,
        NavigationController navigationController)
        : base(bus, messageDialog, synchronizationContext, navigationController)
    {
        // TaskComandoSalvar runs this command after a successful save; the action given here is
        // empty.
        ShowPopupSalvar = new SynchronizedCommand(
            () => { },
            behavior: SynchronizationBehavior.InstanceCallAsync,
            observesCanExecute: true);
    }

    [ObservableProperty]
    public partial ICommand ShowPopupSalvar { get; set; }

    [ObservableProperty]
    public partial int QuantidadeDeSessoes { get; set; }

    [ObservableProperty]
    public partial float VelocidadeSimulada { get; set; }

    /// <summary>
    /// Set only in OnRunStarting, to the sum of the section widths.
    /// </summary>
    [ObservableProperty]
    public partial double LarguraDoTrabalho { get; private set; }

    [ObservableProperty]
    public partial string TipoControlador { get; set; } = string.Empty;

    [ObservableProperty]
    public partial DadosParametrosControladorProduto ProdutoSelecionado { get; set; } = new();

    [ObservableProperty]
    public partial int IndiceProdutoSelecionado { get; set; }

    /// <summary>
    /// Cleared on load and after a successful save, and recomputed on edits; TaskComandoVoltar
    /// reads it to decide whether to ask before leaving.
    /// </summary>
    [ObservableProperty]
    public partial bool IsSalvarEnabled { get; set; }

    protected override async Task OnRunStarting(IdentidadeTipoControladorFertil input)
    {
        // The base runs first; if it leaves ModeloControlador null, the screen loads nothing.
        await base.OnRunStarting(input).WithSync();
        if (ModeloControlador is null) return;

        Requires.NotNull(ModeloControlador.DispositivoControlando, "ModeloControlador!.DispositivoControlando");

        await DefinirValoresPadrao().WithSync();

        CarregaProdutos(input);

        QuantidadeDeSessoes = ModeloControlador.DispositivoControlando.Secoes.Count;

        // Example: sections 2.5, 2.5 and 3.0 wide give 8.0.
        LarguraDoTrabalho = ModeloControlador.DispositivoControlando.Secoes
            .Sum(x => x.Largura!.Value);

        // The enum member's name is the resource key; a missing key yields an empty string.
        TipoControlador = StringsFertil.ResourceManager.GetString(input.ToString(), StringsFertil.Culture) ?? string.Empty;

        // Setting VelocidadeSimulada while loading runs OnVelocidadeSimuladaChanged and can turn
        // the flag on, so it is reset here to show no pending edits.
        IsSalvarEnabled = false;
    }

    protected override async Task<bool> TaskComandoSalvar()
    {
        Requires.NotNull(ModeloControlador, "ModeloControlador");

        // Checks every row, not only the selected one. Example: RPM 100 with 0 turns on product 2
        // fails. An empty list passes the All check.
        if(!Produtos.All(p =>
            p.VoltasCalibracao > 0 &&
            p.RpmCalibracao > 0) || VelocidadeSimulada <= 0)
        {
            await MessageDialog.ShowAsync(StringsFertil.CamposInvalidos, StringsFertil.Atencao, EventLevel.Error).WithSync();
            return false;
        }

        // Loading reads from Parametros, but saving writes to ParametrosEditaveis.
        var parametros = ModeloControlador.ParametrosEditaveis;

        // Atribui cada item ao parâmetro correto pelo índice da coleção
        foreach(var (produto, i) in Produtos.Select((p, i) => (p, i)))
        {
            // Index 0 maps to P1, 1 to P2 and 2 to P3; any higher index is ignored.
            switch(i)
            {
                case 0:
                    parametros.RpmCalibracaoP1 = produto.RpmCalibracao;
                    parametros.VoltasCalibracaoP1 = produto.VoltasCalibracao;
                    break;
                case 1:
                    parametros.RpmCalibracaoP2 = produto.RpmCalibracao;
                    parametros.VoltasCalibracaoP2 = produto.VoltasCalibracao;
                    break;
                case 2:
                    parametros.RpmCalibracaoP3 = produto.RpmCalibracao;
                    parametros.VoltasCalibracaoP3 = produto.VoltasCalibracao;
                    break;
            }
        }

        parametros.VelocidadeSimulada = VelocidadeSimulada;

        // Only a true result clears the flag and shows the popup; on false the edits stay marked
        // as pending.
        bool ret = await base.TaskComandoSalvar().WithSync();

        if(ret)
        {
            IsSalvarEnabled = false;
            ShowPopupSalvar.Execute(null);
        }

        return ret;
    }

    protected override Task OnRunFinishing()
    {
        // Detaches the handlers attached in CarregaProdutos.
        foreach(var dados in Produtos)
        {
            dados.PropertyChanged -= OnProdutoPropertyChanged;
        }

        return base.OnRunFinishing();
    }

    protected override async Task TaskComandoVoltar()
    {
        if(IsSalvarEnabled)
        {
            var result = await MessageDialog.ShowQuestionAsync(StringsFertil.AlteracoesNaoSalvarConteudo, StringsFertil.AlteracoesNaoSalvasTitulo).WithSync();
            // Only Negative keeps the operator on the screen. Any other answer continues and
            // discards the edits.
            if(result == MessageDialogResult.Negative)
                return;
        }

        await base.TaskComandoVoltar().WithSync();
    }

    void CarregaProdutos(IdentidadeTipoControladorFertil identidadeTipoControlador)
    {
        Requires.NotNull(ModeloControlador, "this.ModeloControlador");

        // Uses 10 when no speed is stored; each product defaults to 50 turns and 100 RPM.
        VelocidadeSimulada = ModeloControlador.Parametros.VelocidadeSimulada.GetValueOrDefault(10f);

        // Produto 1 - sempre presente
        Produtos.Add(new DadosParametrosControladorProduto
        {
            NomeProduto = ModeloControlador.Parametros.NomeProdutoP1 ?? StringsFertil.ApresentacaoVelocidadeSimuladaProduto1,
            VoltasCalibracao = ModeloControlador.Parametros.VoltasCalibracaoP1.GetValueOrDefault(50),
            RpmCalibracao = ModeloControlador.Parametros.RpmCalibracaoP1.GetValueOrDefault(100)
        });

        // Produto 2 - para controladores com 2 ou mais produtos
        if(identidadeTipoControlador
        is IdentidadeTipoControladorFertil.Produto2Posicional
        or IdentidadeTipoControladorFertil.Produto3Posicional
        or IdentidadeTipoControladorFertil.Produto2Hidraulico
        or IdentidadeTipoControladorFertil.Produto3Hidraulico)
        {
            // The 2- and 3-product types get a second product.
            Produtos.Add(new DadosParametrosControladorProduto
            {
                NomeProduto = ModeloControlador.Parametros.NomeProdutoP2 ?? StringsFertil.ApresentacaoVelocidadeSimuladaProduto2,
                VoltasCalibracao = ModeloControlador.Parametros.VoltasCalibracaoP2.GetValueOrDefault(50),
                RpmCalibracao = ModeloControlador.Parametros.RpmCalibracaoP2.GetValueOrDefault(100)
            });
        }

        // Produto 3 - para controladores com 3 produtos
        if(identidadeTipoControlador
        is IdentidadeTipoControladorFertil.Produto3Posicional
        or IdentidadeTipoControladorFertil.Produto3Hidraulico)
        {
            // Only the 3-product types get a third product.
            Produtos.Add(new DadosParametrosControladorProduto
            {
                NomeProduto = ModeloControlador.Parametros.NomeProdutoP3 ?? StringsFertil.ApresentacaoVelocidadeSimuladaProduto3,
                VoltasCalibracao = ModeloControlador.Parametros.VoltasCalibracaoP3.GetValueOrDefault(50),
                RpmCalibracao = ModeloControlador.Parametros.RpmCalibracaoP3.GetValueOrDefault(100)
            });
        }

        // Product 1 is always added, so index 0 exists.
        ProdutoSelecionado = Produtos[0];
        IndiceProdutoSelecionado = 0;

        // Attached after the rows are built, so the object initializers raise no handler calls.
        foreach(var item in Produtos)
        {
            item.PropertyChanged += OnProdutoPropertyChanged;
        }
    }

    void OnProdutoPropertyChanged(object? s, System.ComponentModel.PropertyChangedEventArgs e)
    {
        // Only checks the selected product, even when the changed row is a different one;
        // TaskComandoSalvar checks all rows again.
        if(e.PropertyName == nameof(ProdutoSelecionado.RpmCalibracao)
        || e.PropertyName == nameof(ProdutoSelecionado.VoltasCalibracao))
        {
            IsSalvarEnabled = ProdutoSelecionado.RpmCalibracao > 0
            && ProdutoSelecionado.VoltasCalibracao > 0
            && VelocidadeSimulada > 0;
        }
    }

    partial void OnVelocidadeSimuladaChanged(float value)
    {
        // Same rule as the product handler. Example: a speed of 0 disables saving whatever the
        // product values are.
        IsSalvarEnabled = ProdutoSelecionado.RpmCalibracao > 0
        && ProdutoSelecionado.VoltasCalibracao > 0
        && VelocidadeSimulada > 0;
    }
}
