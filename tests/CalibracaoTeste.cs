/*
 * Drives the fertilizer calibration screens end to end: the hydraulic screen, the positional
 * screen and the older screen (Antiga). Abrir builds a Maquina for the given controller type,
 * loads the controller through FabricaControladorFertil, saves the calibration speed and turns,
 * and starts it. It then pushes the chosen screen with the controller as input. Everything created
 * goes into descartar, which Dispose releases after each test. Tests run the motors, wait with
 * Maquina.Esperar or a fixed delay, and add collected weights. They then check the parameters read
 * back over the bus and the calibration alarm in the cadastro.
 */
using System.Windows.Input;
using Solribex.Framework.Aplicacao.Messaging;
using Solribex.Maquina.Cadastro.ServicoAplicacao.DominioControlador.ModuloFertil.Alarmes;
using Solribex.Maquina.Cadastro.ServicoAplicacao.DominioControlador.ModuloFertil.TiposAplicacao;
using Solribex.Maquina.Cadastro.ServicoAplicacao.DominioControlador.ModuloFertil.TiposControlador;
using Solribex.Maquina.Controladores.ControladorFertil.ModeloApresentacao.Cadastro;
using Solribex.Maquina.Controladores.ControladorFertil.ModeloApresentacao.Controladores;
using Solribex.Maquina.Embarcado.Componentes.Mensagens.ModuloFrequencia.ControladoresMotor;
using Solribex.Maquina.Embarcado.Componentes.Mensagens.ModuloFrequencia.ControladoresMotor.Dados;
using Solribex.Maquina.Embarcado.Componentes.Mensagens.ModuloFrequencia.ControladoresMotor.Eventos;
using Solribex.Maquina.Embarcado.Componentes.Mensagens.ModuloFrequencia.ControladoresMotorPosicional;
using Solribex.Maquina.Embarcado.Componentes.Mensagens.ModuloFrequencia.ControladoresMotorPosicional.Dados;
using Solribex.Maquina.Mensagens.ModuloControlador.DispositivosControlando;
using Solribex.Presentation.View;
using static Solribex.Maquina.Cadastro.ServicoAplicacao.DominioControlador.ModuloFertil.TiposControlador.IdentidadeTipoControladorFertil;

namespace Solribex.Maquina.Controladores.ControladorFertil.ModeloApresentacao.Tests;

/// <summary>
/// As telas de calibracao como o anfitriao as corre: numa maquina de 2 secoes do tipo dado, com o controlador
/// carregado e iniciado (sessao de trabalho aberta) e 6000 rpm de calibracao (100 voltas: cerca de 1 s).
/// </summary>
public sealed class CalibracaoTeste : IDisposable
{
    /// <summary>
    /// Everything a test creates (machines, controllers, handler registrations), in the order it
    /// was created.
    /// </summary>
    private readonly List<IDisposable> descartar = [];

    /// <summary>
    /// Enumerable.Reverse is called explicitly because List.Reverse would reverse in place and
    /// return nothing. Releasing the newest first disposes each controller and registration before
    /// the machine it was made on.
    /// </summary>
    public void Dispose() => Enumerable.Reverse(descartar).ToList().ForEach(d => d.Dispose());

    /// <summary>
    /// The tests deconstruct this as (maquina, controlador, tela, dialogo).
    /// </summary>
    private sealed record Bancada<T>(Maquina Maquina, ModeloControladorFertil Controlador, T Tela, DialogoTeste Dialogo);

