/*
 * Runs a timed maximum-rpm test on the fertilizer controller's motors and saves the highest rpm
 * seen for each product and section. OnRunStarting registers a bus handler for positional or
 * hydraulic motor status, fills Produtos and Secoes, and loads each section's stored maximum into
 * rpmsMaximosDictionary and each motor configuration into configuracaoProdutoSecao.
 * IniciarTesteRpm commands the selected motors, resets their stored maxima and starts a one-shot
 * timer; status events then raise RpmAtual, RpmMaximo and the per-key maxima while the test runs.
 * The timer or PararTesteRpm sends a zero command, and FuncaoSalvar writes the measured maxima
 * back to the controller parameters and motor configurations. Every lookup shares string keys
 * built by GetStringNomeSecao from a product name and a section label.
 */
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Timers;
using System.Windows.Input;
using Solribex.Framework.Aplicacao.Messaging;
using Solribex.Maquina.Cadastro.ModeloAplicacao.DominioControlador.Controladores;
using Solribex.Maquina.Cadastro.ServicoAplicacao.DominioControlador.ModuloBase.DispositivosControlando;
using Solribex.Maquina.Cadastro.ServicoAplicacao.DominioControlador.ModuloFertil.TiposControlador;
using Solribex.Maquina.Embarcado.Componentes.Mensagens.ModuloFrequencia.ControladoresMotor.Dados;
using Solribex.Maquina.Embarcado.Componentes.Mensagens.ModuloFrequencia.ControladoresMotor.Eventos;
using Solribex.Maquina.Embarcado.Componentes.Mensagens.ModuloFrequencia.ControladoresMotorPosicional;
using Solribex.Maquina.Embarcado.Componentes.Mensagens.ModuloFrequencia.ControladoresMotorPosicional.Dados;
using Solribex.Maquina.Embarcado.Componentes.Mensagens.ModuloFrequencia.ControladoresMotorPosicional.Eventos;
using Solribex.Maquina.Embarcado.ComponentesTeorico.Mensagens.ModuloFrequencia.ControladoresMotorPosicional;
using Solribex.Maquina.Embarcado.ComponentesTeorico.Mensagens.ModuloFrequencia.ControladoresMotorPosicional.Dados;
using Solribex.Maquina.Mensagens.ModuloControlador.DispositivosControlando.Dados;
using Solribex.Maquina.Mensagens.ModuloEmbarcado.Componentes.Dados;
using Solribex.Maquina.Mensagens.ModuloEmbarcado.ComponentesTeorico.Dados;
using Solribex.Presentation.View;
using Solribex.Threading;
using Solribex.Validation;

namespace Solribex.Maquina.Controladores.ControladorFertil.ModeloApresentacao;

public partial class ModeloApresentacaoTesteRpmMaximo : ModeloApresentacaoControladorFertilIdentidade, IDisposable
{
    /// <summary>
    /// Motor configuration per product and device section, indexed [product][section].
    /// PreencherIdentidadeSecoes sizes and fills it, AlterarComandoControladorPosicional and
    /// FuncaoSalvar change RpmSetPointMax in it, and the two Salvar methods send its entries to the
    /// bus.
    /// </summary>
    private ConfiguracaoControladorMotorPosicional[][] configuracaoProdutoSecao = Array.Empty<ConfiguracaoControladorMotorPosicional[]>();
    /// <summary>
    /// Maximum rpm per product-section key. It is loaded from the saved section parameters, reset
    /// to 0 for the commanded sections when a test starts, raised by status events while
    /// TesteInicializado is true, and read by FuncaoSalvar and UpdateRpmMaximoSelecionado.
    /// </summary>
    private readonly Dictionary<string, float> rpmsMaximosDictionary = new();
    /// <summary>
    /// Latest filtered rpm per key, written by the status handlers; RpmAtual shows the largest
    /// value held here. It is cleared on each reload of the sections.
    /// </summary>
    private readonly Dictionary<string, float> rpmsAtualDictionary = new();
    /// <summary>
    /// One-shot timer with an interval of TempoCalibracao milliseconds, that is 10 s; its Elapsed
    /// handler ends the test.
    /// </summary>
    private System.Timers.Timer timerTestRpm;
    /// <summary>
    /// Measures the time since the motors were commanded; the status handlers leave RpmMaximo alone
    /// during the first second.
    /// </summary>
    private Stopwatch timeElapsed;
    /// <summary>
    /// RpmSetPointMax of each motor configuration as read at load, in the same [product][section]
    /// layout as configuracaoProdutoSecao.
    /// </summary>
    private float[][] rpmSetPointMaximoAnteriorProdutoSecao =
        Array.Empty<float[]>();
    /// <summary>
    /// Maps each motor component identity to its product-section key, so the status handlers skip
    /// events from components outside the loaded products and know which key a reading belongs to.
    /// Entries are overwritten, not cleared, on reload.
    /// </summary>
    private readonly Dictionary<IdentidadeComponente, string> stringIdentidadeComponenteDictionary = new();

    /// <summary>
    /// Bus event registrations of the current run; replaced by each OnRunStarting and disposed with
    /// the view model. Null until the first run start.
    /// </summary>
    private DisposableContainer disposable;
    public ModeloApresentacaoTesteRpmMaximo(
        Bus bus,
        MessageDialog messageDialog,
        SynchronizationContext synchronizatonContext,
        NavigationController navigationController) : base(
        bus,
        messageDialog,
        synchronizatonContext,
        navigationController)
    {
        // AutoReset false makes the timer fire once per Start; IniciarTesteRpm starts it again for
        // each test.
        timerTestRpm = new System.Timers.Timer(TempoCalibracao) { AutoReset = false };
        timeElapsed = new();
        // The start, stop and save commands wrap the private async methods of this class.
        ComandoIniciarTesteRpm = new SynchronizedCommand(IniciarTesteRpm, SynchronizationBehavior.Default);
        ComandoPararTesteRpm = new SynchronizedCommand(PararTesteRpm, SynchronizationBehavior.Default);
        ComandoSalvarTesteRpm = new SynchronizedCommand(FuncaoSalvar, SynchronizationBehavior.Default);
        // The pop-up command starts as an empty action; the view can replace it through the
        // property setter.
        ShowPopUpTesteFinalizado = new SynchronizedCommand(() =>
        {
        }, SynchronizationBehavior.Default);
    }

    /// <summary>
    /// Raised at the end of a successful IniciarTesteRpm, after the motors were commanded and the
    /// timer started.
    /// </summary>
    public event EventHandler? EventoTesteInicializado;

    public ICommand ComandoSalvarTesteRpm { get; }

    /// <summary>
    /// The setter raises PropertyChanged only when the new command differs by object.Equals.
    /// </summary>
    public ICommand ShowPopUpTesteFinalizado
    {
        get => showPopUpTesteFinalizado;
        set
        {
            if (object.Equals(showPopUpTesteFinalizado, value))
            {
                return;
            }

            showPopUpTesteFinalizado = value;
            OnPropertyChanged("ShowPopUpTesteFinalizado");
        }
    }

    /// <summary>
    /// One name per product of the controller type, in the order P1, P2, P3; a name's position is
    /// the product index used by ObterIdentidadeComponente and configuracaoProdutoSecao.
    /// </summary>
    public ObservableCollection<string> Produtos { get; } = new();
    /// <summary>
    /// Section labels, with Todas first when the device has more than one section;
    /// ObterSecaoPeloIndice turns a device section index into a label from this list.
    /// </summary>
    public ObservableCollection<string> Secoes { get; } = new();

