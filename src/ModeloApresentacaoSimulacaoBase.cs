/*
 * Runs a simulated fertilizer application screen. It loads sections and up to three products from
 * the controller model, drives a simulated speed, and sends rpm commands to section motors through
 * two abstract members that subclasses implement. Motor readings arrive through
 * RetornoEventoEletronica into a concurrent dictionary. A one-second loop drains that dictionary
 * on the UI synchronization context and updates each product's applied dose. Toggling all sections
 * stops or restarts that loop and starts a two-second validation loop that re-checks active
 * sections while the simulation is on. OnRunStarting must run before any command touches
 * ModeloControlador, Secoes or Produtos, and OnRunFinishing cancels the shared token that both
 * loop tokens are linked to.
 */
using System.Collections.Concurrent;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Windows.Input;
using Solribex.Framework.Aplicacao.Messaging;
using Solribex.Maquina.Cadastro.ModeloAplicacao;
using Solribex.Maquina.Cadastro.ModeloAplicacao.DominioControlador.Controladores;
using Solribex.Maquina.Cadastro.ServicoAplicacao.DominioControlador.ModuloFertil.TiposControlador;
using Solribex.Maquina.Controladores.ControladorFertil.ModeloApresentacao.Base;
using Solribex.Maquina.Controladores.ControladorFertil.ModeloApresentacao.Cadastro;
using Solribex.Maquina.Mensagens.ModuloEmbarcado.Componentes.Dados;
using Solribex.Maquina.Mensagens.ModuloOperacao.SessoesDoDispositivo.Dados;
using Solribex.Mathematics.Model.Dimensions.Speed;
using Solribex.Presentation.View;
using Solribex.Presentation.View.UseCase;
using Solribex.Threading;

namespace Solribex.Maquina.Controladores.ControladorFertil.ModeloApresentacao;

public abstract partial class ModeloApresentacaoSimulacaoBase : ModeloApresentacaoBase<ModeloControladorFertil>, IDisposable
{
    private readonly NavigationController navigationController;
    /// <summary>
    /// Creates a fresh calibration table presenter each time the table is pushed.
    /// </summary>
    private readonly Factory<PresenterBase<ModeloApresentacaoTabelaCalibracao, EntradaTabelaCalibracao, Void>> fabricaTabela;
    /// <summary>
    /// Task of the current update loop. IniciarSecoes and PararSecoes await it before replacing its
    /// token or timer, so only one loop waits on the timer at a time.
    /// </summary>
    private Task? loopAtualizacaoTask;
    private CancellationTokenSource? cancellationTokenLoopAtualizacao;
    /// <summary>
    /// Token of the current validation loop. Each new validation cancels and replaces the previous
    /// one.
    /// </summary>
    private CancellationTokenSource? cancellationTokenValidacaoRpm;
    /// <summary>
    /// Set once in OnRunStarting. While true, DefinirValorHabilitado stays false whatever dose or
    /// speed is entered.
    /// </summary>
    private bool possuiSecaoSemCalibrar;

    protected ModeloApresentacaoSimulacaoBase(Bus bus,
                                              MessageDialog messageDialog,
                                              SynchronizationContext synchronizatonContext,
                                              NavigationController navigationController,
                                              Factory<PresenterBase<ModeloApresentacaoTabelaCalibracao, EntradaTabelaCalibracao, Void>> fabricaTabela)
        : base(bus, messageDialog, synchronizatonContext, navigationController)
    {
        ComandoAlterarStatusTodasSecoes = new SynchronizedCommand(FuncaoAlterarStatusTodasSecoes, SynchronizationBehavior.Exclusive, true);
        // The argument is cast to SimulacaoStatusSecao, so the command must be bound with that
        // parameter. An argument of any other type throws an InvalidCastException.
        ComandoAtualizarRpmEletronica = new SynchronizedCommand(o => FuncaoAtualizarRpmEletronica((SimulacaoStatusSecao)o!), SynchronizationBehavior.Concurrent, true);
        ComandoTabelaCalibracao = new SynchronizedCommand(FuncaoExibirTabelaCalibracao, SynchronizationBehavior.Exclusive, true);
        // Each step is 0.5, and the setter clamps the result to 0 to 99.9. For example, 99.5 + 0.5
        // = 100 is reset to 99.9.
        ComandoIncrementarVelocidade = new SynchronizedCommand(() => VelocidadeSimulada += 0.5f, SynchronizationBehavior.Exclusive, true);
        ComandoDecrementarVelocidade = new SynchronizedCommand(() => VelocidadeSimulada -= 0.5f, SynchronizationBehavior.Exclusive, true);
        ComandoAlterarStatusSecao = new SynchronizedCommand(AlterarStatusSecao, SynchronizationBehavior.Exclusive, true);
        this.navigationController = navigationController;
        this.fabricaTabela = fabricaTabela;
    }