    /// <summary>
    /// Two sections of width 5 unless larguras is given, and an empty array gives no sections.
    /// MotorQueNaoGira passes rpmMaximo 5 so the motors stay below the 10 rpm the screen needs.
    /// </summary>
    private async Task<Bancada<T>> Abrir<T>(IdentidadeTipoControladorFertil tipo, Func<Bus, NavigationController, MessageDialog, SynchronizationContext, T> criar,
        float rpmMaximo = 6000, int? motores = null, int? voltas = null, float[]? larguras = null) where T : ModeloApresentacaoBase<ModeloControladorFertil>
    {
        var maquina = new Maquina(larguras ?? [5, 5], rpmMaximo, motores, tipo);
        descartar.Add(maquina);
        var controlador = await maquina.Carregar((b, s) => new FabricaControladorFertil(b, s).Criar(tipo));
        descartar.Add(controlador);
        (controlador.ParametrosEditaveis.RpmCalibracaoP1, controlador.ParametrosEditaveis.VoltasCalibracaoP1) = (6000, voltas);
        // The values just set are saved to the cadastro before the controller starts.
        await controlador.SalvarConfiguracao();
        await controlador.Inicializar();
        var navegacao = new NavigationController();
        var dialogo = new DialogoTeste();
        // A plain SynchronizationContext posts callbacks to the thread pool, so screen updates can
        // arrive on other threads while the test waits.
        var tela = criar(maquina.Bus, navegacao, dialogo, new SynchronizationContext());
        // A screen that refuses the controller type makes Abrir throw, as
        // CadaTelaAceitaSoOsTiposDoSeuAcionamento expects.
        await navegacao.PushAsync(tela, controlador);
        return new(maquina, controlador, tela, dialogo);
    }

    private static ModeloApresentacaoCalibracaoHidraulico Hid(Bus b, NavigationController n, MessageDialog d, SynchronizationContext s) => new(b, n, d, s);

    private static ModeloApresentacaoCalibracaoPosicional Pos(Bus b, NavigationController n, MessageDialog d, SynchronizationContext s) => new(b, n, d, s);

    private static ModeloApresentacaoTesteCalibracao Antiga(Bus b, NavigationController n, MessageDialog d, SynchronizationContext s) => new(b, n, d, s);

    private static Task Executar(ICommand comando) => ((SynchronizedCommand)comando).ExecuteAsync();

    /// <summary>
    /// Each weight is entered and added in turn, for whichever section is selected at that moment.
    /// </summary>
    private static async Task AdicionarPesos(ModeloApresentacaoCalibracaoBase tela, params float[] pesos)
    {
        foreach (var peso in pesos)
        {
            tela.PesoColetado = peso;
            await Executar(tela.ComandoAdicionarPesoColetado);
        }
    }

    /// <summary> Os parametros gravados no cadastro: o geral e os das 2 secoes. </summary>
    private static async Task<ParametroTipoAplicacaoFertil[]> Registo(Maquina maquina, ModeloControladorFertil controlador)
    {
        // Reads back what the screen saved, keyed by the machine's device and the controller's
        // type.
        var p = (await maquina.Bus.Send(new ObterParametrosControlador(maquina.Dispositivo.Identidade.IdentidadeDispositivo, controlador.IdentidadeTipoControlador))).Value;
        // Index 0 is the general parameter and 1 and 2 are the two sections; the asserts rely on
        // this order.
        return [(ParametroTipoAplicacaoFertil)p.Geral, .. p.Secoes.Cast<ParametroTipoAplicacaoFertil>()];
    }

    /// <summary>
    /// Any entry with the SistemaCalibrado alarm counts, whether open or closed.
    /// </summary>
    private static bool CalibracaoApontada(Maquina maquina) =>
        maquina.Cadastro.Alarmes.Any(a => a.Apontamento.Identidade.IdentidadeAlarme == FabricaIdentidadeAlarmeFertil.SistemaCalibrado);

