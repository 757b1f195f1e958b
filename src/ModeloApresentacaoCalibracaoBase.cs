/*
 * Runs a fertilizer-controller calibration screen. It builds one Calibracao per section and
 * product from the controller's parameters, drives motors through the abstract ComandarMotor and
 * follows their progress from status reports passed to AtualizarStatusDoMotor. It collects weighed
 * samples, then writes the resulting kg per turn back to the controller and saves it.
 * OnRunStarting has to come first, because it sets ModeloControlador, which the clearing routine
 * needs to rebuild the calibration list and the combos. A test run starts in
 * FuncaoComandoIniciarColeta, is watched by timerCheckpoint, and ends in CalibracaoFinalizada or
 * FuncaoComandoInterromperColeta, while calibracoes, CalibracaoSelecionada and
 * ModoTesteTodasAsSecoes are the state every command and AtribuirPermicoesDeTela read.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using System.Text;
using System.Threading;
using System.Windows.Input;

using Solribex.Framework.Aplicacao.Messaging;
using Solribex.Maquina.Cadastro.ModeloAplicacao;
using Solribex.Maquina.Cadastro.ServicoAplicacao.DominioControlador.ModuloFertil.Alarmes;
using Solribex.Maquina.Cadastro.ServicoAplicacao.DominioControlador.ModuloFertil.TiposControlador;
using Solribex.Maquina.Cadastro.ServicoAplicacao.DominioOperacao.ApontamentosAlarmeResumido;
using Solribex.Maquina.Controladores.ControladorFertil.ModeloApresentacao.Cadastro;
using Solribex.Maquina.Mensagens.ModuloControlador.DispositivosControlando.Dados;
using Solribex.Maquina.Mensagens.ModuloEmbarcado.Componentes.Dados;
using Solribex.Maquina.Mensagens.ModuloOperacao.ApontamentosAlarmeResumido.Dados;
using Solribex.Mathematics.Model.Dimensions.Time;
using Solribex.Mathematics.Model.TimeDate;
using Solribex.Presentation.View;
using Solribex.Validation;

namespace Solribex.Maquina.Controladores.ControladorFertil.ModeloApresentacao;

/// <summary>
/// Classe base para o modelo de calibração, isola apenas a classe <see cref="ModeloApresentacaoCalibracao"/>,
/// assim para criar um novo tipo de controlador fertil deve se copiar esse modelo e adaptar para a nova necessidade.
/// </summary>
public abstract partial class ModeloApresentacaoCalibracaoBase
    : ModeloApresentacaoBase<ModeloControladorFertil>, IDisposable
{
    #region Atributos

    /// <summary>
    /// Per section and product working state: the motor to drive, the target turns and rpm, the
    /// weights collected so far and two flags the watchdog timer and the status handler use to
    /// decide when a run is over or has failed.
    /// </summary>
    protected sealed class Calibracao
    {
        /// <summary>
        /// Fills in defaults so later math never sees a zero divisor: a missing current calibration
        /// becomes 0.2 kg per turn, and zero turns or zero rpm become 100.
        /// </summary>
        public Calibracao(
            string nomeProduto,
            string nomeSecao,
            IdentidadeComponente? idComponente,
            float? calibracaoAtual,
            int voltasCalibracao,
            float rpmCalibracao)
        {
            NomeProduto = nomeProduto;
            NomeSecao = nomeSecao;
            // An identity equal to a freshly constructed IdentidadeComponente is stored as null,
            // so later checks treat that section and product as having no motor to command.
            IdentidadeComponente = idComponente == new IdentidadeComponente() ? null : idComponente;
            CalibracaoAtualKgPorVolta = calibracaoAtual ?? 0.2f;
            TotalDeGirosParaCalibracao = voltasCalibracao != 0 ? voltasCalibracao : 100;
            RpmDeCalibracao = rpmCalibracao != 0 ? rpmCalibracao : 100;
        }

        /// <summary>
        /// Nome do produto, uma seção pode ter mais de um produto para calibrar.
        /// </summary>
        public string NomeProduto { get; init; }

        /// <summary>
        /// Nome da seção.
        /// </summary>
        public string NomeSecao { get; init; }

        /// <summary>
        /// Null here makes the single-section start fail and counts as a failure in the
        /// all-sections start, without sending any command to a motor.
        /// </summary>
        public IdentidadeComponente? IdentidadeComponente { get; set; }

        /// <summary>
        /// Always non-zero after construction, which keeps PesoMedioPorVolta from dividing by zero.
        /// </summary>
        public int TotalDeGirosParaCalibracao { get; private set; }

        public float RpmDeCalibracao { get; }

        /// <summary>
        /// Last rpm reported for this motor by AtualizarStatusDoMotor.
        /// </summary>
        public float RpmReal { get; set; }

        /// <summary>
        /// Each entry is one weighing for this section; in all-sections mode it is that section's
        /// equal share of the total weighed.
        /// </summary>
        public ObservableCollection<float> PesosColetados { get; } = [];

        /// <summary>
        /// With no weights, falls back to what the current calibration predicts for one full run.
        /// Example: 0.2 kg per turn times 100 turns gives 20 kg; weights of 19 and 21 also average
        /// to 20.
        /// </summary>
        public float PesoMedioColetado
        {
            get => PesosColetados?.DefaultIfEmpty(CalibracaoAtualKgPorVolta * TotalDeGirosParaCalibracao).Average() ?? 0;
        }

        /// <summary>
        /// Mean weight divided by the target turns. Example: 20 kg over 100 turns gives 0.2 kg per
        /// turn, the value saved for the section.
        /// </summary>
        public float PesoMedioPorVolta
        {
            get => PesoMedioColetado / TotalDeGirosParaCalibracao;
        }

        public int QuantidadeDePesosColetados
        {
            get => PesosColetados?.Count ?? 0;
        }

        /// <summary>
        /// Starts as the controller's stored calibration, or 0.2 when none is stored, and feeds the
        /// fallback in PesoMedioColetado.
        /// </summary>
        public float CalibracaoAtualKgPorVolta { get; set; }

        /// <summary>
        /// True from the moment a start command is sent until the status handler sees the run
        /// finish or the run is stopped or fails.
        /// </summary>
        public bool MotorEmCalibracao { get; set; }

        /// <summary>
        /// Watchdog mark: set when the motor is commanded and again on each timer tick, cleared by
        /// a status above 10 rpm. A mark still set on the next tick means the motor did not
        /// respond.
        /// </summary>
        public bool AguardandoStatusDoMotor { get; set; }
    }

    /// <summary>
    /// Holds the subscription returned by RegisterEventHandler; created anew in each OnRunStarting.
    /// </summary>
    private DisposableContainer? disposable;
    private ICommand mostrarPopupSairSemSalvar;
    private ICommand comandoLimpar;
    private ICommand comandoIniciarCalibracao;
    private ICommand comandoPararTesteFertilPeso;
    private ICommand mostrarPopupColetaFinalizada;
    private ICommand comandoAdicionarPesoColetado;
    private ICommand comandoSalvarNovaCalibracao;
    private ICommand comandoResetarBarraDeProgresso;
    /// <summary>
    /// Backs TesteEmAndamento; its setter also recomputes the screen permissions.
    /// </summary>
    private bool testeEmAndamento = false;
    private string textoStatusDoTeste = StringsFertil.NaoIniciado;
    /// <summary>
    /// Count of runs that reached CalibracaoFinalizada since the last clear, despite the text-like
    /// name.
    /// </summary>
    private int textoQtdTestesRealizados;
    private float pesoColetado;
    private float pesoMedioColetado;
    private string produtoSelecionado = string.Empty;
    private string secaoSelecionada = string.Empty;
    /// <summary>
    /// Subtracted from the motor's reported total turns to get the turns done in the current run.
    /// </summary>
    private uint giroInicialDoMotor;
    private uint giroAtualDoMotor;
    private float rpmDeCalibracao;
    private float rpmReal;
    private float calibracaoAtualEmKgPorVolta;
    /// <summary>
    /// One entry per section and product, added section by section, so with two products the order
    /// is section 1 product 1, section 1 product 2, section 2 product 1 and so on.
    /// </summary>
    private List<Calibracao> calibracoes = [];
    private Calibracao? calibracaoSelecionada = null;
    private int totalDeGirosParaCalibracao;
    /// <summary>
    /// Taken from the controller in OnRunStarting and mapped to the number of products in
    /// InicializarPropriedades.
    /// </summary>
    private IdentidadeTipoControladorFertil identidadeTipoControladorFertil;
    private int qtdProdutosUsados;
    /// <summary>
    /// Null until the first start or weight entry decides between one section and all sections; it
    /// then stays fixed until everything is cleared.
    /// </summary>
    private bool? modoTesteTodasAsSecoes = null;
    private bool secaoNaoCalibrada = false;
    private bool permitidoSalvar = false;
    private bool permitidoIniciarTesteCalibracao;
    private bool permitidoAlterarProdutoSelecionado = true;
    private bool permitidoAlterarSecaoSelecionada = true;
    private bool permitidoAdicionarPesoColetado = false;
    private bool permitidoEscreverPesoColetado = true;
    private string? textoInserirPesoColetado;
    private ModeloControladorFertil? modeloControlador;
    /// <summary>
    /// Set on the first start or weight entry after a clear; the saved alarm reports the seconds
    /// elapsed since then.
    /// </summary>
    private DateTime? dateTimeInicioDaCalibracao = null;
    /// <summary>
    /// Both the first delay and the period of the watchdog timer, set to 3 seconds on every clear.
    /// </summary>
    private TimeSpan tempoLimiteMotorParado;

    /// <summary>
    /// Timer responsável por verificar a cada x segundos a existência de dados
    /// de eventos do motor encaminhados pelo dispositivo acessando, esse evento é necessário para verificar o status do motor
    /// após os comandos de iniciar ou finalizar o teste de calibração.
    /// </summary>
    private Timer timerCheckpoint;

    #endregion

    /// <summary>
    /// Creates the watchdog timer stopped and wires every command to its handler; nothing touches
    /// the controller until OnRunStarting.
    /// </summary>
    protected ModeloApresentacaoCalibracaoBase(
        Bus bus,
        NavigationController navigationController,
        MessageDialog messageDialog,
        SynchronizationContext synchronizationContext)
        : base(bus, messageDialog, synchronizationContext, navigationController)
    {
        // The timer fires on a thread-pool thread, so Send marshals the check onto the UI context
        // and waits for it, keeping calibracoes and the bound properties on one thread.
        timerCheckpoint = new Timer(_ => SynchronizationContext.Send(VerificarCheckpointDeEventoDoMotor, null));

        ComandoIniciarCalibracao = new SynchronizedCommand(FuncaoComandoIniciarColeta);
        ComandoPararTesteFertilPeso = new SynchronizedCommand(FuncaoComandoInterromperColeta);
        // Placeholder that does nothing; the public setter lets the view put in the command that
        // actually shows the finished popup.
        MostrarPopupColetaFinalizada = new SynchronizedCommand(() => { });
        ComandoAdicionarPesoColetado = new SynchronizedCommand(FuncaoComandoAdicionarPesoColetado);
        ComandoSalvarNovaCalibracao = new SynchronizedCommand(FuncaoComandoSalvarCalibracao);
        ComandoResetarBarraDeProgresso = new SynchronizedCommand(FuncaoComandoResetarBarraDeProgresso);
        ComandoLimpar = new SynchronizedCommand(FuncaoComandoLimparTudo);
        // Back navigation goes through the unsaved-weights check rather than leaving directly.
        ComandoVoltarVerificandoAlteracoes = new SynchronizedCommand(VoltarOuConfirmarAlteracoesNaoSalvas);
        // Placeholder that does nothing until the view sets the command that asks about leaving
        // without saving.
        MostrarPopupSairSemSalvar = new SynchronizedCommand(() => { });
    }

    #region Propriedades

    /// <summary>
    /// Bound back action; OnRunStarting also runs it to leave when the controller type is not
    /// supported.
    /// </summary>
    public ICommand ComandoVoltarVerificandoAlteracoes { get; }

    public ICommand MostrarPopupSairSemSalvar
    {
        get => mostrarPopupSairSemSalvar;
        set
        {
            if (Equals(mostrarPopupSairSemSalvar, value)) return;
            mostrarPopupSairSemSalvar = value;
            OnPropertyChanged();
        }
    }

    public ICommand ComandoLimpar
    {
        get => comandoLimpar;
        private set
        {
            if (Equals(comandoLimpar, value)) return;
            comandoLimpar = value;
            OnPropertyChanged();
        }
    }

    public ICommand ComandoIniciarCalibracao
    {
        get => comandoIniciarCalibracao;
        private set
        {
            if (Equals(comandoIniciarCalibracao, value)) return;
            comandoIniciarCalibracao = value;
            OnPropertyChanged();
        }
    }

    public ICommand ComandoPararTesteFertilPeso
    {
        get => comandoPararTesteFertilPeso;
        private set
        {
            if (Equals(comandoPararTesteFertilPeso, value)) return;
            comandoPararTesteFertilPeso = value;
            OnPropertyChanged();
        }
    }

    public ICommand MostrarPopupColetaFinalizada
    {
        get => mostrarPopupColetaFinalizada;
        set
        {
            if (Equals(mostrarPopupColetaFinalizada, value)) return;
            mostrarPopupColetaFinalizada = value;
            OnPropertyChanged();
        }
    }

    public ICommand ComandoAdicionarPesoColetado
    {
        get => comandoAdicionarPesoColetado;
        private set
        {
            if (Equals(comandoAdicionarPesoColetado, value)) return;
            comandoAdicionarPesoColetado = value;
            OnPropertyChanged();
        }
    }

    public ICommand ComandoSalvarNovaCalibracao
    {
        get => comandoSalvarNovaCalibracao;
        private set
        {
            if (Equals(comandoSalvarNovaCalibracao, value)) return;
            comandoSalvarNovaCalibracao = value;
            OnPropertyChanged();
        }
    }

    public ICommand ComandoResetarBarraDeProgresso
    {
        get => comandoResetarBarraDeProgresso;
        private set
        {
            if (Equals(comandoResetarBarraDeProgresso, value)) return;
            comandoResetarBarraDeProgresso = value;
            OnPropertyChanged();
        }
    }

    /// <summary>
    /// The permissions are recomputed before the change notification, so the view sees consistent
    /// enablement when it reacts to this property.
    /// </summary>
    public bool TesteEmAndamento
    {
        get => testeEmAndamento;
        set
        {
            if (testeEmAndamento == value) return;
            testeEmAndamento = value;
            OnTesteEmAndamentoChanged();
            OnPropertyChanged();
        }
    }

    public string TextoStatusDoTeste
    {
        get => textoStatusDoTeste;
        set
        {
            if (string.Equals(textoStatusDoTeste, value, StringComparison.Ordinal)) return;
            textoStatusDoTeste = value;
            OnPropertyChanged();
        }
    }

    /// <summary>
    /// Number of finished runs, incremented by CalibracaoFinalizada and reset to 0 on clear.
    /// </summary>
    public int TextoQtdTestesRealizados
    {
        get => textoQtdTestesRealizados;
        set
        {
            if (textoQtdTestesRealizados == value) return;
            textoQtdTestesRealizados = value;
            OnPropertyChanged();
        }
    }

    /// <summary>
    /// Peso coletado em kilogramas.
    /// </summary>
    public float PesoColetado
    {
        get => pesoColetado;
        set
        {
            if (pesoColetado == value) return;
            pesoColetado = value;
            OnPesoColetadoChanged();
            OnPropertyChanged();
        }
    }

    public float PesoMedioColetado
    {
        get => pesoMedioColetado;
        set
        {
            if (pesoMedioColetado == value) return;
            pesoMedioColetado = value;
            OnPropertyChanged();
        }
    }

    /// <summary>
    /// Retorna o nome do produto selecionado na combobox.
    /// </summary>
    public string ProdutoSelecionado
    {
        get => produtoSelecionado;
        set
        {
            if (string.Equals(produtoSelecionado, value, StringComparison.Ordinal)) return;
            produtoSelecionado = value;
            OnProdutoSelecionadoChanged();
            OnPropertyChanged();
        }
    }

    /// <summary>
    /// Retorna o nome da seção selecionada na combobox.
    /// </summary>
    public string SecaoSelecionada
    {
        get => secaoSelecionada;
        set
        {
            if (string.Equals(secaoSelecionada, value, StringComparison.Ordinal)) return;
            secaoSelecionada = value;
            OnSecaoSelecionadaChanged();
            OnPropertyChanged();
        }
    }

    /// <summary>
    /// Turn count the motor reported at the start of a run; GiroAtualDoMotor is measured from it.
    /// </summary>
    public uint GiroInicialDoMotor
    {
        get => giroInicialDoMotor;
        set
        {
            if (giroInicialDoMotor == value) return;
            giroInicialDoMotor = value;
            OnPropertyChanged();
        }
    }

    /// <summary>
    /// Turns done in the current run, shown as progress; CalibracaoFinalizada sets it to the target
    /// so the bar reads full.
    /// </summary>
    public uint GiroAtualDoMotor
    {
        get => giroAtualDoMotor;
        set
        {
            if (giroAtualDoMotor == value) return;
            giroAtualDoMotor = value;
            OnPropertyChanged();
        }
    }

    public float RpmDeCalibracao
    {
        get => rpmDeCalibracao;
        set
        {
            if (rpmDeCalibracao == value) return;
            rpmDeCalibracao = value;
            OnPropertyChanged();
        }
    }

    /// <summary>
    /// Shown rpm; readings below 10 are shown as 0.
    /// </summary>
    public float RpmReal
    {
        get => rpmReal;
        private set
        {
            if (rpmReal == value) return;
            rpmReal = value;
            OnPropertyChanged();
        }
    }

    public float CalibracaoAtualEmKgPorVolta
    {
        get => calibracaoAtualEmKgPorVolta;
        set
        {
            if (calibracaoAtualEmKgPorVolta == value) return;
            calibracaoAtualEmKgPorVolta = value;
            OnPropertyChanged();
        }
    }

    public ObservableCollection<string> ItensComboProdutos { get; } = [];

    public ObservableCollection<string> ItensComboSecoes { get; } = [];

    /// <summary>
    /// Weight history for the list, keyed by collection number with the newest first.
    /// </summary>
    public ObservableCollection<KeyValuePair<int, float>> ItensColetados { get; } = [];

    /// <summary>
    /// Progress bar maximum, taken from the selected calibration or 100 when none is selected.
    /// </summary>
    public int TotalDeGirosParaCalibracao
    {
        get => totalDeGirosParaCalibracao;
        set
        {
            if (totalDeGirosParaCalibracao == value) return;
            totalDeGirosParaCalibracao = value;
            OnPropertyChanged();
        }
    }

    /// <summary>
    /// Define se a seção não calibrada aparece na interface com um aviso
    /// destacado, usado para exibir quando uma seção informa 0 ou não foi informada.
    /// </summary>
    public bool SecaoNaoCalibrada
    {
        get => secaoNaoCalibrada;
        set
        {
            if (secaoNaoCalibrada == value) return;
            secaoNaoCalibrada = value;
            OnPropertyChanged();
        }
    }

    /// <summary>
    /// Computed in AtribuirPermicoesDeTela; the save command checks it again before writing
    /// anything.
    /// </summary>
    public bool PermitidoSalvar
    {
        get => permitidoSalvar;
        set
        {
            if (permitidoSalvar == value) return;
            permitidoSalvar = value;
            OnPropertyChanged();
        }
    }

    public bool PermitidoIniciarTesteCalibracao
    {
        get => permitidoIniciarTesteCalibracao;
        set
        {
            if (permitidoIniciarTesteCalibracao == value) return;
            permitidoIniciarTesteCalibracao = value;
            OnPropertyChanged();
        }
    }

    public bool PermitidoAlterarProdutoSelecionado
    {
        get => permitidoAlterarProdutoSelecionado;
        set
        {
            if (permitidoAlterarProdutoSelecionado == value) return;
            permitidoAlterarProdutoSelecionado = value;
            OnPropertyChanged();
        }
    }

    public bool PermitidoAlterarSecaoSelecionada
    {
        get => permitidoAlterarSecaoSelecionada;
        set
        {
            if (permitidoAlterarSecaoSelecionada == value) return;
            permitidoAlterarSecaoSelecionada = value;
            OnPropertyChanged();
        }
    }

    public bool PermitidoAdicionarPesoColetado
    {
        get => permitidoAdicionarPesoColetado;
        set
        {
            if (permitidoAdicionarPesoColetado == value) return;
            permitidoAdicionarPesoColetado = value;
            OnPropertyChanged();
        }
    }

    public bool PermitidoEscreverPesoColetado
    {
        get => permitidoEscreverPesoColetado;
        set
        {
            if (permitidoEscreverPesoColetado == value) return;
            permitidoEscreverPesoColetado = value;
            OnPropertyChanged();
        }
    }

    /// <summary>
    /// Retorna se é para testar todas as seções diferente de definir até obter o valor desejado.
    /// </summary>
    public bool? ModoTesteTodasAsSecoes
    {
        get => modoTesteTodasAsSecoes;
        set
        {
            if (modoTesteTodasAsSecoes == value) return;
            modoTesteTodasAsSecoes = value;
            OnModoTesteTodasAsSecoesChanged();
            OnPropertyChanged();
        }
    }

    public string? TextoInserirPesoColetado
    {
        get => textoInserirPesoColetado;
        set
        {
            if (string.Equals(textoInserirPesoColetado, value, StringComparison.Ordinal)) return;
            textoInserirPesoColetado = value;
            OnPropertyChanged();
        }
    }

    /// <summary>
    /// Set once in OnRunStarting; most helpers require it to be non-null and fail otherwise.
    /// </summary>
    protected ModeloControladorFertil? ModeloControlador
    {
        get => modeloControlador;
        set
        {
            if (Equals(modeloControlador, value)) return;
            modeloControlador = value;
            OnPropertyChanged();
        }
    }

    /// <summary>
    /// Compared by reference, so setting the same instance again raises no notification.
    /// </summary>
    protected Calibracao? CalibracaoSelecionada
    {
        get => calibracaoSelecionada;
        private set
        {
            if (calibracaoSelecionada == value) return;

            calibracaoSelecionada = value;
            OnPropertyChanged();
        }
    }

    #endregion

    #region Métodos

    /// <summary>
    /// Any collected weight in any section or product counts as unsaved work and shows the
    /// leave-without-saving popup; otherwise the screen goes back directly.
    /// </summary>
    public void VoltarOuConfirmarAlteracoesNaoSalvas()
    {
        if (calibracoes.Any(c => c.QuantidadeDePesosColetados > 0))
        {
            MostrarPopupSairSemSalvar.Execute(null);
        }
        else
        {
            ComandoVoltar.Execute(null);
        }
    }

    /// <summary>
    /// Returns the subscription to motor events for this controller type; OnRunStarting treats null
    /// as an unsupported type and leaves the screen.
    /// </summary>
    protected abstract IDisposable? RegisterEventHandler();

    /// <summary>
    /// Returns whether the command was accepted; the stop calls in this class pass 0 rpm, 0 turns
    /// and pararMotor true.
    /// </summary>
    protected abstract Task<bool> ComandarMotor(
        IdentidadeComponente idComponente,
        float rpm, int voltas,
        bool pararMotor = false);

    /// <summary>
    /// Stops and releases the watchdog timer and the event subscription after the base cleanup.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
        base.Dispose(disposing);
        timerCheckpoint.Dispose();
        disposable?.Dispose();
    }

    /// <summary>
    /// The model and its type must be set before FuncaoComandoLimparTudo, because building the
    /// calibrations reads both. The container exists before registering so the returned
    /// subscription can be added to it.
    /// </summary>
    protected override async Task OnRunStarting(ModeloControladorFertil input)
    {
        ModeloControlador = input;
        identidadeTipoControladorFertil = ModeloControlador.Identidade;

        disposable = new DisposableContainer();

        FuncaoComandoLimparTudo();

        var resultado = RegisterEventHandler();

        // No subscription means this controller type cannot run the test; the user is alerted and
        // sent back, and the container stays empty.
        if (resultado == null)
        {
            await MessageDialog.ShowAsync(
                StringsFertil.TipoDeControladorInvalidoParaTesteDeCalibracao,
                eventLevel: EventLevel.Alert).WithSync();

            ComandoVoltarVerificandoAlteracoes.Execute(null);
            return;
        }

        disposable.Add(resultado);
    }

    /// <summary>
    /// Releases the timer and subscription when the run finishes, before the base finishing logic.
    /// </summary>
    protected override Task OnRunFinishing()
    {
        Dispose(true);
        disposable?.Dispose();
        return base.OnRunFinishing();
    }

    /// <summary>
    /// Matches the report to a calibration by component identity and ignores it when there is none
    /// or no test is running. For the selected section it updates progress and ends that motor when
    /// its turns reach the target or it has stopped (below 10 rpm and below 1 of power); for other
    /// sections only the stopped condition ends it. Once no calibration is running or waiting, the
    /// run is finished.
    /// </summary>
    protected async Task AtualizarStatusDoMotor(float rpm, uint totalDeVoltas, IdentidadeComponente idComponente, float potencia)
    {
        var calibracao = calibracoes.FirstOrDefault(c => c.IdentidadeComponente == idComponente);

        if (idComponente == default || calibracao == null || TesteEmAndamento == false) return;

        calibracao.RpmReal = rpm;

        // A status above 10 rpm proves the motor is responding, which clears the watchdog mark for
        // the next timer tick.
        if (rpm > 10) calibracao.AguardandoStatusDoMotor = false;

        if (idComponente == calibracaoSelecionada?.IdentidadeComponente)
        {
            // Turns in this run are the reported total minus the start count. Example: start 500,
            // report 560 gives 60 turns.
            GiroAtualDoMotor = totalDeVoltas - GiroInicialDoMotor;
            RpmReal = rpm < 10 ? 0 : rpm;

            if (GiroAtualDoMotor >= calibracaoSelecionada.TotalDeGirosParaCalibracao || (rpm < 10 && potencia < 1))
            {
                calibracao.MotorEmCalibracao = false;
                calibracao.AguardandoStatusDoMotor = false;
            }
        }
        else if (rpm < 10 && potencia < 1)
        {
            calibracao.MotorEmCalibracao = false;
            calibracao.AguardandoStatusDoMotor = false;
        }

        // Sections that were never commanded have both flags false, so only the commanded motors
        // decide when the run ends.
        if (calibracoes.All(c => c.MotorEmCalibracao == false && c.AguardandoStatusDoMotor == false))
        {
            await CalibracaoFinalizada().WithSync();
        }
    }

    /// <summary>
    /// Stops the watchdog first so no late tick reports a failure, then shows the bar full, counts
    /// the run, clears the running state and raises the finished popup. Needs a selected
    /// calibration.
    /// </summary>
    protected async Task CalibracaoFinalizada()
    {
        Requires.NotNull(calibracaoSelecionada, nameof(calibracaoSelecionada));

        timerCheckpoint.Change(Timeout.Infinite, Timeout.Infinite);

        RpmReal = 0;
        GiroAtualDoMotor = (uint)calibracaoSelecionada.TotalDeGirosParaCalibracao;
        TextoStatusDoTeste = StringsFertil.TesteFinalizado;
        TextoQtdTestesRealizados += 1;
        TesteEmAndamento = false;

        MostrarPopupColetaFinalizada.Execute(null);
    }

    #endregion

    #region Funções

    /// <summary>
    /// Order matters: calibrations are rebuilt first, the combos are filled from them, selection
    /// follows the combos, and permissions come last because they read all of these.
    /// </summary>
    private void FuncaoComandoLimparTudo()
    {
        InicializarPropriedades();
        PopularComboBoxProdutosSecoes();
        AlterarCalibracaoSelecionada();
        AtribuirPermicoesDeTela();
    }

    /// <summary>
    /// Resets the run state and rebuilds calibracoes from the controller. Unknown controller types
    /// map to 0 products, which leaves the list empty and so the combos too.
    /// </summary>
    private void InicializarPropriedades()
    {
        Requires.NotNull(ModeloControlador, nameof(ModeloControlador));

        tempoLimiteMotorParado = TimeSpan.FromSeconds(3);

        TesteEmAndamento = false;
        TextoStatusDoTeste = StringsFertil.NaoIniciado;
        ModoTesteTodasAsSecoes = null;
        dateTimeInicioDaCalibracao = null;
        PesoMedioColetado = 0;
        PesoColetado = 0;
        TextoQtdTestesRealizados = 0;
        GiroAtualDoMotor = 0;
        ItensColetados.Clear();

        qtdProdutosUsados = identidadeTipoControladorFertil switch
        {
            IdentidadeTipoControladorFertil.Produto1Hidraulico or
            IdentidadeTipoControladorFertil.Produto1HidraulicoZalrevia or
            IdentidadeTipoControladorFertil.Produto1Posicional or
            IdentidadeTipoControladorFertil.Produto1PosicionalZalrevia => 1,
            IdentidadeTipoControladorFertil.Produto2Hidraulico or
            IdentidadeTipoControladorFertil.Produto2Posicional => 2,
            IdentidadeTipoControladorFertil.Produto3Hidraulico or
            IdentidadeTipoControladorFertil.Produto3Posicional => 3,
            _ => 0
        };

        calibracoes.Clear();

        // Sections outer and products inner sets the list order that PopularComboBoxProdutosSecoes
        // and the product index mapping depend on.
        for (var i = 0; i < ModeloControlador.DispositivoControlando.Secoes.Count; i++)
        {
            for (var j = 0; j < qtdProdutosUsados; j++)
            {
                var nomeSecao = GerarNomeSecao(i);
                var nomeProduto = ObterOuGerarNomeProduto(j);
                var idComponenteTeorico = ObterDoControladorIdentidadeComponenteTeorico(j, i);
                var calibracao = ObterDoControladorParametroCalibracao(j, i);

                // Missing per-product values default to 100 turns and 100 rpm; the Calibracao
                // constructor also turns 0 into 100.
                var voltasCalibracao = j switch
                {
                    0 => ModeloControlador.Parametros.VoltasCalibracaoP1 ?? 100,
                    1 => ModeloControlador.Parametros.VoltasCalibracaoP2 ?? 100,
                    2 => ModeloControlador.Parametros.VoltasCalibracaoP3 ?? 100,
                    _ => 100,
                };

                var rpmCalibracao = j switch
                {
                    0 => ModeloControlador.Parametros.RpmCalibracaoP1 ?? 100,
                    1 => ModeloControlador.Parametros.RpmCalibracaoP2 ?? 100,
                    2 => ModeloControlador.Parametros.RpmCalibracaoP3 ?? 100,
                    _ => 100,
                };

                calibracoes.Add(new Calibracao(
                    nomeProduto,
                    nomeSecao,
                    idComponenteTeorico,
                    calibracao,
                    voltasCalibracao,
                    rpmCalibracao));
            }
        }
    }

    /// <summary>
    /// Products and sections are listed once each in the order they first appear in calibracoes.
    /// The all-sections entry goes first only when there is more than one section.
    /// </summary>
    private void PopularComboBoxProdutosSecoes()
    {
        ItensComboSecoes.Clear();
        ItensComboProdutos.Clear();

        foreach (var produto in calibracoes.Select(c => c.NomeProduto).Distinct())
        {
            ItensComboProdutos.Add(produto);
        }

        var itensSecoes = calibracoes.Select(c => c.NomeSecao)
            .Distinct()
            .ToList();

        if (itensSecoes.Count > 1) ItensComboSecoes.Add(StringsFertil.TodasAsSecoes);

        foreach (var secao in itensSecoes)
        {
            ItensComboSecoes.Add(secao);
        }

        // With no sections, or a controller type that maps to 0 products, both combos stay empty
        // and nothing is selected. When there are several sections, "all sections" is selected
        // by default.
        if (ItensComboSecoes.Count == 0 || ItensComboProdutos.Count == 0) return;
        // Selecting the section and then the product triggers their change handlers, which
        // re-select the calibration.
        SecaoSelecionada = ItensComboSecoes[0];
        ProdutoSelecionado = ItensComboProdutos[0];
    }

    /// <summary>
    /// Puts the bar back to an empty, not-started state sized for the selected calibration, or for
    /// 100 turns when none is selected.
    /// </summary>
    private void FuncaoComandoResetarBarraDeProgresso()
    {
        TotalDeGirosParaCalibracao = calibracaoSelecionada?.TotalDeGirosParaCalibracao ?? 100;
        TextoStatusDoTeste = StringsFertil.NaoIniciado;
        GiroAtualDoMotor = 0;
    }

    /// <summary>
    /// Maps product 0, 1 and 2 to the section's ComponenteTeorico0, ComponenteTeorico2 and
    /// ComponenteTeorico4 identities; any other index gives null, meaning no motor.
    /// </summary>
    private IdentidadeComponente? ObterDoControladorIdentidadeComponenteTeorico(int indexProduto, int indexSecao)
    {
        Requires.NotNull(ModeloControlador, nameof(ModeloControlador));

        return indexProduto switch
        {
            0 => ModeloControlador.DispositivoControlando.SecoesComponente[indexSecao].ComponenteTeorico0.IdentidadeComponente,
            1 => ModeloControlador.DispositivoControlando.SecoesComponente[indexSecao].ComponenteTeorico2.IdentidadeComponente,
            2 => ModeloControlador.DispositivoControlando.SecoesComponente[indexSecao].ComponenteTeorico4.IdentidadeComponente,
            _ => null
        };
    }

    /// <summary>
    /// Reads the section's stored kg per turn for product 0, 1 or 2; null leads the Calibracao
    /// constructor to use 0.2.
    /// </summary>
    private float? ObterDoControladorParametroCalibracao(int indexProduto, int indexSecao)
    {
        Requires.NotNull(ModeloControlador, nameof(ModeloControlador));

        return indexProduto switch
        {
            0 => ModeloControlador.ParametrosSecaoEditavel[indexSecao].CalibracaoP1,
            1 => ModeloControlador.ParametrosSecaoEditavel[indexSecao].CalibracaoP2,
            2 => ModeloControlador.ParametrosSecaoEditavel[indexSecao].CalibracaoP3,
            _ => null
        };
    }

    /// <summary>
    /// Writes the section's measured kg per turn into the section parameters and sets the
    /// product-wide parameter to the mean over that product's sections. The product slot is the
    /// position of its name in the product combo.
    /// </summary>
    private void SetarCalibracaoNoParametrosSecaoEditavelNoControlador(Calibracao calibracao)
    {
        Requires.NotNull(ModeloControlador, nameof(ModeloControlador));

        var indexComboProduto = ObterIndiceComboProduto(calibracao.NomeProduto);
        var indexSecao = ObterIndiceSecao(calibracao.NomeSecao);
        // The product-wide value is the mean of the per-section kg per turn for the product.
        // Example: 0.1 and 0.12 give 0.11.
        var mediaCalibracao = calibracoes
            .Where(c => c.NomeProduto == calibracao.NomeProduto)
            .Average(c => c.PesoMedioPorVolta);

        switch (indexComboProduto)
        {
            case 0:
                ModeloControlador.ParametrosSecaoEditavel[indexSecao].CalibracaoP1 = calibracao.PesoMedioPorVolta;
                ModeloControlador.ParametrosEditaveis.CalibracaoP1 = mediaCalibracao;
                break;
            case 1:
                ModeloControlador.ParametrosSecaoEditavel[indexSecao].CalibracaoP2 = calibracao.PesoMedioPorVolta;
                ModeloControlador.ParametrosEditaveis.CalibracaoP2 = mediaCalibracao;
                break;
            case 2:
                ModeloControlador.ParametrosSecaoEditavel[indexSecao].CalibracaoP3 = calibracao.PesoMedioPorVolta;
                ModeloControlador.ParametrosEditaveis.CalibracaoP3 = mediaCalibracao;
                break;
        }
    }

    /// <summary>
    /// Index within the combo items; -1 when the name is not listed.
    /// </summary>
    private int ObterIndiceComboProduto(string nomeItemProduto) => ItensComboProdutos.IndexOf(nomeItemProduto);

    private int ObterIndiceComboSecao(string nomeItemSecao) => ItensComboSecoes.IndexOf(nomeItemSecao);

    /// <summary>
    /// Converts a combo position to a section index by skipping the leading all-sections entry.
    /// Example: with items all, Secao 1, Secao 2, Secao 3, Secao 2 is at 2 and gives section index
    /// 1.
    /// </summary>
    private int ObterIndiceSecao(string nomeItemSecao)
    {
        var indice = ObterIndiceComboSecao(nomeItemSecao);
        return indice - (ItensComboSecoes[0] == StringsFertil.TodasAsSecoes ? 1 : 0);
    }

    /// <summary>
    /// One-based label. Example: index 0 gives the Secao text followed by 1.
    /// </summary>
    private string GerarNomeSecao(int indexSecao) => $"{StringsFertil.Secao} {indexSecao + 1}";

    /// <summary>
    /// Uses the configured product name, or a fixed label per product when none is set; indexes
    /// above 2 give an empty name.
    /// </summary>
    private string ObterOuGerarNomeProduto(int indexProduto)
    {
        Requires.NotNull(ModeloControlador, nameof(ModeloControlador));

        return indexProduto switch
        {
            0 => ModeloControlador.Parametros.NomeProdutoP1 ?? StringsFertil.ApresentacaoVelocidadeSimuladaProduto1,
            1 => ModeloControlador.Parametros.NomeProdutoP2 ?? StringsFertil.ApresentacaoVelocidadeSimuladaProduto2,
            2 => ModeloControlador.Parametros.NomeProdutoP3 ?? StringsFertil.ApresentacaoVelocidadeSimuladaProduto3,
            _ => string.Empty,
        };
    }

    /// <summary>
    /// Ignored while a run is in progress. It fixes the start time and mode on first use, blocks
    /// starting all sections in single-section mode, commands the motors, and only on success arms
    /// the watchdog and marks the run as started.
    /// </summary>
    private async Task FuncaoComandoIniciarColeta()
    {
        if (TesteEmAndamento) return;

        VerificarOuSetarDataHoraInicialDaCalibracao();
        SetarModoTesteUmaSecaoOuTodas();

        AlterarCalibracaoSelecionada();

        if (ModoTesteTodasAsSecoes == false && SecaoSelecionada.Equals(StringsFertil.TodasAsSecoes, StringComparison.CurrentCultureIgnoreCase))
        {
            await MessageDialog.ShowAsync(
                StringsFertil.ProibidoIniciarTesteTodasSecoers,
                StringsFertil.FalhaExecutarTodasSecoesTitulo,
                eventLevel: EventLevel.Alert).WithSync();

            return;
        }

        PesoColetado = 0;

        // Clears leftover watchdog marks from earlier runs so only the motors commanded now are
        // watched.
        foreach (var calibracao in calibracoes)
        {
            calibracao.AguardandoStatusDoMotor = false;
        }

        if (await ComandarMotorDoProdutoSecaoSelecionados().WithSync() == false)
        {
            // On failure every flag is cleared so a later status report cannot finish a run that
            // never started.
            foreach (var c in calibracoes) { c.MotorEmCalibracao = false; c.AguardandoStatusDoMotor = false; }
            var compositMensagemUmaSecao = CompositeFormat.Parse(StringsFertil.FalhaExecutarSecaoConteudo);

            var parametrosMensagemUmaSecao = new object[]
            {
                calibracaoSelecionada?.NomeSecao ?? string.Empty,
                calibracaoSelecionada?.NomeProduto ?? string.Empty
            };

            var mensagem = ModoTesteTodasAsSecoes == true
                ? StringsFertil.FalhaExecutarTodasSecoesConteudo
                : string.Format(CultureInfo.CurrentCulture, compositMensagemUmaSecao, parametrosMensagemUmaSecao);

            var titulo = ModoTesteTodasAsSecoes == true
                ? StringsFertil.FalhaExecutarTodasSecoesTitulo
                : StringsFertil.FalhaExecutarSecaoTitulo;

            await MessageDialog.ShowAsync(
                mensagem,
                titulo,
                eventLevel: EventLevel.Alert).WithSync();

            return;
        }

        // First check after 3 seconds and then every 3 seconds; a commanded motor must report
        // above 10 rpm within each interval.
        timerCheckpoint.Change(tempoLimiteMotorParado, tempoLimiteMotorParado);
        TextoStatusDoTeste = StringsFertil.TesteEmAndamento;
        TesteEmAndamento = true;
        AtribuirPermicoesDeTela();
    }

    /// <summary>
    /// Timer callback, sent every tempoLimiteMotorParado from a thread-pool thread to the UI
    /// context. It works as a two-tick watchdog: each tick marks running motors as waiting, and a
    /// status above 10 rpm clears the mark. A motor still marked on the next tick is treated as
    /// failed, and the whole run is interrupted.
    /// </summary>
    private void VerificarCheckpointDeEventoDoMotor(object? state)
    {
        var calibracao = calibracoes.FirstOrDefault(c => c.MotorEmCalibracao && c.AguardandoStatusDoMotor);

        if (calibracao != null)
        {
            FuncaoComandoInterromperColeta().Forget();

            MessageDialog.ShowAsync(
                string.Format(
                    CultureInfo.CurrentCulture,
                    CompositeFormat.Parse(StringsFertil.FalhaExecutarSecaoConteudo),
                    calibracao.NomeSecao,
                    calibracao.NomeProduto),
                StringsFertil.FalhaExecutarSecaoTitulo,
                eventLevel: EventLevel.Alert).Forget();
            return;
        }

        foreach (var c in calibracoes.Where(c => c.MotorEmCalibracao))
        {
            c.AguardandoStatusDoMotor = true;
        }
    }

    /// <summary>
    /// Stops the watchdog, clears every flag and sends a stop to every calibration that has a
    /// motor, not only the selected one. The &amp;= keeps sending stops after a failure and reports
    /// any failure once at the end.
    /// </summary>
    private async Task FuncaoComandoInterromperColeta()
    {
        var parouTudo = true;
        timerCheckpoint.Change(Timeout.Infinite, Timeout.Infinite);

        foreach (var calibracao in calibracoes)
        {
            calibracao.MotorEmCalibracao = false;
            calibracao.AguardandoStatusDoMotor = false;
            if (calibracao.IdentidadeComponente != default)
            {
                parouTudo &= await ComandarMotor(
                    calibracao.IdentidadeComponente,
                    0f, 0, true).WithSync();
            }
        }

        if (!parouTudo)
        {
            await MessageDialog.ShowAsync(
                StringsFertil.ErroAlterandoComandoMotor,
                StringsFertil.Erro,
                eventLevel: EventLevel.Alert).WithSync();
        }

        // The display is reset even when some stop command failed.
        RpmReal = 0f;
        GiroAtualDoMotor = 0;
        TotalDeGirosParaCalibracao = calibracaoSelecionada?.TotalDeGirosParaCalibracao ?? 100;
        TextoStatusDoTeste = StringsFertil.TesteInterrompido;
        TesteEmAndamento = false;
    }

    /// <summary>
    /// In single-section mode it commands only the selected calibration, failing when it has no
    /// motor. In all-sections mode it commands every section of the selected product, counts a
    /// section without a motor as a failure but still commands the rest, and on failure stops the
    /// ones it started.
    /// </summary>
    private async Task<bool> ComandarMotorDoProdutoSecaoSelecionados(bool parar = false)
    {
        if (ModoTesteTodasAsSecoes == false)
        {
            if (calibracaoSelecionada?.IdentidadeComponente == null) return false;
            var rpm = calibracaoSelecionada.RpmDeCalibracao;
            var voltas = calibracaoSelecionada.TotalDeGirosParaCalibracao;
            calibracaoSelecionada.MotorEmCalibracao = true;
            calibracaoSelecionada.AguardandoStatusDoMotor = true;

            return await ComandarMotor(calibracaoSelecionada.IdentidadeComponente, rpm, voltas, parar).WithSync();
        }

        var comandouTodosOsMotores = true;

        var calibracoesDoProdutoSelecionado = calibracoes.Where(c => c.NomeProduto == ProdutoSelecionado).ToList();

        foreach (var calibracao in calibracoesDoProdutoSelecionado)
        {
            if (calibracao.IdentidadeComponente == null)
            {
                comandouTodosOsMotores = false;
                continue;
            }

            var rpm = calibracao.RpmDeCalibracao;
            var voltas = calibracao.TotalDeGirosParaCalibracao;

            calibracao.MotorEmCalibracao = true;
            calibracao.AguardandoStatusDoMotor = true;

            comandouTodosOsMotores &= await ComandarMotor(calibracao.IdentidadeComponente, rpm, voltas, parar).WithSync();
        }

        // Rollback only runs for a start; with parar true there is nothing to undo.
        if (!comandouTodosOsMotores && parar == false)
        {
            foreach (var calibracao in calibracoesDoProdutoSelecionado)
            {
                if (calibracao.IdentidadeComponente == null)
                {
                    continue;
                }

                calibracao.MotorEmCalibracao = false;
                calibracao.AguardandoStatusDoMotor = false;

                await ComandarMotor(calibracao.IdentidadeComponente, 0f, 0, true).WithSync();
            }
        }

        return comandouTodosOsMotores;
    }

    /// <summary>
    /// Like the start command, the first weight entry fixes the start time and the mode. A weight
    /// of zero or less is rejected. In all-sections mode the total is split evenly across the
    /// selected product's sections; otherwise it goes to the selected calibration.
    /// </summary>
    private async Task FuncaoComandoAdicionarPesoColetado()
    {
        Requires.NotNull(ModeloControlador?.DispositivoControlando?.Secoes, "ModeloControlador?.DispositivoControlando?.Secoes");
        VerificarOuSetarDataHoraInicialDaCalibracao();
        SetarModoTesteUmaSecaoOuTodas();

        if (ModoTesteTodasAsSecoes == false && SecaoSelecionada.Equals(StringsFertil.TodasAsSecoes, StringComparison.CurrentCultureIgnoreCase))
        {
            await MessageDialog.ShowAsync(
                StringsFertil.ProibidoAddPesoTodasSecoes,
                StringsFertil.Erro,
                eventLevel: EventLevel.Alert).WithSync();

            return;
        }

        if (PesoColetado <= 0)
        {
            await MessageDialog.ShowAsync(
                StringsFertil.OPesoColetadoEZero,
                null,
                eventLevel: EventLevel.Alert).WithSync();

            return;
        }

        if (ModoTesteTodasAsSecoes == true)
        {
            // Equal share per section. Example: 12 kg over 3 sections gives 4 kg added to each.
            var rateioPesoColetado = PesoColetado / ModeloControlador.DispositivoControlando.Secoes.Count;

            foreach (var calibracao in calibracoes.Where(c => c.NomeProduto == ProdutoSelecionado))
            {
                calibracao.PesosColetados.Add(rateioPesoColetado);
            }
        }
        else
        {
            if (calibracaoSelecionada == null)
            {
                await MessageDialog.ShowAsync(
                    StringsFertil.NenhumaCalibracaoSelecionada,
                    StringsFertil.Erro,
                    eventLevel: EventLevel.Alert).WithSync();

                return;
            }

            calibracaoSelecionada.PesosColetados.Add(PesoColetado);
        }

        // Next number after the highest so far, inserted at the top. Example: keys 1, 2 and 3 give
        // 4. The list shows the full weight entered, not the per-section share.
        var numeroColeta = ItensColetados.Count == 0 ? 1 : ItensColetados.Max(x => x.Key) + 1;

        ItensColetados.Insert(
            0,
            new KeyValuePair<int, float>(numeroColeta, PesoColetado));

        PesoColetado = 0;

        AlterarCalibracaoSelecionada();
        AtribuirPermicoesDeTela();
    }

    /// <summary>
    /// Saves only when idle and every section of the selected product has at least one weight. If
    /// one is missing, that section is selected in the combo so the user sees which one. After a
    /// successful save a calibration alarm is recorded when a work session exists, and the screen
    /// is cleared.
    /// </summary>
    private async Task FuncaoComandoSalvarCalibracao()
    {
        Requires.NotNull(ModeloControlador, nameof(ModeloControlador));

        if (PermitidoSalvar == false || TesteEmAndamento)
        {
            await MessageDialog.ShowAsync(
                StringsFertil.ProibidoSalvar,
                StringsFertil.Erro,
                eventLevel: EventLevel.Alert).WithSync();

            return;
        }

        var nomeSecaoDeCalibracaoNaoRealizada = calibracoes
            .FirstOrDefault(c => c.NomeProduto == ProdutoSelecionado && c.PesosColetados.Count == 0)?
            .NomeSecao;

        if (nomeSecaoDeCalibracaoNaoRealizada != null)
        {
            if (!string.IsNullOrWhiteSpace(nomeSecaoDeCalibracaoNaoRealizada))
            {
                SecaoSelecionada = nomeSecaoDeCalibracaoNaoRealizada;
            }

            await MessageDialog.ShowAsync(
               StringsFertil.NecessarioCalibrarTodasSecoesParaSalvar,
               StringsFertil.Erro,
               eventLevel: EventLevel.Alert).WithSync();

            return;
        }

        var calibracoesDoProdutoSelecionado = calibracoes
            .Where(c => c.NomeProduto == ProdutoSelecionado)
            .ToList();

        // Each section gets its own kg per turn, and the product-wide parameter gets the mean over
        // its sections.
        foreach (var calibracao in calibracoesDoProdutoSelecionado)
        {
            SetarCalibracaoNoParametrosSecaoEditavelNoControlador(calibracao);
        }

        // A failed save leaves the collected weights in place so the user can retry.
        if (!await ModeloControlador.SalvarConfiguracao().WithSync())
        {
            await MessageDialog.ShowAsync(
                StringsFertil.ErroSalvandoNovaCalibracao,
                StringsFertil.Erro,
                eventLevel: EventLevel.Alert).WithSync();

            return;
        }

        if (ModeloControlador.SessaoDeTrabalho != null) await ApontarAlarmeSistemaCalibrado().WithSync();

        await MessageDialog.ShowAsync(
            StringsFertil.CalibracaoSalva,
            StringsFertil.Sucesso,
            eventLevel: EventLevel.Alert).WithSync();

        FuncaoComandoLimparTudo();
    }

    /// <summary>
    /// Only decides the mode when it is still null, based on whether the all-sections entry is
    /// selected at that moment.
    /// </summary>
    private void SetarModoTesteUmaSecaoOuTodas()
    {
        ModoTesteTodasAsSecoes ??= SecaoSelecionada.Equals(
            StringsFertil.TodasAsSecoes,
            StringComparison.CurrentCultureIgnoreCase);
    }

    /// <summary>
    /// Keeps the first moment only; later starts and entries do not move it until a clear resets
    /// it.
    /// </summary>
    private void VerificarOuSetarDataHoraInicialDaCalibracao()
    {
        dateTimeInicioDaCalibracao ??= DateTime.Now;
    }

    /// <summary>
    /// Records a calibrated-system alarm for the applying device with the work session, the current
    /// position and the seconds since the first start or weight entry. Example: saving 150 seconds
    /// after the first start reports 150. It reads the session without a null check, so it is only
    /// called when a session exists.
    /// </summary>
    private async Task ApontarAlarmeSistemaCalibrado()
    {
        IdentidadeApontamentoAlarmeResumido identidadeAlarme = new(
                           ModeloControlador!.DispositivoAplicando.Identidade,
                           FabricaIdentidadeAlarmeFertil.SistemaCalibrado,
                           CoarseSolribexEpochDateTime.Now);

        var duracaoDaCalibracaoEmSegundos = dateTimeInicioDaCalibracao.HasValue
            ? (float)(DateTime.Now - dateTimeInicioDaCalibracao.Value).TotalSeconds
            : 0;


        var apontamentoAlarmeResumido = new ApontamentoAlarmeResumido(
                           identidadeAlarme,
                           ModeloControlador.SessaoDeTrabalho.Identidade,
                           ModeloControlador.StatusControlador.SensorPosicao.Posicao,
                           new Second(duracaoDaCalibracaoEmSegundos),
                           0);


        await ServicoApontamentoAlarmeResumido
            .Cadastrar(
                Bus,
                ModeloControlador.DispositivoAplicando.Identidade.IdentidadeDispositivo,
                apontamentoAlarmeResumido).WithSync();
    }

    /// <summary>
    /// Enables the controls from three states: undecided mode follows only the running flag;
    /// all-sections mode locks product and section; single-section mode locks product but allows
    /// changing section when idle, and blocks start and weights while all sections is selected.
    /// Adding a weight also needs a value above zero.
    /// </summary>
    private void AtribuirPermicoesDeTela()
    {
        // Permitido salvar se o produto selecionado foi calibrado em todas as seções.
        PermitidoSalvar = TesteEmAndamento == false && calibracoes
            .Where(c => c.NomeProduto == ProdutoSelecionado)
            .All(c => c.PesosColetados.Count > 0);

        if (ModoTesteTodasAsSecoes == null)
        {
            PermitidoAlterarProdutoSelecionado = !TesteEmAndamento;
            PermitidoAlterarSecaoSelecionada = !TesteEmAndamento;
            PermitidoIniciarTesteCalibracao = !TesteEmAndamento;
            PermitidoAdicionarPesoColetado = !TesteEmAndamento && PesoColetado > 0f;
            PermitidoEscreverPesoColetado = !TesteEmAndamento;
            return;
        }

        if (ModoTesteTodasAsSecoes == true)
        {
            PermitidoAlterarProdutoSelecionado = false;
            PermitidoAlterarSecaoSelecionada = false;
            PermitidoIniciarTesteCalibracao = !TesteEmAndamento;
            PermitidoAdicionarPesoColetado = !TesteEmAndamento && PesoColetado > 0f;
            PermitidoEscreverPesoColetado = !TesteEmAndamento;
        }
        else
        {
            var todasAsSecoes = SecaoSelecionada.Equals(
                StringsFertil.TodasAsSecoes,
                StringComparison.CurrentCultureIgnoreCase);

            PermitidoAlterarProdutoSelecionado = false;
            PermitidoAlterarSecaoSelecionada = !TesteEmAndamento;
            PermitidoIniciarTesteCalibracao = !todasAsSecoes && !TesteEmAndamento;
            PermitidoAdicionarPesoColetado = !todasAsSecoes && !TesteEmAndamento && PesoColetado > 0f;
            PermitidoEscreverPesoColetado = !todasAsSecoes && !TesteEmAndamento;
        }
    }

    /// <summary>
    /// Rebuilds the list from the selected calibration with the newest at the top. Example: weights
    /// a, b, c become 3 c, 2 b, 1 a.
    /// </summary>
    private void AlterarItensColetadosDeAcordoComCalibracaoSelecionada()
    {
        ItensColetados.Clear();

        if (calibracaoSelecionada?.PesosColetados == null) return;

        foreach (var peso in calibracaoSelecionada.PesosColetados)
        {
            ItensColetados.Insert(0, new KeyValuePair<int, float>(ItensColetados.Count + 1, peso));
        }
    }

    #endregion

    #region Manipuladores

    private void OnSecaoSelecionadaChanged()
    {
        AlterarCalibracaoSelecionada();
        AlterarItensColetadosDeAcordoComCalibracaoSelecionada();
        AtribuirPermicoesDeTela();
    }

    /// <summary>
    /// The locks on product and section depend on the mode, so they are recomputed.
    /// </summary>
    private void OnModoTesteTodasAsSecoesChanged()
    {
        AtribuirPermicoesDeTela();
    }

    private void OnProdutoSelecionadoChanged()
    {
        AlterarCalibracaoSelecionada();
    }

    /// <summary>
    /// Every enablement rule depends on whether a run is in progress.
    /// </summary>
    private void OnTesteEmAndamentoChanged()
    {
        AtribuirPermicoesDeTela();
    }

    /// <summary>
    /// Adding a weight is only enabled for a value above zero.
    /// </summary>
    private void OnPesoColetadoChanged()
    {
        AtribuirPermicoesDeTela();
    }

    #endregion

    #region Interface

    /// <summary>
    /// Explicit interface member that forwards to the parameterless Dispose available on this type.
    /// </summary>
    void IDisposable.Dispose() => Dispose();
    #endregion
}