    /// <summary>
    /// Holds only the latest reading per component. A newer event overwrites one the loop has not
    /// taken yet, so at most one reading per component is applied on each tick.
    /// </summary>
    private readonly ConcurrentDictionary<IdentidadeComponente, (float rpm, uint totalVoltas)> rpmPendentes = new();
    /// <summary>
    /// The update loop looks up each reading's component here. A reading whose component has no
    /// entry is ignored.
    /// </summary>
    private readonly Dictionary<IdentidadeComponente, SimulacaoStatusSecao> componentePorSecao = new();

    private DisposableContainer disposables = new();
    /// <summary>
    /// Replaced in OnRunStarting and IniciarSecoes, and set to null by PararSecoes. A null timer
    /// makes LoopAtualizaDados return at once.
    /// </summary>
    private PeriodicTimer? timer = new(TimeSpan.FromSeconds(1));
    /// <summary>
    /// Parent of both loop tokens, so cancelling it in OnRunFinishing ends the update loop and the
    /// validation loop together.
    /// </summary>
    private CancellationTokenSource cancellationTokenDispose = new();

    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    private ReadOnlyObservableCollection<StatusSecaoControlador> secoes = new([]);

    public ReadOnlyObservableCollection<StatusSecaoControlador> Secoes
    {
        get => secoes;
        private set
        {
            // The collection types compare by reference here. Assigning a new collection always
            // raises PropertyChanged, even when its contents are the same.
            if (Equals(secoes, value))
                return;

            secoes = value;
            OnPropertyChanged(nameof(Secoes));
        }
    }

    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    private bool status;

    public bool Status
    {
        get => status;
        set
        {
            if (status == value)
                return;

            status = value;
            OnPropertyChanged(nameof(Status));
        }
    }

    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    private ICommand? showPopupAlterarDose;

    public ICommand? ShowPopupAlterarDose
    {
        get => showPopupAlterarDose;
        set
        {
            if (Equals(showPopupAlterarDose, value))
                return;

            showPopupAlterarDose = value;
            OnPropertyChanged(nameof(ShowPopupAlterarDose));
        }
    }

    public ICommand ComandoAlterarStatusTodasSecoes { get; }
    public ICommand ComandoAtualizarRpmEletronica { get; }
    public ICommand ComandoIncrementarVelocidade { get; }
    public ICommand ComandoDecrementarVelocidade { get; }
    public ICommand ComandoTabelaCalibracao { get; }
    public ICommand ComandoAlterarStatusSecao { get; }

    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    private double largura;

    public double Largura
    {
        get => largura;
        set
        {
            if (largura == value)
                return;

            largura = value;
            OnPropertyChanged(nameof(Largura));
        }
    }

    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    private bool habilitaDecrementoVelocidade = true;

    public bool HabilitaDecrementoVelocidade
    {
        get => habilitaDecrementoVelocidade;
        set
        {
            if (habilitaDecrementoVelocidade == value)
                return;

            habilitaDecrementoVelocidade = value;
            OnPropertyChanged(nameof(HabilitaDecrementoVelocidade));
        }
    }

    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    private bool habilitaIncrementoVelocidade = true;