    [Fact]
    public async Task UmaSecao_RodaAsVoltasComProgressoEGravaAMediaPorVolta()
    {
        var (maquina, controlador, tela, dialogo) = await Abrir(Produto1Hidraulico, Hid);
        var comandos = new List<ComandoControladorMotor>();
        // Keeps only commands for the first motor; the registration goes into descartar so it is
        // released with the test.
        descartar.Add(maquina.Bus.RegisterEventHandler<ComandoControladorMotorAlterado>((e, _) =>
        {
            if (e.IdentidadeComponente == maquina.Motores[0]) comandos.Add(e.ComandoControladorMotor);
            return Task.CompletedTask;
        }));
        var giros = new List<uint>();
        // Progress values are collected under a lock because PropertyChanged can fire on a
        // thread-pool thread.
        tela.PropertyChanged += (_, e) => { if (e.PropertyName == nameof(tela.GiroAtualDoMotor)) lock (giros) giros.Add(tela.GiroAtualDoMotor); };
        int coletasFinalizadas = 0;
        // Counts the collection-finished popup instead of showing it.
        tela.MostrarPopupColetaFinalizada = new SynchronizedCommand(() => coletasFinalizadas++);

        // Items 1 and 2 are the two sections.
        tela.SecaoSelecionada = tela.ItensComboSecoes[1];
        await Executar(tela.ComandoIniciarCalibracao);
        // The run is already under way when the command returns; the test then waits for it to
        // end.
        Assert.True(tela.TesteEmAndamento);
        await Maquina.Esperar(() => !tela.TesteEmAndamento);

        // Exactly one command reached the motor: 6000 rpm for 100 turns.
        Assert.Equal([new ComandoControladorMotor(6000, 100)], comandos);
        Assert.Equal((0f, 100u), maquina.Estado(maquina.Motores[0]));
        // Progress was seen partway through, not only at 0 and 100.
        Assert.Contains(giros, g => g is > 0 and < 100);
        Assert.Equal((StringsFertil.TesteFinalizado, 100u, 1), (tela.TextoStatusDoTeste, tela.GiroAtualDoMotor, coletasFinalizadas));
        await AdicionarPesos(tela, 5.0f, 5.4f);
        // The mean of 5.0 and 5.4 kg is 5.2 kg over 100 turns, so 0.052 kg per turn, compared to 4
        // decimal places.
        Assert.Equal(0.052f, tela.CalibracaoAtualEmKgPorVolta, 4);
        tela.SecaoSelecionada = tela.ItensComboSecoes[2];
        // 6 kg over the same 100 turns gives section 2 0.06 kg per turn, without another run.
        await AdicionarPesos(tela, 6f);
        await Executar(tela.ComandoSalvarNovaCalibracao);

        var registo = await Registo(maquina, controlador);
        Assert.Equal(0.052f, registo[1].CalibracaoP1!.Value, 4);
        Assert.Equal(0.06f, registo[2].CalibracaoP1!.Value, 4);
        // The general value is the mean of the sections: (0.052 + 0.06) / 2 = 0.056.
        Assert.Equal(0.056f, registo[0].CalibracaoP1!.Value, 4);
        Assert.True(CalibracaoApontada(maquina));
        Assert.Equal((StringsFertil.CalibracaoSalva, StringsFertil.Sucesso), (dialogo.Mensagens[^1].Mensagem, dialogo.Mensagens[^1].Titulo));
    }

    [Fact]
    public async Task TodasAsSecoes_RodaOsDoisMotoresERateiaOPeso()
    {
        var (maquina, controlador, tela, _) = await Abrir(Produto1Posicional, Pos);
        // With no choice made, the screen starts on all sections.
        Assert.Equal(StringsFertil.TodasAsSecoes, tela.SecaoSelecionada);

        await Executar(tela.ComandoIniciarCalibracao);
        await Maquina.Esperar(() => !tela.TesteEmAndamento);

        Assert.All(maquina.Motores, m => Assert.Equal(100u, maquina.Estado(m).Voltas));
        // 10.4 kg over two sections is 5.2 kg each over 100 turns, so every entry, general
        // included, is 0.052.
        await AdicionarPesos(tela, 10.4f);
        await Executar(tela.ComandoSalvarNovaCalibracao);
        Assert.All(await Registo(maquina, controlador), p => Assert.Equal(0.052f, p.CalibracaoP1!.Value, 4));
    }

