/*
 * Drives a calibration screen that shows a seven-row table of speeds for one section and one
 * product of the controlled device. OnRunStarting fills the product and section lists from the
 * input doses and the device, selects the first of each, and sets the theoretical speed. The
 * selection handlers then load the per-section RPM limits, calibration weight and width, and the
 * per-product doses and turn count. Each edit that feeds the table ends in AtualizarDadosTabela.
 * The atualizarTabela flag holds those rebuilds back while a handler changes several properties,
 * so the table is rebuilt once at the end.
 */
using System.Collections.ObjectModel;
using Solribex.Framework.Aplicacao.Messaging;
using Solribex.Maquina.Cadastro.ModeloAplicacao.DominioControlador.Controladores;
using Solribex.Maquina.Controladores.ControladorFertil.ModeloApresentacao.Base;
using Solribex.Maquina.Controladores.ControladorFertil.ModeloApresentacao.Cadastro;
using Solribex.Maquina.Mensagens.ModuloControlador.DispositivosControlando.Dados;
using Solribex.Presentation.View;
using Solribex.Validation;

namespace Solribex.Maquina.Controladores.ControladorFertil.ModeloApresentacao;

public class ModeloApresentacaoTabelaCalibracao : ModeloApresentacaoControladorFertilIdentidadeEntrada<EntradaTabelaCalibracao>,
                                                IDisposable
{
    /// <summary>
    /// AtualizarDadosTabela centres the theoretical speed on row 7 / 2 = 3 of this many rows.
    /// </summary>
    private const int NumeroDeLinhasDaTabela = 7;
    /// <summary>
    /// Used as the maximum RPM when the section has no value stored for the selected product.
    /// </summary>
    private const float RpmMaximoDefault = 100;
    private const float RpmMinimoDefault = 0;
    private const float DoseDoProdutoDefault = 0;
    /// <summary>
    /// Turn count used when the configured count for the product is missing, zero or negative.
    /// </summary>
    private const float NumVoltasDefault = 100;

    /// <summary>
    /// While false, AtualizarDadosTabela returns without touching the rows. Handlers clear it
    /// before assigning properties whose setters each ask for a rebuild, then set it and rebuild
    /// once.
    /// </summary>
    private bool atualizarTabela;

    /// <summary>
    /// Starts with seven placeholder rows so the rebuild can replace rows by index; rows are only
    /// assigned through the indexer, so the count stays seven.
    /// </summary>
    public ObservableCollection<LinhaTabelaCalibracao> TabelaDeCalibracao { get; } = 
        new(Enumerable.Repeat(new LinhaTabelaCalibracao(), NumeroDeLinhasDaTabela));
    public ObservableCollection<string> Secoes { get; } = [];
    public ObservableCollection<string> Produtos { get; } = [];

    /// <summary>
    /// One slot per product (0 is product 1); slots for products not listed stay at 0 or null.
    /// numerosProdutos holds, for each entry of Produtos, the slot of its product.
    /// </summary>
    private float[] dosesProdutosMin= new float[3];
    /// <summary>
    /// Unlike the minimum array, all three slots are copied straight from the input whether or not
    /// the product is listed, so a maximum can be null.
    /// </summary>
    private float?[] dosesProdutosMax= new float?[3];
    private readonly List<int> numerosProdutos = [];

    public ModeloApresentacaoTabelaCalibracao(Bus bus, NavigationController navigationController, SynchronizationContext synchronizatonContext, MessageDialog messageDialog) : 
        base(bus, messageDialog, synchronizatonContext, navigationController)
    {
    }

    /// <summary>
    /// Set only by the selection handlers, from the section's stored maximum truncated to int.
    /// </summary>
    public int RpmMaximo
    {
        get;
        private set
        {
            if (field == value) return;
            field = value;
            OnPropertyChanged();
        }
    }

    /// <summary>
    /// A change rebuilds the table unless the new value is negative.
    /// </summary>
    public int RpmMinimo
    {
        get;
        set
        {
            if (field == value) return;
            field = value; 
            OnRpmMinimoChanged();
            OnPropertyChanged();
        }
    }

    /// <summary>
    /// Speed of the middle row; the other rows are scaled from it.
    /// </summary>
    public float VelocidadeTeorica
    {
        get;
        set 
        {
            if (field == value) return;
            field = value; 
            OnVelocidadeTeoricaChanged();
            OnPropertyChanged();
        }
    }

    /// <summary>
    /// Divisor for the weight per turn in each row. Setting it only raises PropertyChanged; the
    /// table uses the new value on its next rebuild.
    /// </summary>
    public float NumVoltasCalibracao
    {
        get;
        set 
        {
            if (field == value) return;
            field = value; 
            OnPropertyChanged();
        }
    }

    /// <summary>
    /// Editable weight that starts as PesoCalibracaoAtualKg rounded to two decimals; a non-negative
    /// change rebuilds the table.
    /// </summary>
    public float PesoCalibracaoTeoricaKg
    {
        get;
        set 
        {
            if (field == value) return;
            field = value; 
            OnPesoCalibracaoTeoricaKgChanged();
            OnPropertyChanged();
        }
    }

    /// <summary>
    /// Section calibration value times the editable turn count, e.g. 0.0123 × 200 = 2.46 kg.
    /// </summary>
    public float PesoCalibracaoAtualKg
    {
        get;
        private set
        {
            if (field == value) return;
            field = value;
            OnPropertyChanged();
        }
    }

    /// <summary>
    /// Setting it does not rebuild the table; rows pick it up on the next rebuild.
    /// </summary>
    public float LarguraDaAplicacao
    {
        get;
        set
        {
            if (field == value) return;
            field = value;
            OnPropertyChanged();
        }
    }

    /// <summary>
    /// Loaded from dosesProdutosMin by the product handler only; a section change keeps it.
    /// </summary>
    public float DoseTeoricaMin
    {
        get;
        set 
        {
            if (field == value) return;
            field = value;
            OnPropertyChanged();
        }
    }

    public float? DoseTeoricaMax
    {
        get;
        set 
        {
            if (field == value) return;
            field = value;
            OnPropertyChanged();
        }
    }

    /// <summary>
    /// The product handler runs before this property's own notification, so listeners see the
    /// dependent values already loaded.
    /// </summary>
    public string ProdutoSelecionado
    {
        get;
        set 
        {
            if (string.Equals(field, value, StringComparison.Ordinal)) return;
            field = value;
            OnPropertyChanged(nameof(ProductIndex));
            OnProdutoSelecionadoChanged();
            OnPropertyChanged();
        }
    } = string.Empty;
    public string SecaoSelecionada
    {
        get;
        set 
        {
            if (string.Equals(field, value, StringComparison.Ordinal)) return;
            field = value;                
            OnPropertyChanged(nameof(SecaoIndex));
            OnSecaoSelecionadaChanged();
            OnPropertyChanged();
        }
    } = string.Empty;

    /// <summary>
    /// -1 when the name is not in Secoes. Names are added in order, so position N-1 is section N on
    /// the device and in ParametrosSecaoEditavel.
    /// </summary>
    private int SecaoIndex => Secoes.IndexOf(SecaoSelecionada);
    /// <summary>
    /// Maps the list position to the product slot: with only P1 and P3 given, Produtos holds two
    /// names and numerosProdutos is [0, 2], so the second name gives slot 2. With duplicate names,
    /// IndexOf returns the first match.
    /// </summary>
    private int ProductIndex => Produtos.IndexOf(ProdutoSelecionado) is var indice and >= 0 ? numerosProdutos[indice] : -1;

    protected override async Task OnRunStarting(EntradaTabelaCalibracao input)
    {
        // The base runs first and may leave ModeloControlador null, which the next line checks.
        await base.OnRunStarting(input);
       
        // Without a session the base has already warned and gone back.
        if (ModeloControlador is null) return;
        Requires.NotNull(ModeloControlador.DispositivoControlando, $"{nameof(ModeloControlador)}.{nameof(ModeloControlador.DispositivoControlando)}");
        
        // A device without sections cannot fill the section list, so the screen reports an error
        // and navigates back before anything is loaded.
        if (ModeloControlador.DispositivoControlando.Secoes.Count == 0)
        {
            await MessageDialog.ShowAsync(StringsFertil.AplicacaoTabelaCalibracaoSemSecoesMensagem,
                                                StringsFertil.AplicacaoTabelaCalibracaoSemSecoesTitulo, 
                                                EventLevel.Error);

            await TaskComandoVoltar();
            return;
        }

        // Holds the table back while the lists and selections are filled.
        atualizarTabela = false;
        
        // Product 1 is always listed; products 2 and 3 only when their minimum dose is supplied.
        dosesProdutosMin[0] = input.DoseTeoricaP1Min;
        Produtos.Add(ModeloControlador.Parametros.NomeProdutoP1 ?? StringsFertil.Produto1);
        numerosProdutos.Add(0);
        if (input.DoseTeoricaP2Min != null)
        {
            dosesProdutosMin[1] = input.DoseTeoricaP2Min.Value;
            Produtos.Add(ModeloControlador.Parametros.NomeProdutoP2 ?? StringsFertil.Produto2);
            numerosProdutos.Add(1);
        }
        if (input.DoseTeoricaP3Min != null)
        {
            dosesProdutosMin[2] = input.DoseTeoricaP3Min.Value;
            Produtos.Add(ModeloControlador.Parametros.NomeProdutoP3 ?? StringsFertil.Produto3);
            numerosProdutos.Add(2);
        }

        dosesProdutosMax[0] = input.DoseTeoricaP1Max;
        dosesProdutosMax[1] = input.DoseTeoricaP2Max;
        dosesProdutosMax[2] = input.DoseTeoricaP3Max;

        for (var secao = 1; secao <= ModeloControlador.DispositivoControlando.Secoes.Count; ++secao)
        {
            Secoes.Add($"{StringsFertil.Secao} {secao}");
        }
        
        // The section handler returns at once here because ProdutoSelecionado is still empty. The
        // product assignment next runs the full load and sets atualizarTabela back to true itself.
        SecaoSelecionada = Secoes[0];
        ProdutoSelecionado = Produtos[0];

        // Rounds to one decimal, e.g. 7.46 becomes 7.5; null, zero or negative falls back to 5.
        // The flag is already true here, so a changed speed rebuilds the table; the call below
        // rebuilds in any case.
        VelocidadeTeorica = ModeloControlador.Parametros.VelocidadeSimulada is > 0 ? MathF.Round(ModeloControlador.Parametros.VelocidadeSimulada.Value, 1) : 5;

        atualizarTabela = true;
        AtualizarDadosTabela();
    }
    
    
    /// <summary>
    /// Loads everything that depends on the product for the current section: RPM limits, weight,
    /// doses and turn count.
    /// </summary>
    private void OnProdutoSelecionadoChanged()
    {
        // Both selections are needed; this happens during start-up, when the section is chosen
        // before the product.
        if (string.IsNullOrEmpty(SecaoSelecionada)) return;
        if (string.IsNullOrEmpty(ProdutoSelecionado)) return;
        
        atualizarTabela = false;
        
        var secaoIndex = SecaoIndex;
        
        // ProductIndex is the product's slot, so 0 is always product 1; slot 1 or 2 is listed only
        // when that product's minimum dose was supplied. An unknown name gives -1, no case runs
        // and the previous values stay.
        switch (ProductIndex)
        {
            case 0:
                // The cast truncates, so a stored 12.9 shows as 12; a missing value gives 0.
                RpmMinimo = (int)ModeloControlador.ParametrosSecaoEditavel[secaoIndex].RpmMinimoP1.GetValueOrDefault();
                RpmMaximo = (int)ModeloControlador.ParametrosSecaoEditavel[secaoIndex].RpmMaximoP1.GetValueOrDefault(RpmMaximoDefault);
                // Weight uses the editable turn count, while NumVoltasCalibracao below reads
                // Parametros.
                PesoCalibracaoAtualKg = ModeloControlador.ParametrosSecaoEditavel[secaoIndex].CalibracaoP1.GetValueOrDefault() * 
                                        ModeloControlador.ParametrosEditaveis.VoltasCalibracaoP1.GetValueOrDefault();
                DoseTeoricaMin = dosesProdutosMin[0];
                DoseTeoricaMax = dosesProdutosMax[0];
                NumVoltasCalibracao = ModeloControlador.Parametros.VoltasCalibracaoP1 is > 0 ? 
                                            ModeloControlador.Parametros.VoltasCalibracaoP1.Value : 
                                            NumVoltasDefault;                
                break;
            case 1:
                RpmMinimo = (int)ModeloControlador.ParametrosSecaoEditavel[secaoIndex].RpmMinimoP2.GetValueOrDefault();
                RpmMaximo = (int)ModeloControlador.ParametrosSecaoEditavel[secaoIndex].RpmMaximoP2.GetValueOrDefault(RpmMaximoDefault);
                PesoCalibracaoAtualKg = ModeloControlador.ParametrosSecaoEditavel[secaoIndex].CalibracaoP2.GetValueOrDefault() * 
                                        ModeloControlador.ParametrosEditaveis.VoltasCalibracaoP2.GetValueOrDefault();
                DoseTeoricaMin = dosesProdutosMin[1];
                DoseTeoricaMax = dosesProdutosMax[1];
                NumVoltasCalibracao = ModeloControlador.Parametros.VoltasCalibracaoP2 is > 0 ? 
                                            ModeloControlador.Parametros.VoltasCalibracaoP2.Value : 
                                            NumVoltasDefault;                
                break;
            case 2:
                RpmMinimo = (int)ModeloControlador.ParametrosSecaoEditavel[secaoIndex].RpmMinimoP3.GetValueOrDefault();
                RpmMaximo = (int)ModeloControlador.ParametrosSecaoEditavel[secaoIndex].RpmMaximoP3.GetValueOrDefault(RpmMaximoDefault);
                PesoCalibracaoAtualKg = ModeloControlador.ParametrosSecaoEditavel[secaoIndex].CalibracaoP3.GetValueOrDefault() * 
                                        ModeloControlador.ParametrosEditaveis.VoltasCalibracaoP3.GetValueOrDefault();
                DoseTeoricaMin = dosesProdutosMin[2];
                DoseTeoricaMax = dosesProdutosMax[2];
                NumVoltasCalibracao = ModeloControlador.Parametros.VoltasCalibracaoP3 is > 0 ? 
                                            ModeloControlador.Parametros.VoltasCalibracaoP3.Value : 
                                            NumVoltasDefault;                
                break;
        }
        
        // The setter's rebuild is held back because atualizarTabela is false here.
        PesoCalibracaoTeoricaKg = MathF.Round(PesoCalibracaoAtualKg, 2);
        // The null-forgiving operator asserts the section has a width.
        LarguraDaAplicacao = Convert.ToSingle(ModeloControlador.DispositivoControlando.Secoes[secaoIndex].Largura!.Value);
                
        atualizarTabela = true;
        
        AtualizarDadosTabela();
    }

    /// <summary>
    /// Reloads only the values stored per section; the doses and turn count depend on the product
    /// alone and keep their values.
    /// </summary>
    private void OnSecaoSelecionadaChanged()
    {
        if (string.IsNullOrEmpty(SecaoSelecionada)) return;
        if (string.IsNullOrEmpty(ProdutoSelecionado)) return;
        
        atualizarTabela = false;
        
        var secaoIndex = SecaoIndex;
        
        switch (ProductIndex)
        {
            case 0:
                RpmMinimo = (int)ModeloControlador.ParametrosSecaoEditavel[secaoIndex].RpmMinimoP1.GetValueOrDefault();
                RpmMaximo = (int)ModeloControlador.ParametrosSecaoEditavel[secaoIndex].RpmMaximoP1.GetValueOrDefault(RpmMaximoDefault);
                PesoCalibracaoAtualKg = ModeloControlador.ParametrosSecaoEditavel[secaoIndex].CalibracaoP1.GetValueOrDefault() * 
                                        ModeloControlador.ParametrosEditaveis.VoltasCalibracaoP1.GetValueOrDefault();
                break;
            case 1:
                RpmMinimo = (int)ModeloControlador.ParametrosSecaoEditavel[secaoIndex].RpmMinimoP2.GetValueOrDefault();
                RpmMaximo = (int)ModeloControlador.ParametrosSecaoEditavel[secaoIndex].RpmMaximoP2.GetValueOrDefault(RpmMaximoDefault);
                PesoCalibracaoAtualKg = ModeloControlador.ParametrosSecaoEditavel[secaoIndex].CalibracaoP2.GetValueOrDefault() * 
                                        ModeloControlador.ParametrosEditaveis.VoltasCalibracaoP2.GetValueOrDefault();
                break;
            case 2:
                RpmMinimo = (int)ModeloControlador.ParametrosSecaoEditavel[secaoIndex].RpmMinimoP3.GetValueOrDefault();
                RpmMaximo = (int)ModeloControlador.ParametrosSecaoEditavel[secaoIndex].RpmMaximoP3.GetValueOrDefault(RpmMaximoDefault);
                PesoCalibracaoAtualKg = ModeloControlador.ParametrosSecaoEditavel[secaoIndex].CalibracaoP3.GetValueOrDefault() * 
                                        ModeloControlador.ParametrosEditaveis.VoltasCalibracaoP3.GetValueOrDefault();
                break;
        }
        
        PesoCalibracaoTeoricaKg = MathF.Round(PesoCalibracaoAtualKg, 2);
        LarguraDaAplicacao = Convert.ToSingle(ModeloControlador.DispositivoControlando.Secoes[secaoIndex].Largura!.Value);
                
        atualizarTabela = true;
        
        AtualizarDadosTabela();
    }

    /// <summary>
    /// A negative value is still stored and notified, but the table keeps its previous rows.
    /// </summary>
    private void OnRpmMinimoChanged()
    {
        if (RpmMinimo < 0) return;
        AtualizarDadosTabela();
    }

    private void OnVelocidadeTeoricaChanged()
    {
        if (VelocidadeTeorica < 0) return;
        AtualizarDadosTabela();
    }

    private void OnPesoCalibracaoTeoricaKgChanged()
    {
        if (PesoCalibracaoTeoricaKg < 0) return;
        AtualizarDadosTabela();
    }

    /// <summary>
    /// Fills each row with a speed stepped from VelocidadeTeorica. For 8: rows 0 to 6 get 3.375,
    /// 4.5, 6, 8, 10, 12.5 and 15.625.
    /// </summary>
    private void AtualizarDadosTabela()
    {
        if (!atualizarTabela) return;

        var indiceDoMeio = TabelaDeCalibracao.Count / 2;
        
        for (var i = 0; i < TabelaDeCalibracao.Count; ++i)
        {
            var velocidadeAtual = VelocidadeTeorica;

            if (i < indiceDoMeio)
            {
                // Each step below the middle multiplies by 0.75 and each step above by 1.25, so
                // the spacing is geometric rather than even.
                velocidadeAtual *= (float)Math.Pow(0.75, indiceDoMeio - i);
            }
            else if (i > indiceDoMeio)
            {
                velocidadeAtual *= (float)Math.Pow(1.25, i - indiceDoMeio);
            }
            
            // The third value is weight per turn, e.g. 2.5 kg / 100 turns = 0.025. Replacing
            // through the indexer keeps the count at seven and raises a replace notification per
            // row.
            TabelaDeCalibracao[i] = new LinhaTabelaCalibracao(velocidadeAtual, RpmMinimo, RpmMaximo, (PesoCalibracaoTeoricaKg / NumVoltasCalibracao),
                                                             LarguraDaAplicacao, DoseTeoricaMin, DoseTeoricaMax);
        }
    }

    /// <summary>
    /// Explicit interface implementation that forwards to the base class's Dispose.
    /// </summary>
    void IDisposable.Dispose() => base.Dispose();
}