    public bool HabilitaIncrementoVelocidade
    {
        get => habilitaIncrementoVelocidade;
        set
        {
            if (habilitaIncrementoVelocidade == value)
                return;

            habilitaIncrementoVelocidade = value;
            OnPropertyChanged(nameof(HabilitaIncrementoVelocidade));
        }
    }

    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    private float? novaDoseTeorica;

    public float? NovaDoseTeorica
    {
        get => novaDoseTeorica;
        set
        {
            if (Equals(novaDoseTeorica, value))
                return;

            novaDoseTeorica = value;
            // The handler runs before PropertyChanged, so DefinirValorHabilitado is already
            // updated when listeners see the new dose.
            OnNovaDoseTeoricaChanged();
            OnPropertyChanged(nameof(NovaDoseTeorica));
        }
    }

    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    private float velocidadeSimulada;

    public float VelocidadeSimulada
    {
        get => velocidadeSimulada;
        set
        {
            // A clamped value re-enters this setter once from OnVelocidadeSimuladaChanged. Setting
            // 100 stores 100, then the handler sets 99.9, which raises its own PropertyChanged.
            // The outer call then finishes with 99.9 and raises PropertyChanged again.
            if (velocidadeSimulada == value)
                return;

            velocidadeSimulada = value;
            OnVelocidadeSimuladaChanged();
            OnPropertyChanged(nameof(VelocidadeSimulada));
        }
    }

    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    private float? novaVelocidadeSimulada;

    public float? NovaVelocidadeSimulada
    {
        get => novaVelocidadeSimulada;
        set
        {
            if (Equals(novaVelocidadeSimulada, value))
                return;

            novaVelocidadeSimulada = value;
            OnNovaVelocidadeSimuladaChanged();
            OnPropertyChanged(nameof(NovaVelocidadeSimulada));
        }
    }

    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    private SimulacaoProduto? produto1;

    public SimulacaoProduto? Produto1
    {
        get => produto1;
        private set
        {
            if (Equals(produto1, value))
                return;

            produto1 = value;
            OnPropertyChanged(nameof(Produto1));
        }
    }

    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    private SimulacaoProduto? produto2;

    public SimulacaoProduto? Produto2
    {
        get => produto2;
        private set
        {
            if (Equals(produto2, value))
                return;

            produto2 = value;
            OnPropertyChanged(nameof(Produto2));
        }
    }

    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    private SimulacaoProduto? produto3;

    public SimulacaoProduto? Produto3
    {
        get => produto3;
        private set
        {
            if (Equals(produto3, value))
                return;

            produto3 = value;
            OnPropertyChanged(nameof(Produto3));
        }
    }

    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    private ReadOnlyObservableCollection<SimulacaoProduto> produtos = new([]);

    public ReadOnlyObservableCollection<SimulacaoProduto> Produtos
    {
        get => produtos;
        private set
        {
            if (Equals(produtos, value))
                return;

            produtos = value;
            OnPropertyChanged(nameof(Produtos));
        }
    }

    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    private bool definirValorHabilitado;

    public bool DefinirValorHabilitado
    {
        get => definirValorHabilitado;
        set
        {
            if (definirValorHabilitado == value)
                return;

            definirValorHabilitado = value;
            OnPropertyChanged(nameof(DefinirValorHabilitado));
        }
    }

    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    private ModeloControladorFertil? modeloControlador;

    protected ModeloControladorFertil ModeloControlador
    {
        // Null until OnRunStarting assigns the input, and the null-forgiving getter does not guard
        // that.
        get => modeloControlador!;
        private set
        {
            if (Equals(modeloControlador, value))
                return;

            modeloControlador = value;
            OnPropertyChanged(nameof(ModeloControlador));
        }
    }

    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    private SessaoDoDispositivo? sessaoDoDispositivo;

    protected SessaoDoDispositivo SessaoDoDispositivo
    {
        // Assigned last in OnRunStarting from the input's session, which is taken as non-null.
        get => sessaoDoDispositivo!;
        private set
        {
            if (Equals(sessaoDoDispositivo, value))
                return;

            sessaoDoDispositivo = value;
            OnPropertyChanged(nameof(SessaoDoDispositivo));
        }
    }