    /// <summary> Um motor que nao passa de 10 rpm em 3 s interrompe o teste com a falha; depois de sair da tela, nada acontece. </summary>
    [Fact]
    public async Task MotorQueNaoGiraInterrompeEm3s_SoComATelaAberta()
    {
        // Two benches with motors held to 5 rpm: one keeps its screen open, the other leaves right
        // after starting.
        var fica = await Abrir(Produto1Posicional, Pos, rpmMaximo: 5);
        var sai = await Abrir(Produto1Posicional, Pos, rpmMaximo: 5);
        await Executar(fica.Tela.ComandoIniciarCalibracao);
        await Executar(sai.Tela.ComandoIniciarCalibracao);
        // No weights were collected, so leaving does not ask and completes at once.
        await Executar(sai.Tela.ComandoVoltarVerificandoAlteracoes);
        Assert.True(sai.Tela.Completion.IsCompleted);

        // Waits in real time past the 3 s limit.
        await Task.Delay(3500);

        Assert.Equal((StringsFertil.FalhaExecutarSecaoConteudo, StringsFertil.FalhaExecutarSecaoTitulo), (fica.Dialogo.Mensagens[0].Mensagem, fica.Dialogo.Mensagens[0].Titulo));
        Assert.Equal((StringsFertil.TesteInterrompido, false), (fica.Tela.TextoStatusDoTeste, fica.Tela.TesteEmAndamento));
        // The failure also stopped every motor of the screen that stayed open.
        Assert.All(fica.Maquina.Motores, m => Assert.Equal(0, fica.Maquina.Estado(m).Rpm));
        // The screen that was left raised nothing after leaving.
        Assert.Empty(sai.Dialogo.Mensagens);
    }

    /// <summary> O anfitriao pergunta antes de sair quando ha pesos; Limpar os descarta e sai sem perguntar. </summary>
    [Fact]
    public async Task VoltarComPesosPergunta()
    {
        var (_, _, tela, dialogo) = await Abrir(Produto1Hidraulico, Hid);
        // Takes the view's place: it asks the dialog and goes back only on an affirmative answer.
        tela.MostrarPopupSairSemSalvar = new SynchronizedCommand(async () =>
        {
            if (await dialogo.ShowQuestionAsync("Sair sem salvar?") == MessageDialogResult.Affirmative) tela.ComandoVoltar.Execute(null);
        });
        await AdicionarPesos(tela, 8f);

        // A negative answer keeps the screen open.
        dialogo.Resposta = MessageDialogResult.Negative;
        await Executar(tela.ComandoVoltarVerificandoAlteracoes);
        Assert.Single(dialogo.Perguntas);
        Assert.False(tela.Completion.IsCompleted);

        // Clearing discards the weights, so the next Voltar leaves without a second question.
        await Executar(tela.ComandoLimpar);
        await Executar(tela.ComandoVoltarVerificandoAlteracoes);
        Assert.Single(dialogo.Perguntas);
        Assert.True(tela.Completion.IsCompleted);
    }

    /// <summary> Cada tela aceita os tipos do seu acionamento, com os produtos do tipo, e recusa os outros. </summary>
    [Fact]
    public async Task CadaTelaAceitaSoOsTiposDoSeuAcionamento()
    {
        foreach (var tipo in Enum.GetValues<IdentidadeTipoControladorFertil>())
        {
            // Which screen accepts a type is read from the type's enum name.
            bool hidraulico = tipo.ToString().Contains("Hidraulico"), posicional = tipo.ToString().Contains("Posicional");
            // "Produto" has 7 letters, so index 7 is the product digit; Produto1Hidraulico gives
            // 1, and names without Produto expect 0.
            int produtos = tipo.ToString().Contains("Produto") ? tipo.ToString()[7] - '0' : 0;
            foreach (var (aceita, criar) in new (bool, Func<Bus, NavigationController, MessageDialog, SynchronizationContext, ModeloApresentacaoCalibracaoBase>)[] { (hidraulico, Hid), (posicional, Pos) })
            {
                if (!aceita)
                {
                    await Assert.ThrowsAsync<InvalidOperationException>(() => Abrir(tipo, criar));
                    continue;
                }

                // An accepted type lists one entry per product; every bench opened in this loop is
                // disposed with the test.
                Assert.Equal(produtos, (await Abrir(tipo, criar)).Tela.ItensComboProdutos.Count);
            }
        }
    }

