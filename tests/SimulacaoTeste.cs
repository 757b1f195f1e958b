/*
 * Tests the simulation screens over a loaded fertilizer controller. Carregar prepares the machine
 * and controller, and Abrir pushes the hydraulic or positional screen that fits the machine.
 * Commands run through SynchronizedCommand.ExecuteAsync, and motor rpm and doses are awaited with
 * Rodando and Aplicado. The test class keeps the machine, controller, open screen and any
 * calibration table in fields. Dispose pops the open screen before the machine is disposed.
 */
using System.Windows.Input;
using Solribex.Maquina.Cadastro.ServicoAplicacao.DominioControlador.ModuloFertil.TiposControlador;
using Solribex.Maquina.Controladores.ControladorFertil.ModeloApresentacao.Base;
using Solribex.Maquina.Controladores.ControladorFertil.ModeloApresentacao.Cadastro;
using Solribex.Maquina.Controladores.ControladorFertil.ModeloApresentacao.Controladores;
using Solribex.Presentation.View;
using Solribex.Presentation.View.UseCase;
using static Solribex.Maquina.Cadastro.ServicoAplicacao.DominioControlador.ModuloFertil.TiposControlador.IdentidadeTipoControladorFertil;

namespace Solribex.Maquina.Controladores.ControladorFertil.ModeloApresentacao.Tests;

/// <summary>
/// As telas de simulacao sobre um controlador carregado: 2 secoes de 5 m, calibracao 0.05 kg/volta, dose 200 kg/ha
/// e velocidade simulada 7.2 km/h gravada pela configuracao (rotacao teorica 240 por secao).
/// </summary>
public sealed class SimulacaoTeste : IDisposable
{
    private readonly DialogoTeste dialogo = new();
    private readonly NavigationController navegacao = new();
    private Maquina maquina = null!;
    private ModeloControladorFertil controlador = null!;
    /// <summary>
    /// Set by the factory only when a screen opens the calibration table, so it stays null
    /// otherwise.
    /// </summary>
    private ModeloApresentacaoTabelaCalibracao? tabela;
    /// <summary>
    /// The screen pushed by Abrir, which Dispose has to pop.
    /// </summary>
    private ModeloApresentacaoSimulacaoBase? aberta;

    /// <summary>
    /// The theoretical rpm 240 follows from 200 * 7.2 / 3.6 * 60 * 5 / (0.05 * 10000) = 240 for
    /// each 5 m section.
    /// </summary>
    private async Task<ModeloControladorFertil> Carregar(IdentidadeTipoControladorFertil tipo, int? motoresNaEletronica = null)
    {
        maquina = new([5, 5], motoresNaEletronica: motoresNaEletronica, tipo: tipo);
        controlador = await maquina.Carregar((b, s) => new FabricaControladorFertil(b, s).Criar(tipo));
        controlador.ParametrosEditaveis.VelocidadeSimulada = 7.2f;
        foreach (var secao in controlador.ParametrosSecaoEditavel)
            (secao.CalibracaoP1, secao.CalibracaoP2) = (0.05f, 0.05f);
        // Saving must succeed before the doses are set, or nothing later in the test means
        // anything.
        Assert.True(await controlador.SalvarConfiguracao());
        controlador.TrocarComando(200, 200);
        return controlador;
    }

    private async Task<ModeloApresentacaoSimulacaoBase> Abrir(IdentidadeTipoControladorFertil tipo, int? motoresNaEletronica = null, Action<ModeloControladorFertil>? ajustar = null)
    {
        await Carregar(tipo, motoresNaEletronica);
        // Ajustar runs after the configuration is saved and before the screen is pushed, so the
        // screen already sees its changes.
        ajustar?.Invoke(controlador);
        var contexto = new SynchronizationContext();
        var fabrica = new Factory<PresenterBase<ModeloApresentacaoTabelaCalibracao, EntradaTabelaCalibracao, Void>>(
            () => new(tabela = new(maquina.Bus, navegacao, contexto, dialogo)));
        // The machine's Posicional flag picks the screen type. Pushing a screen with the wrong
        // controller kind throws.
        ModeloApresentacaoSimulacaoBase tela = maquina.Posicional
            ? new ModeloApresentacaoSimulacaoPosicional(maquina.Bus, dialogo, contexto, navegacao, fabrica)
            : new ModeloApresentacaoSimulacaoHidraulico(maquina.Bus, dialogo, contexto, navegacao, fabrica);
        await navegacao.PushAsync(aberta = tela, controlador);
        return tela;
    }