    protected override async Task OnRunStarting(ModeloControladorFertil input)
    {
        // The subscription goes into disposables, which OnRunFinishing disposes.
        disposables.Add(RegistrarEventoMotor());

        // For example, a configured speed of 12 gives 12. A null speed with no radar reading gives
        // 8. A configured 0 or a negative value gives 0.
        var velocidadeSimulada = input.Parametros.VelocidadeSimulada switch
        {
            { } valor when valor > 0 => valor,
            null => input.Sensores.VelocidadeRadarH ?? 8.0f,
            _ => 0f
        };

        // Must precede CarregarSecoes and CarregarProdutos, which both read ModeloControlador.
        ModeloControlador = input;

        // Sections come first: each product's section statuses are wired to these switches.
        CarregarSecoes();

        CarregarProdutos(input.Identidade);

        // Verifica se existe ao menos uma seção sem rpm (calibrado) configurado. Quando houver, desabilita a
        // possibilidade de alterar valor de dose e velocidade "calculada" e atualiza a dose de aplicação das seções
        // de acordo com a "velocidade de aplicação"
        possuiSecaoSemCalibrar = input.Secoes
                                     .Any(x => x.Id != null
                                               && x.Id.Componente != input.AcionamentoGeralIdentidadeComponente
                                               && x.RpmMinimo == null
                                               && x.RpmMaximo == null);

        // Caso controlador "sem calibração", habilita o atualização de dose rápido.
        if (possuiSecaoSemCalibrar)
        {
            // This sums the widths of the controlled device's sections: two sections of 1.5 and 2.0
            // give 3.5. A section without a width counts as 0.
            Largura = input.DispositivoControlando.Secoes.Sum(x => x.Largura ?? 0);
        }

        // With at least one uncalibrated section, the screen opens with setting a value disabled,
        // and the two OnNova handlers keep the same gate.
        DefinirValorHabilitado = !possuiSecaoSemCalibrar;

        // The timer is recreated because PararSecoes disposes it and sets it to null. The loop
        // returns at once if it finds no timer. The timer built with the screen is disposed first.
        timer?.Dispose();
        timer = new(TimeSpan.FromSeconds(1));
        cancellationTokenLoopAtualizacao = CancellationTokenSource.CreateLinkedTokenSource(cancellationTokenDispose.Token);
        // The loop is started before the speed is set below, so it is already waiting on the timer
        // when products receive their theoretical rpm.
        loopAtualizacaoTask = LoopAtualizaDados(cancellationTokenLoopAtualizacao.Token);

        // Set after the products are loaded so OnVelocidadeSimuladaChanged can push the
        // theoretical rpm to them. If the value equals the current field, for example 0 on a first
        // run, the setter returns early and nothing is pushed.
        VelocidadeSimulada = velocidadeSimulada;
        SessaoDoDispositivo = input.SessaoDoDispositivo!;
    }

    protected override async Task OnRunFinishing()
    {
        // Cancelling the parent token cancels both linked loop tokens. The loops themselves are
        // not awaited here.
        await cancellationTokenDispose.CancelAsync();

        timer?.Dispose();

        cancellationTokenLoopAtualizacao?.Dispose();
        cancellationTokenValidacaoRpm?.Dispose();
        cancellationTokenDispose.Dispose();
        disposables.Dispose();

        await base.OnRunFinishing();
    }

    protected override Task TaskComandoVoltar()
    {
        if (Status)
        {
            // A running simulation is toggled off on the way back. That toggle is started but not
            // awaited before base navigation runs.
            FuncaoAlterarStatusTodasSecoes();
        }

        return base.TaskComandoVoltar();
    }

    /// <summary>
    /// Returns whether the controller executed the command. A false result makes
    /// FuncaoAtualizarRpmEletronica re-validate the section and show a failure message.
    /// </summary>
    protected abstract Task<bool> EnviarComandoControlador(IdentidadeComponente identidadeComponente,
                                                           float rpm,
                                                           bool parar = false);

