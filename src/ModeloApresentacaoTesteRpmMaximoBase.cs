/*
 * Runs a timed maximum-RPM test over the sections of each product a controller drives, and saves
 * the highest RPM seen back into the controller's editable section parameters. OnRunStarting must
 * run first: it stores the controller identity, keeps the subclass's event subscriptions until
 * OnRunFinishing, builds Produtos and selects the first product. A test sends RpmTeste to the
 * chosen section, or to every section through the all-sections entry, then polls progress on a
 * timer while AtualizarDadosSecao records readings. Subclasses supply the device-specific steps:
 * subscribing, sending, configuring, loading, saving and restoring.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using System.Windows.Input;
using Solribex.Framework.Aplicacao.Messaging;
using Solribex.Maquina.Cadastro.ServicoAplicacao.DominioControlador.ModuloFertil.TiposControlador;
using Solribex.Maquina.Controladores.ControladorFertil.ModeloApresentacao.Base;
using Solribex.Maquina.Mensagens.ModuloEmbarcado.Componentes.Dados;
using Solribex.Maquina.Mensagens.ModuloEmbarcado.ComponentesTeorico.Dados;
using Solribex.Presentation.View;
using Solribex.Validation;

namespace Solribex.Maquina.Controladores.ControladorFertil.ModeloApresentacao;

public abstract class ModeloApresentacaoTesteRpmMaximoBase
    : ModeloApresentacaoControladorFertilIdentidade, IDisposable
{
    /// <summary>
    /// Cleared and rebuilt on every CarregarProdutos, so product and section objects held from
    /// before a reload are no longer in this list; Limpar re-selects by index for that reason.
    /// </summary>
    public ObservableCollection<DadosRpmMaximoProduto> Produtos { get; } = [];
    
    /// <summary>
    /// Setpoint sent when a test starts, and the rpmSetPointMax passed to
    /// ConfigurarSecaoEspecifico.
    /// </summary>
    protected float RpmTeste { get; } = 10000;

    /// <summary>
    /// Holds the subscriptions returned by RegistrarEventosMotor; they are disposed in
    /// OnRunFinishing.
    /// </summary>
    private readonly DisposableContainer disposable = new();
    /// <summary>
    /// Set in OnRunStarting and read by CarregarProdutos to decide how many products exist.
    /// </summary>
    private IdentidadeTipoControladorFertil identidadeControlador;

    protected ModeloApresentacaoTesteRpmMaximoBase(
        Bus bus,
        MessageDialog messageDialog,
        SynchronizationContext synchronizatonContext,
        NavigationController navigationController
    ) : base(bus, messageDialog, synchronizatonContext, navigationController)
    {
        ComandoIniciarTesteRpm = new SynchronizedCommand(FuncaoIniciarTesteRpm);
        ComandoPararTesteRpm = new SynchronizedCommand(FuncaoPararTesteRpm);
        ComandoSalvarTesteRpm = new SynchronizedCommand(FuncaoSalvar);
        ComandoLimpar = new SynchronizedCommand(FuncaoLimparTeste);
        // Starts as a do-nothing command; the setter raises a change notification so a replacement
        // command reaches the view.
        ShowPopUpTesteFinalizado = new SynchronizedCommand(() => { });
    }
    
    public ICommand ComandoSalvarTesteRpm { get; }
    public ICommand ShowPopUpTesteFinalizado
    {
        get;
        set
        {
            if (Equals(field, value))
                return;

            field = value;
            OnPropertyChanged();
        }
    }
    public ICommand ComandoIniciarTesteRpm { get; }
    public ICommand ComandoPararTesteRpm { get; }
    public ICommand ComandoLimpar { get; }

    /// <summary>
    /// OnProdutoSelecionadoChanged runs before the change notification, so the view is notified
    /// after the section selection has been queued.
    /// </summary>
    public DadosRpmMaximoProduto? ProdutoSelecionado
    {
        get;
        set
        {
            if (Equals(field, value))
                return;

            field = value;
            OnProdutoSelecionadoChanged();
            OnPropertyChanged();
        }
    }

    public DadosRpmMaximoSecao? SecaoSelecionada
    {
        get;
        set
        {
            if (Equals(field, value))
                return;

            field = value;
            OnSecaoSelecionadaChanged();
            OnPropertyChanged();
        }
    }

    /// <summary>
    /// Test length in milliseconds; with AguardarProgresso's 100 ms step this is 100 ticks.
    /// </summary>
    public int TempoCalibracao => 10_000;

    public double ProgressoAtual
    {
        get;
        set
        {
            if (field == value)
                return;

            field = value;
            OnPropertyChanged();
        }
    }

    /// <summary>
    /// Also ends AguardarProgresso: the loop checks this on every tick and returns false once it is
    /// cleared.
    /// </summary>
    public bool TesteIniciado
    {
        get;
        set
        {
            if (field == value)
                return;
                            
            field = value;
            OnPropertyChanged(nameof(SelecaoProdutoHabilitado));
            OnPropertyChanged(nameof(SelecaoSecaoHabilitado));
            OnPropertyChanged();
        }
    }

    public bool Carregando
    {
        get;
        set
        {
            if (field == value)
                return;
            
            field = value;
            OnPropertyChanged(nameof(SelecaoSecaoHabilitado));
            OnPropertyChanged(nameof(SelecaoProdutoHabilitado));
            OnPropertyChanged();
        }
    }

    public bool SalvarHabilitado
    {
        get;
        set
        {
            if (field == value)
                return;

            field = value;
            OnPropertyChanged();
        }
    }

    /// <summary>
    /// Both selections lock while a test runs or data loads; product selection also stays locked
    /// after a completed test until a save succeeds or the test is cleared.
    /// </summary>
    public bool SelecaoSecaoHabilitado => !TesteIniciado && !Carregando;

    public bool SelecaoProdutoHabilitado => !TesteIniciado && !BloquearSelecaoProduto && !Carregando;

    protected bool BloquearSelecaoProduto
    {
        get;
        set
        {
            if (field == value)
                return;

            field = value;
            OnPropertyChanged(nameof(SelecaoProdutoHabilitado));
            OnPropertyChanged();
        }
    }
    
    /// <summary>
    /// Returns before storing the identity or loading anything when the base leaves
    /// ModeloControlador null.
    /// </summary>
    protected override async Task OnRunStarting(IdentidadeTipoControladorFertil input)
    {
        await base.OnRunStarting(input);
        if (ModeloControlador is null) return;

        identidadeControlador = input;

        disposable.AddRange(RegistrarEventosMotor());

        await CarregarParametros();
        
        // Needs at least one product; an identity that maps to no names leaves Produtos empty and
        // this indexer throws.
        ProdutoSelecionado = Produtos[0];
    }

    protected override Task OnRunFinishing()
    {
        // Unsubscribes the device events before the base finishes the run.
        disposable.Dispose();

        return base.OnRunFinishing();
    }

    /// <summary>
    /// Leaving with unsaved measurements asks first. The Negative answer cancels leaving.
    /// Otherwise, controller-specific data is restored before navigating back.
    /// </summary>
    protected override async Task TaskComandoVoltar()
    {
        // Only the selected product's real sections are checked for unsaved measurements.
        if (ProdutoSelecionado != null && ProdutoSelecionado.SecoesReais.Any(s => s.PrecisaSalvar))
        {
            var result = await MessageDialog.ShowQuestionAsync(
                StringsFertil.AlteracoesNaoSalvarConteudo,
                StringsFertil.AlteracoesNaoSalvasTitulo
            );

            if (result == MessageDialogResult.Negative)
                return;
        }

        // Controller-specific data is restored for any answer other than Negative, whether or not
        // anything was unsaved.
        await RestaurarDadosControladorEspecifico();

        await base.TaskComandoVoltar();
    }
    
    protected async Task CarregarParametros()
    {
        // Locks both selections while loading; the finally releases them even if a load step
        // throws.
        Carregando = true;

        try
        {
            // Products and their sections must exist before the subclass loads configurations,
            // because CarregarConfiguracoesSecoes reads the sections of Produtos.
            CarregarProdutos();
            
            await CarregarConfiguracoesSecoes();
        }
        finally
        {
            Carregando = false;
        }
    }

    protected void CarregarProdutos()
    {
        Requires.NotNull(ModeloControlador, nameof(ModeloControlador));

        Requires.NotNull(ModeloControlador.Parametros, "ModeloControlador.Parametros");

        Produtos.Clear();

        // Each product name falls back to a localized default when the parameter is null; any
        // identity not listed yields no products.
        string[] nomesProdutos = identidadeControlador switch
        {
            IdentidadeTipoControladorFertil.Produto1Hidraulico or IdentidadeTipoControladorFertil.Produto1Posicional or IdentidadeTipoControladorFertil.Produto1HidraulicoZalrevia or IdentidadeTipoControladorFertil.Produto1PosicionalZalrevia =>
            [
                ModeloControlador.Parametros.NomeProdutoP1 ?? StringsFertil.ApresentacaoVelocidadeSimuladaProduto1,
            ],
            IdentidadeTipoControladorFertil.Produto2Hidraulico or IdentidadeTipoControladorFertil.Produto2Posicional =>
            [
                ModeloControlador.Parametros.NomeProdutoP1 ?? StringsFertil.ApresentacaoVelocidadeSimuladaProduto1,
                ModeloControlador.Parametros.NomeProdutoP2 ?? StringsFertil.ApresentacaoVelocidadeSimuladaProduto2,
            ],
            IdentidadeTipoControladorFertil.Produto3Hidraulico or IdentidadeTipoControladorFertil.Produto3Posicional =>
            [
                ModeloControlador.Parametros.NomeProdutoP1 ?? StringsFertil.ApresentacaoVelocidadeSimuladaProduto1,
                ModeloControlador.Parametros.NomeProdutoP2 ?? StringsFertil.ApresentacaoVelocidadeSimuladaProduto2,
                ModeloControlador.Parametros.NomeProdutoP3 ?? StringsFertil.ApresentacaoVelocidadeSimuladaProduto3,
            ],
            _ => []
        };

        // IndiceProduto is 1-based to match the P1/P2/P3 switches elsewhere; a two-product
        // identity gives products 1 and 2.
        for (int i = 1; i <= nomesProdutos.Length; i++)
        {
            var produto = new DadosRpmMaximoProduto
            {
                IndiceProduto = i,
                Nome = nomesProdutos[i - 1],
            };

            Produtos.Add(produto);

            // ObterSecoes is an iterator, so its body, including the null check, runs only when it
            // is enumerated here.
            produto.Secoes.AddRange(ObterSecoes(produto.IndiceProduto));
        }
    }

    protected IEnumerable<DadosRpmMaximoSecao> ObterSecoes(int indiceProduto)
    {
        Requires.NotNull(ModeloControlador!.DispositivoControlando, "ModeloControlador!.DispositivoControlando");

        // The all-sections entry is added only when there are two or more sections and always
        // comes first; with three sections the list is all, Secao 1, Secao 2, Secao 3, with
        // IndiceSecao -1, 0, 1, 2.
        if (ModeloControlador!.DispositivoControlando!.Secoes.Count > 1)
        {
            yield return CriarOpcaoTodasSecoes(indiceProduto);
        }

        for (int i = 0; i < ModeloControlador.DispositivoControlando!.Secoes.Count; i++)
        {
            var secao = new DadosRpmMaximoSecao
            {
                IndiceSecao = i,
                IndiceProduto = indiceProduto,
                Nome = $"{StringsFertil.Secao} {i + 1}"
            };

            // A null stored maximum becomes 0; ParametrosSecaoEditavel must have an entry for
            // every device section index.
            secao.RpmMaximo = indiceProduto switch
            {
                1 => ModeloControlador.ParametrosSecaoEditavel[i].RpmMaximoP1.GetValueOrDefault(),
                2 => ModeloControlador.ParametrosSecaoEditavel[i].RpmMaximoP2.GetValueOrDefault(),
                3 => ModeloControlador.ParametrosSecaoEditavel[i].RpmMaximoP3.GetValueOrDefault(),
                _ => throw new NotSupportedException()
            };

            secao.IdentidadeComponente = ObterIdentidadeComponente(
                indiceProduto,
                i
            );

            yield return secao;
        }
    }

    protected DadosRpmMaximoSecao CriarOpcaoTodasSecoes(int indiceProduto)
    {
        // IndiceSecao -1 marks the aggregate entry, which has no matching parameter row.
        var secao = new DadosRpmMaximoSecao
        {
            IndiceSecao = -1,
            IndiceProduto = indiceProduto,
            Nome = StringsFertil.TodasAsSecoes
        };
        
        // Max over nullable values skips nulls: stored P1 maxima 800, null and 950 give 950, and
        // all-null gives null, which becomes 0.
        secao.RpmMaximo = indiceProduto switch
        {
            1 => ModeloControlador!.ParametrosSecaoEditavel.Max(s => s.RpmMaximoP1).GetValueOrDefault(),
            2 => ModeloControlador!.ParametrosSecaoEditavel.Max(s => s.RpmMaximoP2).GetValueOrDefault(),
            3 => ModeloControlador!.ParametrosSecaoEditavel.Max(s => s.RpmMaximoP3).GetValueOrDefault(),
            _ => throw new NotSupportedException(),
        };

        return secao;
    }

    /// <summary>
    /// Products 1, 2 and 3 map to ComponenteTeorico0, ComponenteTeorico2 and ComponenteTeorico4 of
    /// the section; any other product index gives null.
    /// </summary>
    protected IdentidadeComponente? ObterIdentidadeComponente(
        int indiceProduto,
        int indiceSecao
    ) => indiceProduto switch
    {
        1 => ModeloControlador!.DispositivoControlando!.SecoesComponente![indiceSecao].ComponenteTeorico0.IdentidadeComponente,
        2 => ModeloControlador!.DispositivoControlando!.SecoesComponente![indiceSecao].ComponenteTeorico2.IdentidadeComponente,
        3 => ModeloControlador!.DispositivoControlando!.SecoesComponente![indiceSecao].ComponenteTeorico4.IdentidadeComponente,
        _ => null
    };

    /// <summary>
    /// Same product-to-component mapping as ObterIdentidadeComponente, returning the theoretical
    /// component's own identity.
    /// </summary>
    protected IdentidadeComponenteTeorico? ObterIdentidadeComponenteTeorico(
        int indiceProduto,
        int indiceSecao
    ) => indiceProduto switch
    {
        1 => ModeloControlador!.DispositivoControlando!.SecoesComponente![indiceSecao].ComponenteTeorico0.Identidade,
        2 => ModeloControlador!.DispositivoControlando!.SecoesComponente![indiceSecao].ComponenteTeorico2.Identidade,
        3 => ModeloControlador!.DispositivoControlando!.SecoesComponente![indiceSecao].ComponenteTeorico4.Identidade,
        _ => null
    };

    /// <summary>
    /// A default-constructed identity counts as invalid; NotNullWhen lets callers use the argument
    /// without null checks after a true result.
    /// </summary>
    protected bool ValidaIdentidadeComponente(
        [System.Diagnostics.CodeAnalysis.NotNullWhen(true)] IdentidadeComponente? identidadeComponente
    )
        => identidadeComponente != null
        && identidadeComponente != new IdentidadeComponente();
    
    protected virtual void OnProdutoSelecionadoChanged()
    {
        if (ProdutoSelecionado == null)
            return;

        // Post queues the assignment on the synchronization context instead of running it inside
        // this setter, so the first section (the aggregate when present) is selected afterwards.
        SynchronizationContext.Post(_ =>
        {
            SecaoSelecionada = ProdutoSelecionado.Secoes.FirstOrDefault();
        }, null);

        // A new product starts with saving disabled; OnSecaoSelecionadaChanged may enable it again
        // when the queued section selection runs.
        SalvarHabilitado = false;
    }

    protected virtual void OnSecaoSelecionadaChanged()
    {
        if (SecaoSelecionada == null)
            return;

        // The live reading is reset on every selection; the recorded maximum is kept.
        SecaoSelecionada.RpmAtual = 0;

        // A finished section shows full progress, anything else shows none.
        ProgressoAtual = SecaoSelecionada.TesteConcluido
            ? 100
            : 0;

        SalvarHabilitado = !TesteIniciado && SecaoSelecionada.PrecisaSalvar;
    }

    protected virtual void AtualizarDadosSecao(
        DadosRpmMaximoSecao secao,
        float rpm
    )
    {
        // Readings are taken only during a test, for the selected section or for any section when
        // the aggregate entry is selected.
        if (TesteIniciado && SecaoSelecionada != null && (SecaoSelecionada.SecaoGlobal || SecaoSelecionada == secao))
        {
            // Keeps the highest reading: with RpmMaximo 900 a reading of 950 raises it to 950,
            // while 800 leaves 900.
            if (secao.RpmMaximo < rpm)
            {
                secao.RpmMaximo = rpm;
            }

            secao.RpmAtual = rpm;

            // A reading below 5 after the first 10% of the test (one second) marks the section as
            // not communicating; AguardarProgresso reacts on its next tick.
            if (secao.RpmAtual < 5 && ProgressoAtual > 10)
            {
                secao.SemComunicacao = true;
            }

            // The aggregate entry mirrors the real section with the highest maximum, taken from
            // the selected product rather than from the section's own product.
            var secaoGlobal = ProdutoSelecionado.Secoes.FirstOrDefault(s => s.SecaoGlobal);

            if (secaoGlobal != null)
            {
                var dadosSecao = ProdutoSelecionado.SecoesReais.MaxBy(s => s.RpmMaximo);
                secaoGlobal.RpmMaximo = dadosSecao.RpmMaximo;
                secaoGlobal.RpmAtual = dadosSecao.RpmAtual;
            }
        }
    }

    private Task CarregarConfiguracoesSecoes()
    {
        // Covers every real section of every product in one call.
        return CarregarConfiguracoesSecoesEspecifico(Produtos.SelectMany(s => s.SecoesReais));
    }
    
    /// <summary>
    /// Starts a test only when none is running and both a product and a section are selected.
    /// </summary>
    private async Task FuncaoIniciarTesteRpm()
    {
        if (TesteIniciado || SecaoSelecionada == null || ProdutoSelecionado == null)
            return;

        SalvarHabilitado = false;
        Carregando = true;
        // Captures the selection so every later await works on the same objects even if the user's
        // selection changes.
        var produto = ProdutoSelecionado;
        var secao = SecaoSelecionada;

        ProgressoAtual = 0d;

        // The aggregate entry resets every entry of the product, itself included; a single section
        // resets only itself.
        var secoesAlvo = secao.SecaoGlobal
            ? produto.Secoes
            : [secao];

        foreach (var s in secoesAlvo)
        {
            s.ResetarTeste();
        }

        var configurado = secao.SecaoGlobal
            ? await ConfigurarTodasSecoes(produto)
            : await ConfigurarSecao(produto, secao);

        // A configuration failure has already restored data and shown its dialog, so only the
        // loading lock is released here.
        if (configurado == false)
        {
            Carregando = false;
            return;
        }

        // The test counts as started only if the RpmTeste command was accepted; a failed send has
        // already restored the data.
        TesteIniciado = secao.SecaoGlobal
            ? await EnviarComandoTodasSecoes(produto, secao, RpmTeste)
            : await EnviarComandoSecao(produto, secao, RpmTeste);
        Carregando = false;

        if (!TesteIniciado)
            return;

        // Completion is applied only when the timer ran to the end; a stop or a communication
        // failure returns false.
        bool concluido = await AguardarProgresso(secao, produto);

        if (concluido)
            AoConcluirTeste(produto, secao);
    }

    private async Task FuncaoPararTesteRpm()
    {
        if (SecaoSelecionada == null || ProdutoSelecionado == null)
            return;

        // Sends 0 RPM first, then restores the affected entries; clearing TesteIniciado makes
        // AguardarProgresso return false on its next tick.
        await PararTesteRpm(ProdutoSelecionado, SecaoSelecionada);

        var secoesAlvo = SecaoSelecionada.SecaoGlobal
            ? ProdutoSelecionado.Secoes
            : [SecaoSelecionada];

        foreach (var secao in secoesAlvo)
        {
            secao.RestaurarDados();
        }

        TesteIniciado = false;
        ProgressoAtual = 0;
    }

    /// <summary>
    /// Stopping is sending 0 RPM; with alertarNaFalha false a failure shows no dialog and restores
    /// nothing.
    /// </summary>
    private Task<bool> PararTesteRpm(
        DadosRpmMaximoProduto produto,
        DadosRpmMaximoSecao secao,
        bool alertarNaFalha = true
    ) => secao.SecaoGlobal
        ? EnviarComandoTodasSecoes(produto, secao, 0, alertarNaFalha)
        : EnviarComandoSecao(produto, secao, 0, alertarNaFalha);

    private async ValueTask<bool> ConfigurarTodasSecoes(
        DadosRpmMaximoProduto produto
    )
    {
        // All real sections are configured concurrently and the result is false if any one fails.
        var resultados = await Task.WhenAll(produto.SecoesReais.Select(secao =>
            ConfigurarSecaoEspecifico(secao, RpmTeste).AsTask()
        ));

        bool houveFalha = resultados.Any(r => !r);

        if (houveFalha)
        {
            // The dialog is started without awaiting so the restore steps run while it is open; it
            // is awaited last.
            var mensagemTask = MessageDialog.ShowAsync(
                StringsFertil.FalhaExecutarTodasSecoesConteudo,
                StringsFertil.FalhaExecutarTodasSecoesTitulo,
                EventLevel.Important
            );

            foreach (var opcao in produto.Secoes)
                opcao.RestaurarDados();

            await RestaurarDadosControladorEspecifico();
            
            await mensagemTask;
        }

        return !houveFalha;
    }

    private async ValueTask<bool> ConfigurarSecao(
        DadosRpmMaximoProduto produto,
        DadosRpmMaximoSecao secao
    )
    {
        // Same failure path as ConfigurarTodasSecoes for one section, with a message holding the
        // 1-based section number and the product name.
        var houveFalha = !await ConfigurarSecaoEspecifico(secao, RpmTeste);

        if (houveFalha)
        {
            var mensagem = StringsFertil.FalhaExecutarSecaoConteudo;
            var mensagemFormatada = string.Format(
                CultureInfo.InvariantCulture,
                mensagem,
                secao.IndiceSecao + 1,
                produto.Nome
            );

            var mensagemTask = MessageDialog.ShowAsync(
                mensagemFormatada,
                StringsFertil.FalhaExecutarSecaoTitulo,
                EventLevel.Important
            );

            secao.RestaurarDados();

            await RestaurarDadosControladorEspecifico();

            await mensagemTask;
        }

        return !houveFalha;
    }

    private async Task<bool> EnviarComandoTodasSecoes(
        DadosRpmMaximoProduto produto,
        DadosRpmMaximoSecao secao,
        float rpm,
        bool alertarNaFalha = true
    )
    {
        // Sends the RPM to all real sections concurrently; failure means at least one send
        // returned false.
        var resultados = await Task.WhenAll(produto.SecoesReais.Select(c => EnviarComandoControlador(c, rpm)));

        bool houveFalha = resultados.Any(r => !r);

        if (houveFalha && alertarNaFalha)
        {
            var mensagemTask = MessageDialog.ShowAsync(
                StringsFertil.FalhaExecutarTodasSecoesConteudo,
                StringsFertil.FalhaExecutarTodasSecoesTitulo,
                EventLevel.Important
            );
            
            // On failure every real section is sent 0 RPM and restored, even the ones that
            // accepted the command.
            await Task.WhenAll(produto.SecoesReais.Select(async d =>
            {
                await EnviarComandoControlador(d, 0);
                d.RestaurarDados();
            }));

            // Marking the aggregate entry as not communicating is skipped when alertarNaFalha is
            // false, but the method still returns false.
            secao.SemComunicacao = true;
            secao.RestaurarDados();

            await mensagemTask;
        }

        return !houveFalha;
    }

    private async Task<bool> EnviarComandoSecao(
        DadosRpmMaximoProduto produto,
        DadosRpmMaximoSecao secao,
        float rpm,
        bool alertarNaFalha = true
    )
    {
        // Unlike the all-sections path, a failure here sends no 0 RPM command; it restores the
        // section before awaiting the dialog.
        bool houveFalha = !await EnviarComandoControlador(secao, rpm);

        if (houveFalha && alertarNaFalha)
        {
            var mensagem = StringsFertil.FalhaExecutarSecaoConteudo;
            var mensagemFormatada = string.Format(
                CultureInfo.InvariantCulture,
                mensagem,
                secao.IndiceSecao + 1,
                produto.Nome
            );
            secao.RestaurarDados();

            await MessageDialog.ShowAsync(
                mensagemFormatada,
                StringsFertil.FalhaExecutarSecaoTitulo,
                EventLevel.Important
            );
        }

        return !houveFalha;
    }

    private async Task<bool> AguardarProgresso(
        DadosRpmMaximoSecao secao,
        DadosRpmMaximoProduto produto
    )
    {
        // Each tick adds 100 ms and progress is elapsed / TempoCalibracao * 100: after 25 ticks
        // elapsed is 2500 and progress 25.
        var passo = TimeSpan.FromMilliseconds(100);
        var tempoDecorrido = 0d;

        using var timer = new PeriodicTimer(passo);

        // The tick is awaited before the elapsed check, so after the 100th tick (progress 100) one
        // more tick passes before the method returns true.
        while (await timer.WaitForNextTickAsync() && tempoDecorrido < TempoCalibracao)
        {
            if (!TesteIniciado)
            {
                ProgressoAtual = 0;

                return false;
            }

            tempoDecorrido += passo.TotalMilliseconds;

            ProgressoAtual = Math.Min(tempoDecorrido / TempoCalibracao * 100, 100);

            // The 10% threshold matches the one AtualizarDadosSecao uses to flag a section.
            if (ProgressoAtual > 10 && secao.SemComunicacao)
            {
                var mensagem = StringsFertil.FalhaExecutarSecaoConteudo;
                var mensagemFormatada = string.Format(
                    CultureInfo.InvariantCulture,
                    mensagem,
                    secao.IndiceSecao + 1,
                    ProdutoSelecionado!.Nome
                );

                // The dialog is not awaited so the test ends at once.
                MessageDialog.ShowAsync(
                    mensagemFormatada,
                    StringsFertil.FalhaExecutarSecaoTitulo,
                    EventLevel.Important
                ).Forget();

                secao.RestaurarDados();

                ProgressoAtual = 0;
                TesteIniciado = false;

                // Stops with alerts off so this failure produces only the dialog already shown.
                PararTesteRpm(produto, secao, false).Forget();

                return false;
            }
            
            // With the aggregate entry selected, any real section flagged as not communicating
            // aborts the whole product's test.
            if (ProgressoAtual > 10 && secao.SecaoGlobal && produto.SecoesReais.Any(s => s.SemComunicacao))
            {
                MessageDialog.ShowAsync(
                    StringsFertil.FalhaExecutarTodasSecoesConteudo,
                    StringsFertil.FalhaExecutarTodasSecoesTitulo,
                    EventLevel.Important
                ).Forget();
                
                secao.SemComunicacao = true;

                PararTesteRpm(produto, secao, false).Forget();

                ProgressoAtual = 0;
                TesteIniciado = false;

                foreach (var item in produto.Secoes)
                {
                    item.RestaurarDados();
                }

                return false;
            }
        }

        return true;
    }

    private void AoConcluirTeste(
        DadosRpmMaximoProduto produto,
        DadosRpmMaximoSecao secao
    )
    {
        // The aggregate entry marks every entry of the product as tested, including itself.
        var secoesAlvo = secao.SecaoGlobal
            ? produto.Secoes
            : [secao];

        foreach (var s in secoesAlvo)
        {
            s.TesteConcluido = true;
        }

        // Saving depends on the whole product's real sections, not just on the ones tested now.
        SalvarHabilitado = ProdutoSelecionado.SecoesReais.Any(s => s.PrecisaSalvar);
        // The product stays locked so the measurements are saved or cleared before another product
        // is chosen.
        BloquearSelecaoProduto = true;
        TesteIniciado = false;

        // The 0 RPM stop is sent with alerts on but not awaited, so a failure dialog may appear
        // after the completion dialog.
        PararTesteRpm(produto, secao).Forget();

        MessageDialog.ShowAsync(
            StringsFertil.TesteRPMConcluidoConteudo,
            StringsFertil.TesteRPMConcluidoTitulo,
            EventLevel.Important
        );
    }
    
    private async Task FuncaoSalvar()
    {
        if (ProdutoSelecionado == null || SecaoSelecionada == null)
            return;

        // Every real section of the product must be tested before anything is written.
        bool todasTestadas = await TodasSecoesTestadas();

        if (todasTestadas == false)
            return;

        Carregando = true;

        // Each section's measured maximum replaces the stored value for the selected product, at
        // the section's own index.
        foreach (var secao in ProdutoSelecionado.SecoesReais)
        {
            switch (ProdutoSelecionado.IndiceProduto)
            {
                case 1:
                    ModeloControlador!.ParametrosSecaoEditavel[secao.IndiceSecao].RpmMaximoP1 = secao.RpmMaximo;
                    break;
                case 2:
                    ModeloControlador!.ParametrosSecaoEditavel[secao.IndiceSecao].RpmMaximoP2 = secao.RpmMaximo;
                    break;
                case 3:
                    ModeloControlador!.ParametrosSecaoEditavel[secao.IndiceSecao].RpmMaximoP3 = secao.RpmMaximo;
                    break;
                default:
                    throw new NotSupportedException();
            }
        }

        // The && short-circuits: the controller-specific save runs only when the base save
        // succeeded.
        bool salvo = await TaskComandoSalvar() && await SalvarControladorEspecifico();

        MessageDialog.ShowAsync(
            salvo ? StringsFertil.ConfiguracoesSalvas : StringsFertil.ErroSalvandoConfiguracoes,
            salvo ? StringsFertil.Sucesso : StringsFertil.Erro,
            EventLevel.Important
        );

        // A successful save reloads everything from the stored parameters, keeping the current
        // selection indices.
        if (salvo)
        {
            await Limpar();
        }

        // After a failure saving stays enabled and the product stays locked so the user can retry.
        SalvarHabilitado = !salvo;
        BloquearSelecaoProduto = !salvo;
        Carregando = false;
    }

    private async Task<bool> TodasSecoesTestadas()
    {
        // Only the first untested section is reported, with its 1-based number formatted in the
        // current culture.
        var secaoSemTeste = ProdutoSelecionado.SecoesReais.FirstOrDefault(s => s.PrecisaTestar);

        if (secaoSemTeste != null)
        {
            var mensagem = StringsFertil.TesteRPMPendenteConteudo;
            var mensagemFormatada = string.Format(
                CultureInfo.CurrentCulture,
                mensagem,
                secaoSemTeste.IndiceSecao + 1,
                ProdutoSelecionado.Nome
            );

            await MessageDialog.ShowAsync(
                mensagemFormatada,
                StringsFertil.TesteRPMPendenteTitulo,
                EventLevel.Important
            );

            // Selecting the untested section moves the user to where the next test is needed.
            SecaoSelecionada = secaoSemTeste;

            return false;
        }

        return true;
    }

    private async Task FuncaoLimparTeste()
    {
        if (SecaoSelecionada == null || ProdutoSelecionado == null)
            return;

        var questionar = await MessageDialog.ShowQuestionAsync(
            StringsFertil.CancelarTesteRPMConteudo,
            StringsFertil.CancelarTeste
        );

        if (questionar == MessageDialogResult.Negative)
            return;

        // Controller-specific data is restored before the reload so the reload reads the restored
        // state.
        await RestaurarDadosControladorEspecifico();

        await Limpar();

        BloquearSelecaoProduto = false;
        SalvarHabilitado = false;
        TesteIniciado = false;
    }

    private async Task Limpar()
    {
        // Indices are taken before reloading because CarregarParametros replaces every product and
        // section object.
        int indiceSelecaoProdutoAtual = Produtos.IndexOf(ProdutoSelecionado);

        int indiceSelecaoSecaoAtual = ProdutoSelecionado.Secoes.IndexOf(SecaoSelecionada);

        await CarregarParametros();

        // Setting the product also queues OnProdutoSelecionadoChanged's first-section selection.
        ProdutoSelecionado = Produtos[indiceSelecaoProdutoAtual];

        // Queued after that first-section assignment, so on a context that runs posts in order the
        // saved section index is what remains selected.
        SynchronizationContext.Post(_ =>
        {
            SecaoSelecionada = ProdutoSelecionado.Secoes[indiceSelecaoSecaoAtual];
        }, null);
    }
    
    /// <summary>
    /// The returned subscriptions are kept until OnRunFinishing disposes them.
    /// </summary>
    protected abstract IDisposable[] RegistrarEventosMotor();
    
    /// <summary>
    /// Receives 0 RPM when a test is stopped and RpmTeste when it starts; false means the command
    /// failed.
    /// </summary>
    protected abstract Task<bool> EnviarComandoControlador(
        DadosRpmMaximoSecao secao,
        float rpm
    );

    protected abstract Task<bool> SalvarControladorEspecifico();
    
    /// <summary>
    /// Called on leaving, on clearing and after a failed configuration.
    /// </summary>
    protected abstract Task RestaurarDadosControladorEspecifico();

    /// <summary>
    /// Receives RpmTeste as the maximum setpoint before the start command is sent.
    /// </summary>
    protected abstract ValueTask<bool> ConfigurarSecaoEspecifico(
        DadosRpmMaximoSecao secao,
        float rpmSetPointMax
    );

    protected abstract Task CarregarConfiguracoesSecoesEspecifico(
        IEnumerable<DadosRpmMaximoSecao> secoes
    );

    /// <summary>
    /// Delegates to the base; the event subscriptions are released in OnRunFinishing, not here.
    /// </summary>
    void IDisposable.Dispose() => base.Dispose();
}