    /// <summary>
    /// Every screen command must be a SynchronizedCommand, otherwise this cast throws. Awaiting
    /// ExecuteAsync lets the test continue only once the command has finished.
    /// </summary>
    private static Task Executar(ICommand comando, object? parametro = null) => ((SynchronizedCommand)comando).ExecuteAsync(parametro);

    /// <summary>
    /// Checks only the first rpms.Length motors, with rpms[i] for motor i, so Rodando(240) ignores
    /// the second motor.
    /// </summary>
    private Task Rodando(params float[] rpms) =>
        Maquina.Esperar(() => rpms.Select((rpm, i) => maquina.Estado(maquina.Motores[i]).Rpm == rpm).All(x => x));

    /// <summary>
    /// Waits until the product's real dose is within 0.01 of the expected one.
    /// </summary>
    private static Task Aplicado(SimulacaoProduto produto, float dose) => Maquina.Esperar(() => MathF.Abs(produto.DoseReal - dose) < 0.01f);

    [Fact]
    public async Task Inicio_ComandaARotacaoTeoricaEMostraADoseAplicadaPorSecaoEProduto()
    {
        var tela = await Abrir(Produto1Hidraulico);
        var produto = Assert.Single(tela.Produtos);
        Assert.Equal("Produto 1", produto.Nome);
        Assert.Equal([240f, 240f], produto.Secoes.Select(s => s.RpmTeorico));
        Assert.Equal((10d, false), (tela.Largura, tela.DefinirValorHabilitado));

        await Executar(tela.ComandoAlterarStatusTodasSecoes);
        await Rodando(240, 240);
        await maquina.Comandar(maquina.Motores[0], 110);
        await maquina.Comandar(maquina.Motores[1], 120);
        // Dose scales with rpm, 200 * rpm / 240: 110 gives 91.67 and 120 gives 100. The product
        // shows their mean, 95.83, and its error is (200 - 95.83) / 200 = 52.08 %.
        await Aplicado(produto, 95.83f);

        Assert.Equal(52.08f, produto.ErroDaDose, 0.01f);
        Assert.Equal(CorStatus.Vermelho, produto.StatusDose);
        Assert.Equal([(91.67f, 54.17f), (100f, 50f)], produto.Secoes.Select(s => (MathF.Round(s.DoseReal, 2), MathF.Round(s.ErroDaDose, 2))));
        Assert.Empty(dialogo.Mensagens);
    }

    [Fact]
    public async Task VelocidadeESecoes_RecomandamAsRotacoesEDeixamASecaoDesligadaForaDaDose()
    {
        var tela = await Abrir(Produto1Hidraulico);
        var produto = tela.Produto1!;
        await Executar(tela.ComandoAlterarStatusTodasSecoes);
        await Rodando(240, 240);
        await maquina.Comandar(maquina.Motores[0], 110);
        // 110 and 240 rpm give 91.67 and 200, for a mean of 145.83.
        await Aplicado(produto, 145.83f);

        // Parameter 1 switches off section 2, so that motor stops and only section 1's dose of
        // 91.67 counts.
        await Executar(tela.ComandoAlterarStatusSecao, 1);
        await Rodando(110, 0);
        await Aplicado(produto, 91.67f);

        // Speed steps by 0.5 km/h: 7.7 gives 240 * 7.7 / 7.2 = 256.67, reported as 256, and 6.7
        // gives 223.33, reported as 223. Motor 1 leaves its manual 110 and gets the new
        // theoretical rpm.
        await Executar(tela.ComandoIncrementarVelocidade);
        await Rodando(256, 0);
        await Executar(tela.ComandoDecrementarVelocidade);
        await Executar(tela.ComandoDecrementarVelocidade);
        Assert.Equal(6.7f, tela.VelocidadeSimulada, 0.001f);
        await Rodando(223, 0);

        // Toggling all sections goes from mixed to all off, with dose 0, and toggling again
        // switches on both, including the section that was off before.
        await Executar(tela.ComandoAlterarStatusTodasSecoes);
        await Rodando(0, 0);
        Assert.Equal(0, produto.DoseReal);
        await Executar(tela.ComandoAlterarStatusTodasSecoes);
        await Rodando(223, 223);
    }