    /// <summary>
    /// The returned subscription is disposed with the screen in OnRunFinishing.
    /// </summary>
    protected abstract IDisposable RegistrarEventoMotor();

    protected void RetornoEventoEletronica(IdentidadeComponente identidadeComponente, float rpm, uint totalVoltas)
        => rpmPendentes[identidadeComponente] = (rpm, totalVoltas);

    private void CarregarProdutos(IdentidadeTipoControladorFertil identidade)
    {
        // Any identity not listed leaves Produtos as the empty collection and all three products
        // null.
        switch (identidade)
        {
            case IdentidadeTipoControladorFertil.Produto1Hidraulico:
            case IdentidadeTipoControladorFertil.Produto1HidraulicoZalrevia:
            case IdentidadeTipoControladorFertil.Produto1Posicional:
            case IdentidadeTipoControladorFertil.Produto1PosicionalZalrevia:
                {
                    CarregarProduto1();
                    Produtos = new([Produto1!]);
                }
                break;

            case IdentidadeTipoControladorFertil.Produto2Hidraulico:
            case IdentidadeTipoControladorFertil.Produto2Posicional:
                {
                    CarregarProduto1();
                    CarregarProduto2();
                    Produtos = new([Produto1!, Produto2!]);
                }
                break;

            case IdentidadeTipoControladorFertil.Produto3Hidraulico:
            case IdentidadeTipoControladorFertil.Produto3Posicional:
                {
                    CarregarProduto1();
                    CarregarProduto2();
                    CarregarProduto3();
                    Produtos = new([Produto1!, Produto2!, Produto3!]);
                }
                break;
        }
    }

    /// <summary>
    /// The dose is the sensor value if positive, else the target minimum, else 100. For example, a
    /// sensor dose of 0 with no targets gives 100. Calibration falls back to 0.1 and the error
    /// target to (0, 5, -10, 10).
    /// </summary>
    private void CarregarProduto1()
    {
        Produto1 = new SimulacaoProduto
        {
            NumeroProduto = 1,
            Nome = ModeloControlador.ParametrosEditaveis.NomeProdutoP1 ?? StringsFertil.Produto1,
            DoseTeorica = GetValueOrDefault(ModeloControlador.Sensores.DoseTeoricaP1,
                                            ModeloControlador.MetasSensor?.DoseTeoricaP1?.Minimo ?? 100f),
            PesoCalibracao = ModeloControlador.ParametrosEditaveis.CalibracaoP1 ?? 0.1f,
            MetaErroDose = ModeloControlador.MetasSensor?.ErroDaDoseP1
                           ?? new(0, 5, -10, 10),
            Secoes = CarregarStatusSecoes(1)
        };
    }

    private void CarregarProduto2()
    {
        Produto2 = new SimulacaoProduto
        {
            NumeroProduto = 2,
            Nome = ModeloControlador.ParametrosEditaveis.NomeProdutoP2 ?? StringsFertil.Produto2,
            DoseTeorica = GetValueOrDefault(ModeloControlador.Sensores.DoseTeoricaP2,
                                            ModeloControlador.MetasSensor?.DoseTeoricaP2?.Minimo ?? 100f),
            PesoCalibracao = ModeloControlador.ParametrosEditaveis.CalibracaoP2 ?? 0.1f,
            MetaErroDose = ModeloControlador.MetasSensor?.ErroDaDoseP2
                           ?? new(0, 5, -10, 10),
            Secoes = CarregarStatusSecoes(2)
        };
    }

    private void CarregarProduto3()
    {
        // Unlike products 1 and 2, the name and calibration come from Parametros instead of
        // ParametrosEditaveis.
        Produto3 = new SimulacaoProduto
        {
            NumeroProduto = 3,
            Nome = ModeloControlador.Parametros.NomeProdutoP3 ?? StringsFertil.Produto3,
            DoseTeorica = GetValueOrDefault(ModeloControlador.Sensores.DoseTeoricaP3,
                                            ModeloControlador.MetasSensor?.DoseTeoricaP3?.Minimo ?? 100f),
            PesoCalibracao = ModeloControlador.Parametros.CalibracaoP3 ?? 0.1f,
            MetaErroDose = ModeloControlador.MetasSensor?.ErroDaDoseP3
                           ?? new(0, 5, -10, 10),
            Secoes = CarregarStatusSecoes(3)
        };
    }