    /// <summary> Um dispositivo sem secoes abre a tela com as listas vazias; iniciar avisa a falha. </summary>
    [Fact]
    public async Task SemSecoes_AbreComAsListasVazias()
    {
        // No widths means no sections, yet the screen still opens.
        var (_, _, tela, dialogo) = await Abrir(Produto1Hidraulico, Hid, larguras: []);
        Assert.Equal((0, 0, false), (tela.ItensComboSecoes.Count, tela.ItensComboProdutos.Count, tela.Completion.IsCompleted));

        await Executar(tela.ComandoIniciarCalibracao);
        // Starting with nothing to run warns once and never enters the running state.
        Assert.Equal((StringsFertil.FalhaExecutarSecaoConteudo, false), (Assert.Single(dialogo.Mensagens).Mensagem, tela.TesteEmAndamento));
    }

    [Fact]
    public async Task PartidaFalhadaNaoImpedeOTesteSeguinte()
    {
        // One motor for two sections, so starting section 2 fails.
        var (_, _, tela, dialogo) = await Abrir(Produto1Hidraulico, Hid, motores: 1);
        tela.SecaoSelecionada = tela.ItensComboSecoes[2];
        await Executar(tela.ComandoIniciarCalibracao);
        Assert.Equal((StringsFertil.FalhaExecutarSecaoConteudo, StringsFertil.FalhaExecutarSecaoTitulo), (dialogo.Mensagens[0].Mensagem, dialogo.Mensagens[0].Titulo));
        Assert.False(tela.TesteEmAndamento);

        // Section 1 then runs to the end, so the failed start did not block the next one.
        tela.SecaoSelecionada = tela.ItensComboSecoes[1];
        await Executar(tela.ComandoIniciarCalibracao);
        await Maquina.Esperar(() => tela.TextoStatusDoTeste == StringsFertil.TesteFinalizado);
    }

    /// <summary> Parar envia o comando de parada mesmo quando a leitura do motor falha (sensor sem resposta). </summary>
    [Theory]
    [InlineData(Produto1Hidraulico, false)]
    [InlineData(Produto1Posicional, false)]
    [InlineData(Produto1Hidraulico, true)]
    [InlineData(Produto1Posicional, true)]
    public async Task PararComLeituraFalhadaParaOMotor(IdentidadeTipoControladorFertil tipo, bool antiga)
    {
        // Opened as the common base type so one helper serves the old screen and both new ones;
        // 1000 turns keep the motor running long enough to stop it midway.
        var (maquina, _, tela, _) = await Abrir<ModeloApresentacaoBase<ModeloControladorFertil>>(tipo, (b, n, d, s) =>
            antiga ? Antiga(b, n, d, s) : tipo == Produto1Hidraulico ? Hid(b, n, d, s) : Pos(b, n, d, s), voltas: 1000);
        // The old screen has its own command names for start and stop.
        var (iniciar, parar) = tela is ModeloApresentacaoTesteCalibracao t ? (t.ComandoIniciarTesteFertilPeso, t.ComandoPararTesteFertilPeso)
            : (((ModeloApresentacaoCalibracaoBase)tela).ComandoIniciarCalibracao, ((ModeloApresentacaoCalibracaoBase)tela).ComandoPararTesteFertilPeso);
        await Executar(iniciar);
        // Waits until the motor is actually turning before the reads are made to fail.
        await Maquina.Esperar(() => maquina.Estado(maquina.Motores[0]).Rpm > 0);

        // Registered only now, so the start was unaffected; this handler answers reads of the
        // motor controller with the generic failure.
        descartar.Add(maquina.Posicional
            ? maquina.Bus.RegisterHandler<ObterControladorMotorPosicional, Result<ControladorMotorPosicional, AvisosControladorMotorPosicional>>((_, _) =>
                Task.FromResult(Result<ControladorMotorPosicional, AvisosControladorMotorPosicional>.Falha(AvisosControladorMotorPosicional.Generico)))
            : maquina.Bus.RegisterHandler<ObterControladorMotor, Result<ControladorMotor, AvisosControladorMotor>>((_, _) =>
                Task.FromResult(Result<ControladorMotor, AvisosControladorMotor>.Falha(AvisosControladorMotor.Generico))));
        await Executar(parar);

        // Every motor must be at 0 rpm despite the failing reads.
        Assert.All(maquina.Motores, m => Assert.Equal(0, maquina.Estado(m).Rpm));
    }