    [Theory]
    [InlineData(Produto2Hidraulico, 2)]
    [InlineData(Produto1Hidraulico, 1)]
    public async Task TabelaDeCalibracao_AbreComOTipoESoOsSeusProdutosEDoses(IdentidadeTipoControladorFertil tipo, int produtos)
    {
        // Products 1 and 2 get doses 200 and 150, so switching products in the table shows which
        // dose it reads.
        var tela = await Abrir(tipo, ajustar: c => c.TrocarComando(200, 150));

        await Executar(tela.ComandoTabelaCalibracao);

        // The table lists only as many products as the controller type has.
        Assert.Equal(new[] { "Produto 1", "Produto 2" }.Take(produtos), tabela!.Produtos);
        Assert.Equal(tipo, tabela.ModeloControlador!.Identidade);
        Assert.Equal(200, tabela.DoseTeoricaMin);
        // With a single product, the last product is product 1, so the minimum stays at 200.
        tabela.ProdutoSelecionado = tabela.Produtos[^1];
        Assert.Equal(produtos == 2 ? 150 : 200, tabela.DoseTeoricaMin);
    }

    [Fact]
    public async Task SemMetas_ErroAte5PorCentoFicaVerdeEAte10Amarelo()
    {
        var tela = await Abrir(Produto1Hidraulico);
        var produto = tela.Produto1!;
        await Executar(tela.ComandoAlterarStatusTodasSecoes);
        await Rodando(240, 240);

        await maquina.Comandar(maquina.Motores[1], 220);
        // At 220 rpm section 2 applies 183.33, for a mean of 191.67 and an error of 4.17 %, which
        // is green. At 200 rpm the mean is 183.33 and the error 8.33 %, which is yellow.
        await Aplicado(produto, 191.67f);
        Assert.Equal(CorStatus.Verde, produto.StatusDose);
        await maquina.Comandar(maquina.Motores[1], 200);
        await Aplicado(produto, 183.33f);
        Assert.Equal(CorStatus.Amarelo, produto.StatusDose);
    }

    [Fact]
    public async Task Voltar_ParaTodosOsMotores()
    {
        var tela = await Abrir(Produto1Hidraulico);
        await Executar(tela.ComandoAlterarStatusTodasSecoes);
        await Rodando(240, 240);

        await Executar(tela.ComandoVoltar);

        await Rodando(0, 0);
        // Voltar also completes the screen, after stopping every motor.
        Assert.True(tela.Completion.IsCompleted);
    }

    [Fact]
    public async Task SimulacaoAntiga_AbreComOControladorEListaOsSeusProdutos()
    {
        await Carregar(Produto2Hidraulico);
        // The table factory throws, so the test fails if this old screen tries to open the
        // calibration table.
        var tela = new ModeloApresentacaoSimulacao(maquina.Bus, dialogo, new SynchronizationContext(), navegacao,
            new(() => throw new InvalidOperationException()));

        await navegacao.PushAsync(tela, controlador);

        // A two-product type shows products 1 and 2 and hides product 3, and both sessions start
        // off.
        Assert.Equal((true, true, false), (tela.Produto1Visivel, tela.Produto2Visivel, tela.Produto3Visivel));
        Assert.Equal("Distância Aplicada produto 2", tela.Produto2.Name);
        Assert.Equal([false, false], tela.ListaSessoes!.Select(s => s.Status));
    }