    private void CarregarSecoes()
    {
        // Creates one entry per component section of the controlled device, numbered from 0 and
        // starting off.
        var secoes = new ObservableCollection<StatusSecaoControlador>();

        for (byte numeroSecao = 0; numeroSecao < ModeloControlador.DispositivoControlando.SecoesComponente.Count; numeroSecao++)
        {
            secoes.Add(new(numeroSecao, false));
        }

        Secoes = new(secoes);
    }

    private async Task LoopAtualizaDados(CancellationToken cancellationToken)
    {
        if (timer is null)
            return;

        try
        {
            // A disposed timer makes WaitForNextTickAsync return false and ends the loop.
            // Cancellation throws OperationCanceledException, which is caught below.
            while (await timer.WaitForNextTickAsync(cancellationToken))
            {
                // Processa RPMs pendentes que chegaram do evento do motor
                if (!rpmPendentes.IsEmpty)
                {
                    // A snapshot is taken so the dictionary can go on receiving motor events while
                    // the readings are applied. Each entry is removed only if no newer reading has
                    // replaced it since.
                    var pendentes = rpmPendentes.ToArray();
                    foreach (var pendente in pendentes)
                        rpmPendentes.TryRemove(pendente);

                    // Moves to the UI context before touching products and section statuses. The
                    // rest of the loop keeps running there.
                    await SynchronizationContext.SwitchTo();

                    foreach (var (identidade, dados) in pendentes)
                    {
                        if (componentePorSecao.TryGetValue(identidade, out var statusSecao))
                        {
                            // NumeroProduto is 1-based, so product 2 reads index 1.
                            var produto = Produtos[statusSecao.NumeroProduto - 1];
                            // The rpm is truncated to an integer, so 152.8 is passed as 152.
                            produto.AtualizarDosagemAplicada(statusSecao, (int)dados.rpm, dados.totalVoltas);
                        }
                    }
                }
            }
        }
        catch (OperationCanceledException) { }
    }

    private async Task FuncaoAlterarStatusTodasSecoes()
    {
        // The flag is toggled first, so the stop or start below follows the new value. Both are
        // awaited, so the next toggle finds the loop fully stopped or started.
        Status = !Status;

        if (!Status)
            await PararSecoes();
        else
            await IniciarSecoes();

        // Started without awaiting. It runs until Status is false or its token is cancelled.
        ValidarRpmAposComando(Status).Forget();
    }

    private async Task FuncaoAtualizarRpmEletronica(SimulacaoStatusSecao statusSecao)
    {
        if (statusSecao.IdentidadeComponente is null)
        {
            return;
        }

        // Worked example: a theoretical rpm of 123.7 with a maximum of 120 gives min(123, 115) =
        // 115, then a minimum of 20 leaves 115. A theoretical rpm of 0, or a section that is off,
        // sends a stop instead.
        var rpm = Math.Min(MathF.Floor(statusSecao.RpmTeorico), statusSecao.RpmMaximo - 5);
        var parar = !statusSecao.Status || rpm <= 0;

        if (!parar)
        {
            rpm = Math.Max(rpm, statusSecao.RpmMinimo);
        }

        var executado = await EnviarComandoControlador(statusSecao.IdentidadeComponente,
                                                       rpm,
                                                       parar);

        if (!executado)
        {
            // On failure the section is re-validated before the message is shown.
            statusSecao.ValidarRpmLigado();

            ExibirMensagemFalhaExecutarSecao(statusSecao);
        }
    }