    [Fact]
    public async Task TelaAntiga_UmaSecaoRodaEGravaComOsSeusComandos()
    {
        var (maquina, controlador, tela, dialogo) = await Abrir(Produto1Hidraulico, Antiga);
        tela.SecaoSelecionada = tela.ItensComboSecoes[1];

        await Executar(tela.ComandoIniciarTesteFertilPeso);
        await Maquina.Esperar(() => !tela.TesteEmAndamento);

        Assert.Equal((0f, 100u), maquina.Estado(maquina.Motores[0]));
        Assert.Equal((StringsFertil.TesteFinalizado, 100u), (tela.TextoStatusDoTeste, tela.GiroAtualDoMotor));
        // Same weights as UmaSecao_RodaAsVoltasComProgressoEGravaAMediaPorVolta, so the same 0.052
        // and 0.06 per turn are expected.
        foreach (var (secao, peso) in new[] { (1, 5.0f), (1, 5.4f), (2, 6f) })
        {
            tela.SecaoSelecionada = tela.ItensComboSecoes[secao];
            tela.PesoColetado = peso;
            await Executar(tela.ComandoAdicionarPesoColetado);
        }

        await Executar(tela.ComandoSalvarNovaCalibracao);
        var registo = await Registo(maquina, controlador);
        Assert.Equal(0.052f, registo[1].CalibracaoP1!.Value, 4);
        Assert.Equal(0.06f, registo[2].CalibracaoP1!.Value, 4);
        Assert.True(CalibracaoApontada(maquina));
        Assert.Equal((StringsFertil.CalibracaoSalva, StringsFertil.Sucesso), (dialogo.Mensagens[^1].Mensagem, dialogo.Mensagens[^1].Titulo));
    }

    [Fact]
    public async Task TelaAntiga_IsobusAvisaTipoInvalidoEVolta()
    {
        // The old screen warns once for Isobus and completes by itself while opening.
        var (_, _, tela, dialogo) = await Abrir(Isobus, Antiga);
        Assert.Equal(StringsFertil.TipoDeControladorInvalidoParaTesteDeCalibracao, Assert.Single(dialogo.Mensagens).Mensagem);
        Assert.True(tela.Completion.IsCompleted);
    }

    [Fact]
    public async Task TelaAntiga_TodasAsSecoesRateiaOPeso()
    {
        var (maquina, controlador, tela, _) = await Abrir(Produto1Posicional, Antiga);
        tela.PesoColetado = 10.4f;
        await Executar(tela.ComandoAdicionarPesoColetado);
        await Executar(tela.ComandoSalvarNovaCalibracao);

        var registo = await Registo(maquina, controlador);
        // Only the two sections are checked: 10.4 kg split in two, over 100 turns each, gives
        // 0.052.
        Assert.All(registo[1..], p => Assert.Equal(0.052f, p.CalibracaoP1!.Value, 4));
    }
}