    public ICommand ComandoIniciarTesteRpm { get; }
    public ICommand ComandoPararTesteRpm { get; }
    /// <summary>
    /// Compared ordinally. Its position in Produtos, found with IndexOf, is the product index used
    /// for commands and saves.
    /// </summary>
    public string ProdutoSelecionado
    {
        get => produtoSelecionado;
        set
        {
            if (string.Equals(produtoSelecionado, value, StringComparison.Ordinal))
            {
                return;
            }

            produtoSelecionado = value;
            OnPropertyChanged("ProdutoSelecionado");
        }
    }
    public string SecaoSelecionada
    {
        get => secaoSelecionada;
        set
        {
            if (string.Equals(secaoSelecionada, value, StringComparison.Ordinal))
            {
                return;
            }

            secaoSelecionada = value;
            OnPropertyChanged("SecaoSelecionada");
        }
    }
    /// <summary>
    /// Index into Secoes, not the device section index; callers subtract one when Todas is the
    /// first entry.
    /// </summary>
    public int IndiceSecaoSelecionada
    {
        get => indiceSecaoSelecionada;
        set
        {
            if (indiceSecaoSelecionada == value)
            {
                return;
            }

            indiceSecaoSelecionada = value;
            OnPropertyChanged("IndiceSecaoSelecionada");
        }
    }
    public string StringTeste
    {
        get => stringTeste;
        set
        {
            if (string.Equals(stringTeste, value, StringComparison.Ordinal))
            {
                return;
            }

            stringTeste = value;
            OnPropertyChanged("StringTeste");
        }
    }

    /// <summary>
    /// Largest latest reading over all keys, shown as 0 when it is below 10 rpm.
    /// </summary>
    public float RpmAtual
    {
        get => rpmAtual;
        private set
        {
            if (rpmAtual == value)
            {
                return;
            }

            rpmAtual = value;
            OnPropertyChanged("RpmAtual");
        }
    }

    /// <summary>
    /// Highest filtered rpm seen after the first second of the test. It is also set from
    /// RpmMaximoP1 on load and by UpdateRpmMaximoSelecionado from the selected key.
    /// </summary>
    public float RpmMaximo
    {
        get => rpmMaximo;
        private set
        {
            if (rpmMaximo == value)
            {
                return;
            }

            rpmMaximo = value;
            OnPropertyChanged("RpmMaximo");
        }
    }

    /// <summary>
    /// 10000 serves as the timer interval in milliseconds, as the rpm commanded by IniciarTesteRpm
    /// and as the RpmSetPointMax written before each positional command.
    /// </summary>
    public int TempoCalibracao => 10000;
    /// <summary>
    /// Set through SynchronizationContext.Post, so the change lands on the UI context after the
    /// posting code yields; the status handlers raise the per-key maxima only while it is true.
    /// </summary>
    public bool TesteInicializado
    {
        get => testeInicializado;
        set
        {
            if (testeInicializado == value)
            {
                return;
            }

            testeInicializado = value;
            OnPropertyChanged("TesteInicializado");
        }
    }

    /// <summary>
    /// Turned on when the timer ends a test, and off on run start and after a successful save.
    /// </summary>
    public bool IsSaveEnabled
    {
        get => isSaveEnabled;
        set
        {
            if (isSaveEnabled == value)
            {
                return;
            }

            isSaveEnabled = value;
            OnPropertyChanged("IsSaveEnabled");
        }
    }

    /// <summary>
    /// Decides whether positional or hydraulic messages are used and how many products are loaded.
    /// </summary>
    public IdentidadeTipoControladorFertil IdentidadeTipoControlador
    {
        get => identidadeTipoControlador;
        private set
        {
            if (identidadeTipoControlador == value)
            {
                return;
            }

            identidadeTipoControlador = value;
            OnPropertyChanged("IdentidadeTipoControlador");
        }
    }

    /// <summary>
    /// Cleared when a test starts and set after a save whose motor configurations all reported
    /// Nenhum.
    /// </summary>
    private bool foiSalvo;
    /// <summary>
    /// Section count of the last load; sizes the per-product arrays.
    /// </summary>
    private int qtdSecoesTemp;
    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    private string produtoSelecionado = string.Empty;
    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    private string secaoSelecionada = string.Empty;
    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    private int indiceSecaoSelecionada;

    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    private float rpmAtual;

    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    private float rpmMaximo;

    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    private bool testeInicializado;

    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    private bool isSaveEnabled;

    /// <summary>
    /// Set when a positional motor's RpmSetPointMax was overwritten before a command, and cleared
    /// after a successful save.
    /// </summary>
    private bool alterouRpmMaximo;

    /// <summary>
    /// Product, section and section index the running test was started on. The stop goes to these
    /// motors, even when the selection changed meanwhile.
    /// </summary>
    private (string Produto, string Secao, int Indice) selecaoTeste;

    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    private ICommand? showPopUpTesteFinalizado;

    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    private string stringTeste = StringsFertil.NaoIniciado;

    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    private IdentidadeTipoControladorFertil identidadeTipoControlador;

    /// <summary>
    /// Puts the stored maximum of the selected product and section into RpmMaximo; with Todas
    /// selected, the first real section, Secoes[1], stands for all of them. A key missing from the
    /// dictionary gives 0, and nothing happens before sections exist.
    /// </summary>
    public void UpdateRpmMaximoSelecionado()
    {
        if (Secoes.Count == 0)
        {
            return;
        }

        string stringNomeSecao = GetStringNomeSecao(
            ProdutoSelecionado,
            SecaoSelecionada == StringsFertil.Todas
                ? Secoes[1]
                : SecaoSelecionada);
        RpmMaximo = rpmsMaximosDictionary.GetValueOrDefault(
            stringNomeSecao,
            0);
    }