    private async Task IniciarSecoes()
    {
        // The sections are switched on first. The old loop is then cancelled and awaited, so the
        // new loop is the only one reading the timer.
        foreach (var statusSecao in Secoes)
            statusSecao.Status = true;

        if (cancellationTokenLoopAtualizacao is not null)
        {
            await cancellationTokenLoopAtualizacao.CancelAsync();
            if (loopAtualizacaoTask is not null)
            {
                try
                {
                    await loopAtualizacaoTask;
                }
                catch (OperationCanceledException) { }
            }
            cancellationTokenLoopAtualizacao.Dispose();
        }

        // A new timer is needed because PararSecoes disposes the old one and sets it to null.
        timer?.Dispose();
        cancellationTokenLoopAtualizacao = CancellationTokenSource.CreateLinkedTokenSource(cancellationTokenDispose.Token);
        timer = new(TimeSpan.FromSeconds(1));
        loopAtualizacaoTask = LoopAtualizaDados(cancellationTokenLoopAtualizacao.Token);
    }

    private async Task PararSecoes()
    {
        foreach (var statusSecao in Secoes)
            statusSecao.Status = false;

        foreach (var produto in Produtos)
        {
            // Clears each product before the loop stops.
            produto.Limpar();
        }

        // The loop is torn down only when all three exist. Its task is awaited before the timer is
        // disposed, and pending readings are cleared so they are not applied after a later start.
        if (timer is not null && cancellationTokenLoopAtualizacao is not null && loopAtualizacaoTask is not null)
        {
            await cancellationTokenLoopAtualizacao.CancelAsync();
            try
            {
                await loopAtualizacaoTask;
            }
            catch (OperationCanceledException) { }
            timer?.Dispose();
            timer = null;
            cancellationTokenLoopAtualizacao.Dispose();
            cancellationTokenLoopAtualizacao = null;
            rpmPendentes.Clear();
        }
    }

    private async Task ValidarRpmAposComando(bool status)
    {
        try
        {
            // Only the cancellation is awaited. The previous loop ends at its own next await on
            // the cancelled token.
            await (cancellationTokenValidacaoRpm?.CancelAsync() ?? Task.CompletedTask);

            cancellationTokenValidacaoRpm?.Dispose();
            cancellationTokenValidacaoRpm = CancellationTokenSource.CreateLinkedTokenSource(cancellationTokenDispose.Token);

            // This timer is local to the validation loop and separate from the one-second
            // update timer field. It ticks every two seconds.
            using (var timer = new PeriodicTimer(TimeSpan.FromSeconds(2)))
            {
                // The first check runs two seconds after the command. Each tick re-reads Status
                // and stops once the simulation is off.
                while (await timer.WaitForNextTickAsync(cancellationTokenValidacaoRpm.Token))
                {
                    if (!Status)
                        break;

                    // Garante que as seções eletrônicas ligadas tenham o "RpmMinimo" inferior a "RpmAtual, caso o
                    // controlador desligue sozinho por algum motivo (falha de energia, etc) o aplicativo tem que
                    // enviar o comando do rpm maior que 0
                    foreach (var produto in Produtos)
                    {
                        // The status parameter is captured when the validation starts, while
                        // Status is read fresh on each tick.
                        if (status)
                            GarantirRpmLigadoDasSecoes(produto);
                    }
                }
            }
        }
        catch (OperationCanceledException) { }
    }

    private void GarantirRpmLigadoDasSecoes(SimulacaoProduto produto)
    {
        var exibirMensagemFalhaRpm = false;
        // The flag collects failures, so a product shows at most one dialog per tick however many
        // of its sections fail.
        foreach (var statusSecao in produto.ObterSecoesAtivas())
        {
            var executado = statusSecao.ValidarRpmLigado();
            if (!executado)
            {
                exibirMensagemFalhaRpm = true;
            }
        }

        if (exibirMensagemFalhaRpm)
            MessageDialog.ShowAsync(StringsFertil.FalhaExecutarTodasSecoesConteudo,
                                    StringsFertil.FalhaExecutarSecaoTitulo,
                                    EventLevel.Notification);
    }

    private float GetValueOrDefault(float? value, float valueDefault)
        => value is > 0 ? value.Value : valueDefault;