    [Fact]
    public async Task CadaTelaAceitaOsTiposDoSeuAcionamento_APosicionalComandaMotoresPosicionais()
    {
        await Carregar(Produto1Posicional);
        var hidraulica = new ModeloApresentacaoSimulacaoHidraulico(maquina.Bus, dialogo, new SynchronizationContext(), navegacao, new(() => throw new InvalidOperationException()));
        // The hydraulic screen rejects the positional controller. The machine is disposed by hand
        // because Abrir replaces the field, and aberta is still null, so Dispose never pops this
        // screen.
        await Assert.ThrowsAsync<InvalidOperationException>(() => navegacao.PushAsync(hidraulica, controlador));
        maquina.Dispose();

        var tela = await Abrir(Produto2Posicional);
        Assert.Equal(2, tela.Produtos.Count);
        await Executar(tela.ComandoAlterarStatusTodasSecoes);
        // A two-product positional machine has four motors, two per product, all at the
        // theoretical 240.
        await Rodando(240, 240, 240, 240);

        await Executar(tela.ComandoVoltar);
        await Rodando(0, 0, 0, 0);
    }

    [Fact]
    public async Task SecoesCalibradas_LimitamARotacaoAoMaximoMenos5EPermitemDefinirValor()
    {
        var tela = await Abrir(Produto1Hidraulico, ajustar: c =>
        {
            foreach (var secao in c.ParametrosSecaoEditavel)
                (secao.RpmMinimoP1, secao.RpmMaximoP1) = (50, 200);
        });
        // With rpm limits set on the sections, the screen shows width 0 and enables DefinirValor.
        Assert.Equal((0d, true), (tela.Largura, tela.DefinirValorHabilitado));

        await Executar(tela.ComandoAlterarStatusTodasSecoes);

        // The theoretical 240 is above the maximum of 200, so the command is capped at 200 - 5 =
        // 195.
        await Rodando(195, 195);
    }

    [Fact]
    public async Task SecaoSemCalibrar_NovaDoseOuVelocidadeNaoHabilitamDefinirValor()
    {
        var tela = await Abrir(Produto1Hidraulico);

        // Without rpm limits on the sections, neither a new dose nor a new speed enables
        // DefinirValor.
        tela.NovaDoseTeorica = 150;
        Assert.False(tela.DefinirValorHabilitado);
        tela.NovaVelocidadeSimulada = 9;
        Assert.False(tela.DefinirValorHabilitado);
    }

    [Fact]
    public async Task MotorQueNaoResponde_MostraAFalhaDaSecao()
    {
        // Only one motor exists in the electronics, so section 2's command fails while motor 1
        // still runs.
        var tela = await Abrir(Produto1Hidraulico, motoresNaEletronica: 1);

        await Executar(tela.ComandoAlterarStatusTodasSecoes);

        await Rodando(240);
        // Exactly one dialog message is expected, carrying the section failure title and content.
        await Maquina.Esperar(() => dialogo.Mensagens.Count == 1);
        Assert.Equal((StringsFertil.FalhaExecutarSecaoConteudo, StringsFertil.FalhaExecutarSecaoTitulo), (dialogo.Mensagens[0].Mensagem, dialogo.Mensagens[0].Titulo));
    }

    [Fact]
    public async Task ValidarRpmLigado_PassaComOMotorAGirarEReenviaOComandoAoMotorQueParou()
    {
        var tela = await Abrir(Produto1Hidraulico);
        var secoes = tela.Produto1!.Secoes;
        await Executar(tela.ComandoAlterarStatusTodasSecoes);
        await Maquina.Esperar(() => secoes.All(s => s.RpmAtual == 240));

        // While the motor runs at its theoretical rpm, every check passes.
        Assert.Equal([true, true, true], [secoes[0].ValidarRpmLigado(), secoes[0].ValidarRpmLigado(), secoes[0].ValidarRpmLigado()]);

        await maquina.Comandar(maquina.Motores[1], 0);
        await Maquina.Esperar(() => secoes[1].RpmAtual == 0);
        // After the motor stops, at least one check fails. The resent command then brings both
        // motors back to 240.
        Assert.Contains(false, (bool[])[secoes[1].ValidarRpmLigado(), secoes[1].ValidarRpmLigado(), secoes[1].ValidarRpmLigado()]);
        await Rodando(240, 240);
    }

    public void Dispose()
    {
        // The open screen is popped and waited on synchronously before the machine goes. Maquina
        // may still be null if Carregar never ran.
        if (aberta is not null)
            navegacao.PopAsync(aberta).Wait();
        maquina?.Dispose();
    }
}