    /// <summary>
    /// After the base cleanup, the timer and the bus registrations are disposed so no more Elapsed
    /// or status callbacks arrive; disposable is null when no run ever started.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
        base.Dispose(disposing);
        timerTestRpm.Dispose();
        disposable?.Dispose();
    }

    /// <summary>
    /// The explicit interface member forwards to the base class's public Dispose.
    /// </summary>
    void IDisposable.Dispose() => base.Dispose();

    /// <summary>
    /// Prepares a run for the given controller type: registers status handlers, rebuilds products,
    /// sections, maxima and configurations, selects the first entries, and calls PararTesteRpm,
    /// which acts only if a test is still marked running.
    /// </summary>
    protected override async Task OnRunStarting(IdentidadeTipoControladorFertil input)
    {
        await base.OnRunStarting(input).WithSync();
        // Saving stays off until a test ends by its timer.
        IsSaveEnabled = false;

        // Without a controlling device nothing is registered or filled, and the lists keep their
        // previous content.
        if (ModeloControlador?.DispositivoControlando is not { } dispositivoControlando)
        {
            await MessageDialog.ShowAsync("Dispositivo Controlando não identificado.");
            return;
        }

        IdentidadeTipoControlador = input;
        // Detached first, so a repeated run start leaves the handler attached once.
        timerTestRpm.Elapsed -= TimerTestRpmElapsed;
        timerTestRpm.Elapsed += TimerTestRpmElapsed;

        // The new registrations are made before the old container is disposed and then swapped in,
        // so the field always holds the current run's handlers. Positional types listen for
        // positional status and hydraulic types for motor status; a type in neither group
        // registers nothing.
        DisposableContainer newDisposable = new();
        if (IdentidadeTipoControlador is IdentidadeTipoControladorFertil.Produto1Posicional or IdentidadeTipoControladorFertil.Produto2Posicional or IdentidadeTipoControladorFertil.Produto3Posicional or IdentidadeTipoControladorFertil.Produto1PosicionalZalrevia)
        {
            newDisposable.Add(Bus.RegisterEventHandler<StatusControladorMotorPosicionalAlterado>(FuncaoEventoStatusControladorMotorPosicionalAlterado));
        }

        if (IdentidadeTipoControlador is IdentidadeTipoControladorFertil.Produto1Hidraulico or IdentidadeTipoControladorFertil.Produto2Hidraulico or IdentidadeTipoControladorFertil.Produto3Hidraulico or IdentidadeTipoControladorFertil.Produto1HidraulicoZalrevia)
        {
            newDisposable.Add(Bus.RegisterEventHandler<StatusControladorMotorAlterado>(FuncaoEventoStatusControladorMotorHidraulicoAlterado));
        }

        disposable?.Dispose();
        disposable = newDisposable;

        // Products are filled before sections because the section keys are built from Produtos[0],
        // [1] and [2]; PreencherIdentidadeSecoes clears Secoes itself.
        Produtos.Clear();
        await PreencherProdutos().WithSync();
        await PreencherIdentidadeSecoes().WithSync();
        // Both indexers need at least one entry and throw ArgumentOutOfRangeException on an empty
        // list. With more than one section Secoes[0] is Todas, so a run starts on every section of
        // the first product.
        SecaoSelecionada = Secoes[0];
        ProdutoSelecionado = Produtos[0];
        // Stops a test still marked running from an earlier run, using the selection that test
        // recorded.
        await PararTesteRpm().WithSync();
    }

    /// <summary>
    /// Appends one name per product of the controller type, falling back to a fixed label when the
    /// stored name is null. The Zalrevia types count as one product and any other type adds
    /// nothing; callers clear Produtos first.
    /// </summary>
    private async Task PreencherProdutos()
    {
        if (ModeloControlador is null)
        {
            await MessageDialog.ShowAsync("Nao foi possivel preencher os produtos");
            return;
        }

        switch (IdentidadeTipoControlador)
        {
            case IdentidadeTipoControladorFertil.Produto1Posicional:
            case IdentidadeTipoControladorFertil.Produto1Hidraulico:
            case IdentidadeTipoControladorFertil.Produto1PosicionalZalrevia:
            case IdentidadeTipoControladorFertil.Produto1HidraulicoZalrevia:
                Produtos.Add(ModeloControlador.Parametros.NomeProdutoP1 ?? StringsFertil.ApresentacaoVelocidadeSimuladaProduto1);
                break;
            case IdentidadeTipoControladorFertil.Produto2Posicional:
            case IdentidadeTipoControladorFertil.Produto2Hidraulico:
                Produtos.Add(ModeloControlador.Parametros.NomeProdutoP1 ?? StringsFertil.ApresentacaoVelocidadeSimuladaProduto1);
                Produtos.Add(ModeloControlador.Parametros.NomeProdutoP2 ?? StringsFertil.ApresentacaoVelocidadeSimuladaProduto2);
                break;
            case IdentidadeTipoControladorFertil.Produto3Posicional:
            case IdentidadeTipoControladorFertil.Produto3Hidraulico:
                Produtos.Add(ModeloControlador.Parametros.NomeProdutoP1 ?? StringsFertil.ApresentacaoVelocidadeSimuladaProduto1);
                Produtos.Add(ModeloControlador.Parametros.NomeProdutoP2 ?? StringsFertil.ApresentacaoVelocidadeSimuladaProduto2);
                Produtos.Add(ModeloControlador.Parametros.NomeProdutoP3 ?? StringsFertil.ApresentacaoVelocidadeSimuladaProduto3);
                break;
        }
    }

    /// <summary>
    /// Rebuilds Secoes, the per-key maxima, the motor configurations and the component map for
    /// every product of the type, awaiting one bus request per product and section. Keys are added
    /// with Dictionary.Add, so two products with the same name give equal keys and throw
    /// ArgumentException.
    /// </summary>
    private async Task PreencherIdentidadeSecoes()
    {
        if (ModeloControlador?.DispositivoControlando is not { } dispositivoControlando)
        {
            await MessageDialog.ShowAsync("Dispositivo Controlando não encontrado.");
            return;
        }

        // Both rpm dictionaries start empty, so a repeated load does not collide on Add and older
        // readings are dropped.
        rpmsMaximosDictionary.Clear();
        rpmsAtualDictionary.Clear();

        // RpmMaximo shows the controller-level P1 maximum until a selection update or a test
        // changes it.
        if (ModeloControlador.Parametros.RpmMaximoP1.HasValue)
        {
            RpmMaximo = ModeloControlador.Parametros.RpmMaximoP1.Value;
        }

        Secoes.Clear();
        // Todas appears only with two or more sections; with one section Secoes holds just that
        // label, so ObterSecaoPeloIndice uses no offset.
        if (dispositivoControlando.Secoes.Count > 1)
        {
            Secoes.Add(StringsFertil.Todas);
        }

        switch (IdentidadeTipoControlador)
        {
            case IdentidadeTipoControladorFertil.Produto1Posicional:
            case IdentidadeTipoControladorFertil.Produto1Hidraulico:
            case IdentidadeTipoControladorFertil.Produto1PosicionalZalrevia:
            case IdentidadeTipoControladorFertil.Produto1HidraulicoZalrevia:
                for (int i = 0; i < dispositivoControlando.Secoes.Count; i++)
                {
                    // Labels are 1-based: device section 0 becomes StringsFertil.Secao followed by
                    // " 1".
                    string secaoName = StringsFertil.Secao + " " + (i + 1);
                    Secoes.Add(secaoName);
                }

                for (int i = 0; i < dispositivoControlando.Secoes.Count; i++)
                {
                    // Each key gets the section's stored P1 maximum, or 0 when it is unset; the
                    // label comes from Secoes, already filled above.
                    rpmsMaximosDictionary.Add(
                        GetStringNomeSecao(Produtos[0], ObterSecaoPeloIndice(i)),
                        ModeloControlador!
                            .ParametrosSecaoEditavel[i]
                            .RpmMaximoP1
                            .GetValueOrDefault(0)
                    );
                }

                qtdSecoesTemp = dispositivoControlando.Secoes.Count;
                // One product row with one configuration per section.
                configuracaoProdutoSecao = new ConfiguracaoControladorMotorPosicional[1][];
                configuracaoProdutoSecao[0] =
                    new ConfiguracaoControladorMotorPosicional[qtdSecoesTemp];
                rpmSetPointMaximoAnteriorProdutoSecao = new float[][] { new float[qtdSecoesTemp] };
                for (int indexSecao = 0; indexSecao < qtdSecoesTemp; indexSecao++)
                {
                    // Configurations are awaited one after another; a section with no theoretical
                    // component or no stored entry gets a new default configuration.
                    configuracaoProdutoSecao[0][indexSecao] = await ObterConfiguracaoSecaoProduto(0, indexSecao).WithSync();
                    rpmSetPointMaximoAnteriorProdutoSecao[0][indexSecao] =
                        configuracaoProdutoSecao[0][indexSecao].RpmSetPointMax;

                    // A null identity leaves the section out of the component map, so its status
                    // events are ignored.
                    IdentidadeComponente? componente =
                        ObterIdentidadeComponente(0, indexSecao);

                    if (componente != null)
                    {
                        stringIdentidadeComponenteDictionary[componente] =
                            GetStringNomeSecao(Produtos[0], ObterSecaoPeloIndice(indexSecao));
                    }
                }

                break;
            // The same steps as the one-product case, for products 0 and 1, with P2 maxima read
            // from RpmMaximoP2.
            case IdentidadeTipoControladorFertil.Produto2Posicional:
            case IdentidadeTipoControladorFertil.Produto2Hidraulico:
                for (int i = 0; i < dispositivoControlando.Secoes.Count; i++)
                {
                    string secaoName = StringsFertil.Secao + " " + (i + 1);
                    Secoes.Add(secaoName);
                }

                for (int i = 0; i < dispositivoControlando.Secoes.Count; i++)
                {
                    rpmsMaximosDictionary.Add(
                        GetStringNomeSecao(Produtos[0], ObterSecaoPeloIndice(i)),
                        ModeloControlador!
                            .ParametrosSecaoEditavel[i]
                            .RpmMaximoP1
                            .GetValueOrDefault(0)
                    );
                    rpmsMaximosDictionary.Add(
                        GetStringNomeSecao(Produtos[1], ObterSecaoPeloIndice(i)),
                        ModeloControlador!
                            .ParametrosSecaoEditavel[i]
                            .RpmMaximoP2
                            .GetValueOrDefault(0)
                    );
                }

                qtdSecoesTemp = dispositivoControlando.Secoes.Count;
                configuracaoProdutoSecao = new ConfiguracaoControladorMotorPosicional[2][];
                configuracaoProdutoSecao[0] =
                    new ConfiguracaoControladorMotorPosicional[qtdSecoesTemp];
                configuracaoProdutoSecao[1] =
                    new ConfiguracaoControladorMotorPosicional[qtdSecoesTemp];
                rpmSetPointMaximoAnteriorProdutoSecao = new float[][]
                {
                    new float[qtdSecoesTemp],
                    new float[qtdSecoesTemp],
                };
                for (int indexSecao = 0; indexSecao < qtdSecoesTemp; indexSecao++)
                {
                    configuracaoProdutoSecao[0][indexSecao] = await ObterConfiguracaoSecaoProduto(0, indexSecao).WithSync();
                    configuracaoProdutoSecao[1][indexSecao] = await ObterConfiguracaoSecaoProduto(1, indexSecao).WithSync();
                    rpmSetPointMaximoAnteriorProdutoSecao[0][indexSecao] =
                        configuracaoProdutoSecao[0][indexSecao].RpmSetPointMax;
                    rpmSetPointMaximoAnteriorProdutoSecao[1][indexSecao] =
                        configuracaoProdutoSecao[1][indexSecao].RpmSetPointMax;

                    IdentidadeComponente? componente =
                        ObterIdentidadeComponente(0, indexSecao);

                    if (componente != null)
                    {
                        stringIdentidadeComponenteDictionary[componente] =
                            GetStringNomeSecao(Produtos[0], ObterSecaoPeloIndice(indexSecao));
                    }

                    IdentidadeComponente? componente2 =
                        ObterIdentidadeComponente(1, indexSecao);

                    if (componente2 != null)
                    {
                        stringIdentidadeComponenteDictionary[componente2] =
                            GetStringNomeSecao(Produtos[1], ObterSecaoPeloIndice(indexSecao));
                    }
                }

                break;
            // The same steps again for products 0, 1 and 2, with P3 maxima read from RpmMaximoP3.
            case IdentidadeTipoControladorFertil.Produto3Posicional:
            case IdentidadeTipoControladorFertil.Produto3Hidraulico:
                for (int i = 0; i < dispositivoControlando.Secoes.Count; i++)
                {
                    string secaoName = StringsFertil.Secao + " " + (i + 1);
                    Secoes.Add(secaoName);
                }

                for (int i = 0; i < dispositivoControlando.Secoes.Count; i++)
                {
                    rpmsMaximosDictionary.Add(
                        GetStringNomeSecao(Produtos[0], ObterSecaoPeloIndice(i)),
                        ModeloControlador!
                            .ParametrosSecaoEditavel[i]
                            .RpmMaximoP1
                            .GetValueOrDefault(0)
                    );
                    rpmsMaximosDictionary.Add(
                        GetStringNomeSecao(Produtos[1], ObterSecaoPeloIndice(i)),
                        ModeloControlador!
                            .ParametrosSecaoEditavel[i]
                            .RpmMaximoP2
                            .GetValueOrDefault(0)
                    );
                    rpmsMaximosDictionary.Add(
                        GetStringNomeSecao(Produtos[2], ObterSecaoPeloIndice(i)),
                        ModeloControlador!
                            .ParametrosSecaoEditavel[i]
                            .RpmMaximoP3
                            .GetValueOrDefault(0)
                    );
                }

                qtdSecoesTemp = dispositivoControlando.Secoes.Count;
                configuracaoProdutoSecao = new ConfiguracaoControladorMotorPosicional[3][];
                configuracaoProdutoSecao[0] =
                    new ConfiguracaoControladorMotorPosicional[qtdSecoesTemp];
                configuracaoProdutoSecao[1] =
                    new ConfiguracaoControladorMotorPosicional[qtdSecoesTemp];
                configuracaoProdutoSecao[2] =
                    new ConfiguracaoControladorMotorPosicional[qtdSecoesTemp];
                rpmSetPointMaximoAnteriorProdutoSecao = new float[][]
                {
                    new float[qtdSecoesTemp],
                    new float[qtdSecoesTemp],
                    new float[qtdSecoesTemp],
                };
                for (int indexSecao = 0; indexSecao < qtdSecoesTemp; indexSecao++)
                {
                    configuracaoProdutoSecao[0][indexSecao] = await ObterConfiguracaoSecaoProduto(0, indexSecao).WithSync();
                    configuracaoProdutoSecao[1][indexSecao] = await ObterConfiguracaoSecaoProduto(1, indexSecao).WithSync();
                    configuracaoProdutoSecao[2][indexSecao] = await ObterConfiguracaoSecaoProduto(2, indexSecao).WithSync();
                    rpmSetPointMaximoAnteriorProdutoSecao[0][indexSecao] =
                        configuracaoProdutoSecao[0][indexSecao].RpmSetPointMax;
                    rpmSetPointMaximoAnteriorProdutoSecao[1][indexSecao] =
                        configuracaoProdutoSecao[1][indexSecao].RpmSetPointMax;
                    rpmSetPointMaximoAnteriorProdutoSecao[2][indexSecao] =
                        configuracaoProdutoSecao[2][indexSecao].RpmSetPointMax;

                    IdentidadeComponente? componente =
                        ObterIdentidadeComponente(0, indexSecao);

                    if (componente != null)
                    {
                        stringIdentidadeComponenteDictionary[componente] =
                            GetStringNomeSecao(Produtos[0], ObterSecaoPeloIndice(indexSecao));
                    }

                    IdentidadeComponente? componente2 =
                        ObterIdentidadeComponente(1, indexSecao);

                    if (componente2 != null)
                    {
                        stringIdentidadeComponenteDictionary[componente2] =
                            GetStringNomeSecao(Produtos[1], ObterSecaoPeloIndice(indexSecao));
                    }

                    IdentidadeComponente? componente3 =
                        ObterIdentidadeComponente(2, indexSecao);

                    if (componente3 != null)
                    {
                        stringIdentidadeComponenteDictionary[componente3] =
                            GetStringNomeSecao(Produtos[2], ObterSecaoPeloIndice(indexSecao));
                    }
                }

                break;
        }
    }

    /// <summary>
    /// With Todas first the label sits one position later. Example: Secoes [Todas, Secao 1, Secao
    /// 2] and index 0 give Secoes[1]. First throws InvalidOperationException when Secoes is empty.
    /// </summary>
    private string ObterSecaoPeloIndice(int indice)
    {
        return Secoes.First() == StringsFertil.Todas ? Secoes[indice + 1] : Secoes[indice];
    }

    /// <summary>
    /// Product index 0, 1 or 2 picks ComponenteTeorico0, ComponenteTeorico2 or ComponenteTeorico4
    /// of the section; any other index, including -1 from a failed IndexOf, gives null.
    /// </summary>
    private IdentidadeComponente? ObterIdentidadeComponente(int indexProduto, int indexSecao)
    {
        return indexProduto switch
        {
            0 => ModeloControlador!.DispositivoControlando!.SecoesComponente[indexSecao].ComponenteTeorico0.IdentidadeComponente,
            1 => ModeloControlador!.DispositivoControlando!.SecoesComponente[indexSecao].ComponenteTeorico2.IdentidadeComponente,
            2 => ModeloControlador!.DispositivoControlando!.SecoesComponente[indexSecao].ComponenteTeorico4.IdentidadeComponente,
            _ => null,
        };
    }

    /// <summary>
    /// The same product mapping as ObterIdentidadeComponente, returning the theoretical identity
    /// instead of the component identity.
    /// </summary>
    private IdentidadeComponenteTeorico? ObterIdentidadeComponenteTeorico(
        int indexProduto,
        int indexSecao
    )
    {
        return indexProduto switch
        {
            0 => ModeloControlador!.DispositivoControlando!.SecoesComponente[indexSecao].ComponenteTeorico0.Identidade,
            1 => ModeloControlador!.DispositivoControlando!.SecoesComponente[indexSecao].ComponenteTeorico2.Identidade,
            2 => ModeloControlador!.DispositivoControlando!.SecoesComponente[indexSecao].ComponenteTeorico4.Identidade,
            _ => null,
        };
    }

    /// <summary>
    /// Stored configuration of the product and section motor. A new one when the section has no
    /// theoretical component or the registry holds none for it.
    /// </summary>
    private async Task<ConfiguracaoControladorMotorPosicional> ObterConfiguracaoSecaoProduto(int indexProduto, int indexSecao)
    {
        IdentidadeComponenteTeorico? identidade = ObterIdentidadeComponenteTeorico(indexProduto, indexSecao);
        if (identidade is null)
            return new();
        var resultado = await Bus.Send(new ObterControladorMotorPosicionalTeorico(SessaoDoDispositivo.Identidade.IdentidadeDispositivo, identidade));
        // A failed result and a null Configuracao both yield a new configuration, so callers
        // always get an object to write RpmSetPointMax into.
        return resultado.TryGetValue(out var teorico, out _) ? teorico.Configuracao ?? new() : new();
    }

    /// <summary>
    /// Starts a test on the current selection unless one is already marked running. It resets the
    /// shown values, records the selection for the stop, commands the motors at TempoCalibracao rpm
    /// and, only when the bus returns no warning, starts the timer and marks the test running.
    /// </summary>
    private async Task IniciarTesteRpm()
    {
        if (TesteInicializado)
        {
            return;
        }

        RpmMaximo = 0;
        RpmAtual = 0;
        foiSalvo = false;
        selecaoTeste = (ProdutoSelecionado, SecaoSelecionada, IndiceSecaoSelecionada);

        // These four positional values are the same group that registered the positional status
        // handler in OnRunStarting.
        if (IdentidadeTipoControlador is IdentidadeTipoControladorFertil.Produto1Posicional or IdentidadeTipoControladorFertil.Produto2Posicional or IdentidadeTipoControladorFertil.Produto3Posicional or IdentidadeTipoControladorFertil.Produto1PosicionalZalrevia)
        {
            // The command runs off the UI context, and the next step returns to it before the
            // dialog and property changes.
            AvisosControladorMotorPosicional avisoPosicional =
                await AlterarComandoControladorPosicional(TempoCalibracao).NoSync();
            await ContextSwitcher.SwitchTo(SynchronizationContext);
            // On a warning the timer is not started and TesteInicializado stays false, so the test
            // can be started again.
            if (avisoPosicional is not AvisosControladorMotorPosicional.Nenhum)
            {
                await MessageDialog.ShowAsync(
                    StringsFertil.ErroAlterandoComandoMotor,
                    StringsFertil.Erro
                );
                return;
            }
        }

        // The hydraulic group matches the one that registered the hydraulic status handler.
        if (IdentidadeTipoControlador is IdentidadeTipoControladorFertil.Produto1Hidraulico or IdentidadeTipoControladorFertil.Produto2Hidraulico or IdentidadeTipoControladorFertil.Produto3Hidraulico or IdentidadeTipoControladorFertil.Produto1HidraulicoZalrevia)
        {
            AvisosControladorMotor avisoHidraulico =
                await AlterarComandoControladorHidraulico(TempoCalibracao).NoSync();
            await ContextSwitcher.SwitchTo(SynchronizationContext);
            if (avisoHidraulico is not AvisosControladorMotor.Nenhum)
            {
                await MessageDialog.ShowAsync(
                    StringsFertil.ErroAlterandoComandoMotor,
                    StringsFertil.Erro
                );
                return;
            }
        }

        timerTestRpm.Start();
        // Posted, so TesteInicializado turns true only after this method yields; until then status
        // events do not raise the per-key maxima.
        SynchronizationContext.Post(_ => { TesteInicializado = true; }, null);

        EventoTesteInicializado?.Invoke(this, EventArgs.Empty);
        // Restarted last, so the one-second guard in the status handlers counts from after the
        // motors were commanded.
        timeElapsed.Restart();
    }

    /// <summary>
    /// Manual stop: a zero command to the motors the test started, then the timer and stopwatch
    /// are stopped. It does nothing when no test is marked as running.
    /// </summary>
    private async Task PararTesteRpm()
    {
        if (!TesteInicializado)
        {
            return;
        }

        // The stop goes to the motors the test started, so a selection changed meanwhile is put
        // back first.
        (ProdutoSelecionado, SecaoSelecionada, IndiceSecaoSelecionada) = selecaoTeste;

        if (IdentidadeTipoControlador is IdentidadeTipoControladorFertil.Produto1Posicional or IdentidadeTipoControladorFertil.Produto2Posicional or IdentidadeTipoControladorFertil.Produto3Posicional or IdentidadeTipoControladorFertil.Produto1PosicionalZalrevia)
        {
            // A value of 0 makes the command method send the empty command and leave the stored
            // maxima as they are.
            await AlterarComandoControladorPosicional(0).NoSync();
        }

        if (IdentidadeTipoControlador is IdentidadeTipoControladorFertil.Produto1Hidraulico or IdentidadeTipoControladorFertil.Produto2Hidraulico or IdentidadeTipoControladorFertil.Produto3Hidraulico or IdentidadeTipoControladorFertil.Produto1HidraulicoZalrevia)
        {
            await AlterarComandoControladorHidraulico(0).NoSync();
        }

        // Stopping the timer keeps its Elapsed handler from ending the already stopped test.
        timerTestRpm.Stop();
        SynchronizationContext.Post(_ => { TesteInicializado = false; }, null);

        // A stopped stopwatch keeps its elapsed time, so the one-second check in the status
        // handlers still passes for readings that come later.
        timeElapsed.Stop();
    }

    /// <summary>
    /// Runs when TempoCalibracao elapses, on a thread-pool thread, since System.Timers.Timer raises
    /// Elapsed there without a synchronizing object. It freezes the timing, marks the test finished
    /// with saving enabled, and sends the zero command. Being async void, it catches every failure
    /// and shows it in a dialog.
    /// </summary>
    private async void TimerTestRpmElapsed(object? sender, ElapsedEventArgs e)
    {
        try
        {
            timeElapsed.Stop();

            timerTestRpm.Stop();
            // The stop goes to the motors the test started, so a selection changed meanwhile is
            // put back first, on the UI context.
            await ContextSwitcher.SwitchTo(SynchronizationContext);
            (ProdutoSelecionado, SecaoSelecionada, IndiceSecaoSelecionada) = selecaoTeste;
            // The flag changes are posted, and the zero command follows without waiting for them.
            SynchronizationContext.Post(_ =>
            {
                TesteInicializado = false;
                IsSaveEnabled = true;
            }, null);

            if (IdentidadeTipoControlador is IdentidadeTipoControladorFertil.Produto1Posicional or IdentidadeTipoControladorFertil.Produto2Posicional or IdentidadeTipoControladorFertil.Produto3Posicional or IdentidadeTipoControladorFertil.Produto1PosicionalZalrevia)
            {
                // A warning from the zero command is shown after returning to the UI context; the
                // test stays marked finished either way.
                AvisosControladorMotorPosicional avisoPosicional = await AlterarComandoControladorPosicional(0).NoSync();
                if (avisoPosicional is not AvisosControladorMotorPosicional.Nenhum)
                {
                    await ContextSwitcher.SwitchTo(SynchronizationContext);
                    await MessageDialog.ShowAsync(
                        StringsFertil.ErroAlterandoComandoMotor,
                        StringsFertil.Erro
                    );
                }
            }

            if (IdentidadeTipoControlador is IdentidadeTipoControladorFertil.Produto1Hidraulico or IdentidadeTipoControladorFertil.Produto2Hidraulico or IdentidadeTipoControladorFertil.Produto3Hidraulico or IdentidadeTipoControladorFertil.Produto1HidraulicoZalrevia)
            {
                AvisosControladorMotor avisoHidraulico = await AlterarComandoControladorHidraulico(0).NoSync();
                if (avisoHidraulico is not AvisosControladorMotor.Nenhum)
                {
                    await ContextSwitcher.SwitchTo(SynchronizationContext);
                    await MessageDialog.ShowAsync(
                        StringsFertil.ErroAlterandoComandoMotor,
                        StringsFertil.Erro
                    );
                }
            }
        }
        catch (Exception expt)
        {
            // The dialog needs the UI context, and this handler may be on a pool thread when the
            // exception is thrown.
            await ContextSwitcher.SwitchTo(SynchronizationContext);
            await MessageDialog.ShowAsync(expt.Message);
        }
    }

    /// <summary>
    /// Writes the measured maxima into the controller's section parameters and motor
    /// configurations, saves the controller configuration, then sends the motor configurations of
    /// the selected product. Nothing happens without a session, a controller, a controlling device
    /// and at least one section.
    /// </summary>
    private async Task FuncaoSalvar()
    {
        try
        {
            if (SessaoDoDispositivo is not null &&
                ModeloControlador != null &&
                ModeloControlador.DispositivoControlando is { } dispositivoControlando &&
                Secoes.Count > 0)
            {
                // For product 0, every section's parameter and configuration gets its key's
                // maximum; keys missing from the dictionary are skipped.
                if (Produtos.Count >= 1)
                {
                    for (int i = 0; i < dispositivoControlando.Secoes.Count; i++)
                    {
                        string secaoName = GetStringNomeSecao(Produtos[0], ObterSecaoPeloIndice(i));
                        if (rpmsMaximosDictionary.TryGetValue(secaoName, out float rpmsMaximo))
                        {
                            ModeloControlador.ParametrosSecaoEditavel[i].RpmMaximoP1 = rpmsMaximo;
                            configuracaoProdutoSecao[0][i].RpmSetPointMax = rpmsMaximo;
                        }
                    }
                }

                // For products 1 and 2, the parameter of every section is updated, but the motor
                // configuration only for the selected section, or for every section when Todas is
                // selected.
                if (Produtos.Count >= 2)
                {
                    for (int i = 0; i < dispositivoControlando.Secoes.Count; i++)
                    {
                        string secaoName = GetStringNomeSecao(Produtos[1], ObterSecaoPeloIndice(i));
                        // The selected section's device index: with "Todas" first, the selected
                        // index shifted down by one.
                        int indexSecao = (Secoes.First() == StringsFertil.Todas ? IndiceSecaoSelecionada - 1 : IndiceSecaoSelecionada);
                        if (rpmsMaximosDictionary.TryGetValue(secaoName, out float rpmsMaximo))
                        {
                            ModeloControlador.ParametrosSecaoEditavel[i].RpmMaximoP2 = rpmsMaximo;
                            if (SecaoSelecionada.Equals(
                                    StringsFertil.Todas,
                                    StringComparison.CurrentCultureIgnoreCase
                                ) || indexSecao == i)
                            {
                                configuracaoProdutoSecao[1][i].RpmSetPointMax = rpmsMaximo;
                            }
                        }
                    }
                }

                if (Produtos.Count >= 3)
                {
                    for (int i = 0; i < dispositivoControlando.Secoes.Count; i++)
                    {
                        string secaoName = GetStringNomeSecao(Produtos[2], ObterSecaoPeloIndice(i));
                        int indexSecao = Secoes.First() == StringsFertil.Todas ? IndiceSecaoSelecionada - 1 : IndiceSecaoSelecionada;
                        if (rpmsMaximosDictionary.TryGetValue(secaoName, out float rpmsMaximo))
                        {
                            ModeloControlador.ParametrosSecaoEditavel[i].RpmMaximoP3 = rpmsMaximo;
                            if (SecaoSelecionada.Equals(
                                    StringsFertil.Todas,
                                    StringComparison.CurrentCultureIgnoreCase
                                ) || indexSecao == i)
                            {
                                configuracaoProdutoSecao[2][i].RpmSetPointMax = rpmsMaximo;
                            }
                        }
                    }
                }

                // Controller-level maxima are the largest per-section values; Max over float?
                // skips nulls and returns null only when every section's value is null.
                ModeloControlador.ParametrosEditaveis.RpmMaximoP1 = ModeloControlador.ParametrosSecaoEditavel.Max(x => x.RpmMaximoP1);
                ModeloControlador.ParametrosEditaveis.RpmMaximoP2 = ModeloControlador.ParametrosSecaoEditavel.Max(x => x.RpmMaximoP2);
                ModeloControlador.ParametrosEditaveis.RpmMaximoP3 = ModeloControlador.ParametrosSecaoEditavel.Max(x => x.RpmMaximoP3);
                // When this save fails, an error is shown and no motor configuration is sent.
                bool resposta = await ModeloControlador.SalvarConfiguracao().WithSync();

                if (!resposta)
                {
                    await ContextSwitcher.SwitchTo(SynchronizationContext);
                    await MessageDialog.ShowAsync(
                        StringsFertil.ErroSalvandoConfiguracoes,
                        StringsFertil.Erro
                    );
                    return;
                }

                // sucesso stays false unless the sends below report Nenhum; a null result, from a
                // missing session or a default identity, counts as failure.
                bool sucesso = false;
                if (!SecaoSelecionada.Equals(
                        StringsFertil.Todas,
                        StringComparison.CurrentCultureIgnoreCase
                    ))
                {
                    // Example: Secoes [Todas, Secao 1, Secao 2] with index 2 selected gives device
                    // section 1.
                    int indexSecao = Secoes.First() == StringsFertil.Todas ? IndiceSecaoSelecionada - 1 : IndiceSecaoSelecionada;
                    AvisosControladorMotorPosicionalTeorico? avisosControladorSecaoPosicionalTeorica1 = await SalvarConfiguracaoMotorTeorico(
                        Produtos.IndexOf(ProdutoSelecionado),
                        indexSecao
                    ).WithSync();

                    sucesso = avisosControladorSecaoPosicionalTeorica1.HasValue && avisosControladorSecaoPosicionalTeorica1 is AvisosControladorMotorPosicionalTeorico.Nenhum;

                    AvisosControladorMotorPosicional? avisosControladorSecaoPosicional1 = await
                        SalvarConfiguracaoMotor(
                            Produtos.IndexOf(ProdutoSelecionado),
                            indexSecao
                        ).WithSync();

                    sucesso = avisosControladorSecaoPosicional1.HasValue && avisosControladorSecaoPosicional1 is AvisosControladorMotorPosicional.Nenhum;
                }
                else
                {

                    //Para todos
                    for (int indexSecao = 0; indexSecao < Secoes.Count - 1; indexSecao++)
                    {
                        // The loop bound Secoes.Count - 1 leaves out Todas: with 3 sections Count
                        // is 4, so sections 0 to 2 are sent, each theoretical configuration before
                        // the motor configuration.
                        AvisosControladorMotorPosicionalTeorico? avisosControladorSecaoPosicionalTeorica = await SalvarConfiguracaoMotorTeorico(
                            Produtos.IndexOf(ProdutoSelecionado),
                            indexSecao
                        ).WithSync();

                        // Any failure clears sucesso and stops the loop, so the set-point line is
                        // shown only when every section was configured.
                        sucesso = avisosControladorSecaoPosicionalTeorica.HasValue && avisosControladorSecaoPosicionalTeorica is AvisosControladorMotorPosicionalTeorico.Nenhum;
                        if (!sucesso) break;


                        AvisosControladorMotorPosicional? avisosControladorSecaoPosicional = await
                            SalvarConfiguracaoMotor(
                                Produtos.IndexOf(ProdutoSelecionado),
                                indexSecao
                            ).WithSync();

                        sucesso = avisosControladorSecaoPosicional.HasValue && avisosControladorSecaoPosicional is AvisosControladorMotorPosicional.Nenhum;
                        if (!sucesso) break;
                    }
                }
                // After success, PreencherIdentidadeSecoes reloads the maxima from the saved
                // parameters and configurations; the selected index is restored afterwards because
                // Secoes was rebuilt.
                if (sucesso)
                {
                    IsSaveEnabled = false;
                    foiSalvo = true;
                    int indexSelect = IndiceSecaoSelecionada;
                    await PreencherIdentidadeSecoes().WithSync();
                    IndiceSecaoSelecionada = indexSelect;

                    alterouRpmMaximo = false;
                }

                // The controller save is reported on every path that gets here, and the set-point
                // line is added only when the motor configurations succeeded.
                await ContextSwitcher.SwitchTo(SynchronizationContext);
                string setPointConfigurado = "\n" + StringsFertil.SetPointControladorMotorConfigurado;
                await MessageDialog.ShowAsync(
                    StringsFertil.ConfiguracoesSalvas
                        + (sucesso ? setPointConfigurado : string.Empty),
                    StringsFertil.Sucesso
                );
            }
        }
        catch (Exception ex)
        {

            // Retornar para thread com contexto de sincronização
            // Essa linha garante que o messageDialog.ShowAsync será executado na thread correta
            await ContextSwitcher.SwitchTo(SynchronizationContext);
            await MessageDialog.ShowAsync(ex.Message);
        }
    }

    /// <summary>
    /// Sends configuracaoProdutoSecao[product][section] to the theoretical motor controller. It
    /// returns null when there is no session or the identity is null or equal to a
    /// default-constructed one, and FuncaoSalvar counts that null as failure.
    /// </summary>
    private async Task<AvisosControladorMotorPosicionalTeorico?> SalvarConfiguracaoMotorTeorico(int indexProduto, int indexSecao)
    {
        IdentidadeComponenteTeorico? identidadeComponenteTeorico = ObterIdentidadeComponenteTeorico(
            indexProduto,
            indexSecao
        );

        if (SessaoDoDispositivo is not null &&
            identidadeComponenteTeorico is not null &&
            identidadeComponenteTeorico != new IdentidadeComponenteTeorico())
        {
            // The configuration array is indexed directly, so both indices must lie inside the
            // arrays built by the last load.
            return await Bus.Send(new ConfigurarControladorMotorPosicionalTeorico(
                SessaoDoDispositivo.Identidade.IdentidadeDispositivo,
                identidadeComponenteTeorico,
                configuracaoProdutoSecao[indexProduto][indexSecao],
                null
            )).NoSync();
        }

        return null;
    }


    /// <summary>
    /// Sends the same configuration entry to the positional motor component itself, with the same
    /// null result when there is no session or no usable identity.
    /// </summary>
    private async Task<AvisosControladorMotorPosicional?> SalvarConfiguracaoMotor(int indexProduto, int indexSecao)
    {
        IdentidadeComponente? identidadeComponente = ObterIdentidadeComponente(
            indexProduto,
            indexSecao
        );

        if (SessaoDoDispositivo is not null &&
                identidadeComponente is not null &&
                identidadeComponente != new IdentidadeComponente())
        {
            return await
            Bus.Send(new ConfigurarControladorMotorPosicional(
                SessaoDoDispositivo.Identidade.IdentidadeDispositivo,
                identidadeComponente,
                configuracaoProdutoSecao[indexProduto][indexSecao]
            ))
            .NoSync();
        }
        return null;
    }

    /// <summary>
    /// Commands the selected positional motors at rpm, where 0 means the empty command. Before each
    /// command, the motor's RpmSetPointMax is overwritten with TempoCalibracao and sent to it.
    /// Returns the last warning, or Generico if no component was commanded.
    /// </summary>
    private async Task<AvisosControladorMotorPosicional>
        AlterarComandoControladorPosicional(float rpm)
    {
        // Requires.NotNull throws when the controller has no controlling device, before anything
        // is sent.
        Requires.NotNull(ModeloControlador!.DispositivoControlando, "ModeloControlador!.DispositivoControlando");
        AvisosControladorMotorPosicional aviso = AvisosControladorMotorPosicional.Generico;
        // Without a session or sections, nothing is sent and Generico is returned, which
        // IniciarTesteRpm reports as an error.
        if (SessaoDoDispositivo is null || Secoes.Count == 0)
        {
            return aviso;
        }

        // With Todas, every device section of the selected product is commanded in turn, and aviso
        // ends as the warning of the last section that had a component.
        if (SecaoSelecionada == StringsFertil.Todas)
        {
            for (int i = 0; i < ModeloControlador.DispositivoControlando.Secoes.Count; i++)
            {
                // IndexOf gives -1 for a name not in Produtos; then no component is found and
                // nothing is sent for that section.
                int indexProduto = Produtos.IndexOf(ProdutoSelecionado);
                string secaoName = GetStringNomeSecao(ProdutoSelecionado, ObterSecaoPeloIndice(i));
                IdentidadeComponente? componente = ObterIdentidadeComponente(indexProduto, i);
                if (componente != null)
                {
                    // The set-point is written into the stored configuration and sent to the motor
                    // before the rpm command.
                    configuracaoProdutoSecao[indexProduto][i].RpmSetPointMax = TempoCalibracao;
                    await SalvarConfiguracaoMotor(indexProduto, i).WithSync();
                    alterouRpmMaximo = true;
                    aviso = await Bus.Send(new AlterarComandoControladorMotorPosicional(
                        SessaoDoDispositivo.Identidade.IdentidadeDispositivo,
                        componente,
                        rpm > 0
                            ? new ComandoControladorMotorPosicional(rpm)
                            : new ComandoControladorMotorPosicional()
                        ), CancellationToken.None).NoSync();
                }

                // On a start (rpm above 0) the key's maximum is reset, so the status events record
                // a fresh peak; a stop leaves it.
                if (rpm > 0 && rpmsMaximosDictionary.ContainsKey(secaoName))
                {
                    rpmsMaximosDictionary[secaoName] = 0;
                }
            }
        }
        else
        {
            // The single-section path uses the selected label for the key and the shifted index
            // for the device section.
            int indexProduto = Produtos.IndexOf(ProdutoSelecionado);
            string secaoName = GetStringNomeSecao(ProdutoSelecionado, SecaoSelecionada);
            int indexSecao = Secoes.First() == StringsFertil.Todas ? IndiceSecaoSelecionada - 1 : IndiceSecaoSelecionada;
            IdentidadeComponente? componente = ObterIdentidadeComponente(
                indexProduto,
                indexSecao
            );
            if (componente != null)
            {
                configuracaoProdutoSecao[indexProduto][indexSecao].RpmSetPointMax = TempoCalibracao;
                await SalvarConfiguracaoMotor(indexProduto, indexSecao).WithSync();
                alterouRpmMaximo = true;
                aviso = await Bus.Send(new AlterarComandoControladorMotorPosicional(
                    SessaoDoDispositivo.Identidade.IdentidadeDispositivo,
                    componente,
                    rpm > 0
                        ? new ComandoControladorMotorPosicional(rpm)
                        : new ComandoControladorMotorPosicional()
                    ), CancellationToken.None).NoSync();
            }

            if (rpm > 0 && rpmsMaximosDictionary.ContainsKey(secaoName))
            {
                rpmsMaximosDictionary[secaoName] = 0;
            }
        }

        return aviso;
    }

    /// <summary>
    /// Hydraulic counterpart of the positional command, with the same selection rules, maxima reset
    /// and Generico result when nothing is sent, but without the set-point write or the device
    /// check.
    /// </summary>
    private async Task<AvisosControladorMotor>
        AlterarComandoControladorHidraulico(float rpm)
    {
        AvisosControladorMotor aviso = AvisosControladorMotor.Generico;
        if (SessaoDoDispositivo is null || Secoes.Count == 0)
        {
            return aviso;
        }

        if (SecaoSelecionada == StringsFertil.Todas)
        {
            for (int i = 0; i < ModeloControlador!.DispositivoControlando!.Secoes.Count; i++)
            {
                string secaoName = GetStringNomeSecao(ProdutoSelecionado, ObterSecaoPeloIndice(i));
                IdentidadeComponente? componente = ObterIdentidadeComponente(
                    Produtos.IndexOf(ProdutoSelecionado),
                    i
                );
                if (componente != null)
                {
                    aviso = await Bus.Send(new AlterarComandoControladorMotor(
                        SessaoDoDispositivo.Identidade.IdentidadeDispositivo,
                        componente,
                        rpm > 0
                            ? new ComandoControladorMotor(rpm)
                            : new ComandoControladorMotor()
                        ), CancellationToken.None).NoSync();
                }

                if (rpm > 0 && rpmsMaximosDictionary.ContainsKey(secaoName))
                {
                    rpmsMaximosDictionary[secaoName] = 0;
                }
            }
        }
        else
        {
            string secaoName = GetStringNomeSecao(ProdutoSelecionado, SecaoSelecionada);
            int indexSecao = Secoes.First() == StringsFertil.Todas
                ? IndiceSecaoSelecionada - 1
                : IndiceSecaoSelecionada;
            IdentidadeComponente? componente = ObterIdentidadeComponente(
                Produtos.IndexOf(ProdutoSelecionado),
                indexSecao
            );
            if (componente != null)
            {
                aviso = await Bus.Send(new AlterarComandoControladorMotor(
                    SessaoDoDispositivo.Identidade.IdentidadeDispositivo,
                    componente,
                    rpm > 0
                        ? new ComandoControladorMotor(rpm)
                        : new ComandoControladorMotor()
                    ), CancellationToken.None).NoSync();
            }

            if (rpm > 0 && rpmsMaximosDictionary.ContainsKey(secaoName))
            {
                rpmsMaximosDictionary[secaoName] = 0;
            }
        }

        return aviso;
    }
    /// <summary>
    /// Handles status of positional motors: drops components not mapped at load, raises RpmMaximo
    /// after the first second, records the latest reading, updates RpmAtual and raises the key's
    /// stored maximum while a test runs.
    /// </summary>
    private async Task FuncaoEventoStatusControladorMotorPosicionalAlterado(
        StatusControladorMotorPosicionalAlterado notification,
        CancellationToken cancellationToken
    )
    {
        if (!stringIdentidadeComponenteDictionary.TryGetValue(
                notification.IdentidadeComponente,
                out string? secaoName
            ))
        {
            return;
        }

        await ContextSwitcher.SwitchTo(SynchronizationContext);
        // Example: a reading of 300 at 0.5 s leaves RpmMaximo as it is; the same reading at 1.2 s
        // sets it to 300 when it is higher.
        if (RpmMaximo < notification.StatusControladorMotorPosicional.RotacoesPorMinutoFiltrado && timeElapsed.Elapsed.TotalSeconds > 1)
        {
            RpmMaximo = notification.StatusControladorMotorPosicional.RotacoesPorMinutoFiltrado;
        }

        rpmsAtualDictionary[secaoName] = notification
            .StatusControladorMotorPosicional
            .RotacoesPorMinutoFiltrado;
        // The maximum covers every key, not just the selection: readings of 8 and 4 give RpmAtual
        // 0, while 120 and 95 give 120.
        float maiorRpmTemporaria = rpmsAtualDictionary.Max(x => x.Value);
        RpmAtual = maiorRpmTemporaria >= 10 ? maiorRpmTemporaria : 0;
        // A mapped component without a maxima key has no stored maximum to raise.
        if (!rpmsMaximosDictionary.TryGetValue(secaoName, out float oldValue))
        {
            return;
        }

        // The stored maximum only increases, and only while a test runs, so readings between tests
        // leave it as it is.
        if (oldValue < notification.StatusControladorMotorPosicional.RotacoesPorMinutoFiltrado && TesteInicializado)
        {
            rpmsMaximosDictionary[secaoName] =
                notification
                    .StatusControladorMotorPosicional
                    .RotacoesPorMinutoFiltrado;
        }
    }

    /// <summary>
    /// Shared key: product name, a hyphen, then the section label; for example "A" and "B" give
    /// "A-B".
    /// </summary>
    private string GetStringNomeSecao(string produtoSelecionado, string secaoSelecionada) => produtoSelecionado + "-" + secaoSelecionada;

    /// <summary>
    /// Hydraulic counterpart of the positional status handler, with the same steps applied to
    /// StatusControladorMotor readings.
    /// </summary>
    private async Task FuncaoEventoStatusControladorMotorHidraulicoAlterado(StatusControladorMotorAlterado notification, CancellationToken cancellationToken)
    {
        if (!stringIdentidadeComponenteDictionary.TryGetValue(
                notification.IdentidadeComponente,
                out string? secaoName
            ))
        {
            return;
        }

        await ContextSwitcher.SwitchTo(SynchronizationContext);
        if (RpmMaximo < notification.StatusControladorMotor.RotacoesPorMinutoFiltrado && timeElapsed.Elapsed.TotalSeconds > 1)
        {
            RpmMaximo = notification.StatusControladorMotor.RotacoesPorMinutoFiltrado;
        }

        rpmsAtualDictionary[secaoName] = notification
            .StatusControladorMotor
            .RotacoesPorMinutoFiltrado;
        float maiorRpmTemporaria = rpmsAtualDictionary.Max(x => x.Value);
        RpmAtual = maiorRpmTemporaria >= 10 ? maiorRpmTemporaria : 0;
        if (!rpmsMaximosDictionary.TryGetValue(secaoName, out float oldValue))
        {
            return;
        }

        if (oldValue < notification.StatusControladorMotor.RotacoesPorMinutoFiltrado && TesteInicializado)
        {
            rpmsMaximosDictionary[secaoName] =
                notification
                    .StatusControladorMotor
                    .RotacoesPorMinutoFiltrado;
        }
    }
}