    private void OnVelocidadeSimuladaChanged()
    {
        // Each clamp assigns through the setter, which re-enters this handler once with the
        // bounded value.
        if (VelocidadeSimulada < 0f)
            VelocidadeSimulada = 0f;

        if (VelocidadeSimulada > 99.9f)
            VelocidadeSimulada = 99.9f;

        // At 0 only increment stays enabled, and at 99.9 only decrement does.
        HabilitaDecrementoVelocidade = VelocidadeSimulada > 0f;
        HabilitaIncrementoVelocidade = VelocidadeSimulada < 99.9f;

        // Velocidade foi alterada... Atualiza o rpm teorico das secoes
        foreach (var produto in Produtos)
            produto.AtualizarRpmTeorico(new(VelocidadeSimulada));
    }

    private void OnNovaDoseTeoricaChanged()
    {
        // Any non-negative dose enables setting the value. A null dose disables it, and so does a
        // section without rpm limits.
        DefinirValorHabilitado = !possuiSecaoSemCalibrar && NovaDoseTeorica is >= 0;
    }

    private void OnNovaVelocidadeSimuladaChanged()
    {
        // The new speed must lie within the same 0 to 99.9 range the speed is clamped to, and
        // every section must have rpm limits.
        DefinirValorHabilitado = !possuiSecaoSemCalibrar && NovaVelocidadeSimulada is >= 0 and <= 99.9f;
    }

    private async Task FuncaoExibirTabelaCalibracao()
    {
        // A product that is not loaded is sent as a null dose, so the table does not list it.
        var input = new EntradaTabelaCalibracao(ModeloControlador.Identidade,
                                                Produto1?.DoseTeorica ?? 0f,
                                                Produto2?.DoseTeorica,
                                                Produto3?.DoseTeorica);

        // Each push creates a new presenter from the factory.
        await navigationController.PushAsync<ModeloApresentacaoTabelaCalibracao, EntradaTabelaCalibracao>(fabricaTabela.Create(), input);
    }

    private void ExibirMensagemFalhaExecutarSecao(SimulacaoStatusSecao statusSecao)
    {
        // The section number is shown 1-based, so section 0 appears as 1. The product name is
        // looked up by the 1-based NumeroProduto.
        var mensagem = string.Format(System.Globalization.CultureInfo.InvariantCulture,
                                     StringsFertil.FalhaExecutarSecaoConteudo,
                                     statusSecao.NumeroSecao + 1,
                                     Produtos[statusSecao.NumeroProduto - 1].Nome);

        MessageDialog.ShowAsync(mensagem,
                                StringsFertil.FalhaExecutarSecaoTitulo,
                                EventLevel.Notification);
    }

    private async Task AlterarStatusSecao(object? arg)
    {
        // Se a simulacao estiver desligada, por enquanto, não deixa ligar a seção
        if (!Status)
        {
            return;
        }

        // Any argument whose text parses as a byte is accepted, such as "3" or a boxed 3. Values
        // like -1, 256 or "abc" are ignored.
        if (arg is not object obj || !byte.TryParse(obj.ToString(), out var secao))
            return;

        if (secao >= Secoes.Count)
            return;

        // The running validation is cancelled before the toggle and a new one is started after it,
        // so its two-second wait counts from this change.
        await (cancellationTokenValidacaoRpm?.CancelAsync() ?? Task.CompletedTask);

        Secoes[secao].Status = !Secoes[secao].Status;

        ValidarRpmAposComando(Status).Forget();
    }

    private async Task FecharQuandoHouverSecaoSemCalibrar()
    {
        // Waits for the user to close the dialog, then runs the back command, which also stops a
        // running simulation.
        await MessageDialog.ShowAsync(StringsFertil.NecessarioCalibrarTodasSecoesParaContinuar,
                                      StringsFertil.ProdutoNaoCalibradoTitulo,
                                      EventLevel.Notification);

        await TaskComandoVoltar();
    }

    /// <summary>
    /// Explicit interface implementation that forwards to the base class Dispose.
    /// </summary>
    void IDisposable.Dispose() => base.Dispose();
}
