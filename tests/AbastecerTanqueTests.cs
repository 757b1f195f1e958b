/*
 * Tests of the tank-filling screen model. Each test pushes a fresh screen with a product count (4
 * is rejected), and the first tank holds at most 1000 kg and starts at nivelP1. The test then
 * awaits the screen's commands and checks levels, selection, HabilitarAbastecer, dialog messages
 * and the result returned on leaving.
 */
using Solribex.Maquina.Controladores.ControladorFertil.ModeloApresentacao.Base;
using Solribex.Presentation.View;

namespace Solribex.Maquina.Controladores.ControladorFertil.ModeloApresentacao.Tests;

public class AbastecerTanqueTests
{
    /// <summary>
    /// xUnit creates a new instance for every test, so each test gets its own dialog record and
    /// navigation stack.
    /// </summary>
    private readonly DialogoTeste dialogo = new();
    private readonly NavigationController navegacao = new();

    private async Task<ModeloApresentacaoAbastecerTanque> Abrir(int produtos, float nivelP1 = 200)
    {
        var tela = new ModeloApresentacaoAbastecerTanque(dialogo, navegacao);
        await navegacao.PushAsync(tela, new EntradaAbastecerTanque(produtos, "Adubo", "Semente", "Calcario", 1000, 500, 300, 10, 10, 10, nivelP1, 100, 50));
        return tela;
    }

    /// <summary>
    /// The cast lets the test await ExecuteAsync, so the command's asynchronous work has finished
    /// before the next assert.
    /// </summary>
    private static Task Executar(System.Windows.Input.ICommand? comando) => ((SynchronizedCommand)comando!).ExecuteAsync();

    [Fact]
    public async Task AbastecerP1_DevolveNiveisEIndicadoresAoVoltar()
    {
        var tela = await Abrir(2);
        Assert.True(tela.ProdutosTanque[0].Selecionado);
        int confirmacoes = 0;
        // Replaces the confirmation popup with a counter, so the test can check that it ran once.
        tela.ShowPopupAbastecer = new SynchronizedCommand(() => confirmacoes++);

        // The level becomes 800, not 200 + 800, and filling is then disabled.
        tela.ProdutosTanque[0].Abastecer = 800;
        await Executar(tela.ComandoAbastecer);

        Assert.Equal(800, tela.ProdutosTanque[0].TanqueAtualEmKg);
        Assert.Equal(1, confirmacoes);
        Assert.False(tela.HabilitarAbastecer);
        await Executar(tela.ComandoVoltar);
        var saida = await tela.Completion;
        // The second product keeps its starting 100 kg and is reported as not filled.
        Assert.Equal((800f, true, 100f, false), (saida.NivelTanqueP1, saida.AbasteceuP1, saida.NivelTanqueP2, saida.AbasteceuP2));
    }

    [Fact]
    public async Task QuantidadeAcimaDaCapacidade_AvisaENaoMuda()
    {
        var tela = await Abrir(2);
        // 1200 kg exceeds the 1000 kg tank, so a single warning appears and the level stays at
        // 200.
        tela.ProdutosTanque[0].Abastecer = 1200;

        await Executar(tela.ComandoAbastecer);

        Assert.Equal(StringsFertil.AbastecerMaiorQueCapacidade, Assert.Single(dialogo.Mensagens).Mensagem);
        Assert.Equal(200, tela.ProdutosTanque[0].TanqueAtualEmKg);
        Assert.True(tela.HabilitarAbastecer);
    }

    [Fact]
    public async Task UmTanqueSemQuantidade_EncheAteCapacidadeEContinuaSelecionado()
    {
        var tela = await Abrir(1);

        // With one product and no quantity, filling tops the tank up to 1000; the product stays
        // selected and filling stays enabled.
        await Executar(tela.ComandoAbastecer);

        Assert.Equal(1000, tela.ProdutosTanque[0].TanqueAtualEmKg);
        Assert.True(tela.ProdutosTanque[0].Selecionado);
        Assert.True(tela.HabilitarAbastecer);
    }

    [Fact]
    public async Task TanqueCheio_AvisaQuandoNenhumTanqueTemEspaco()
    {
        // The first tank starts full and is then deselected.
        var tela = await Abrir(2, nivelP1: 1000);
        tela.ProdutosTanque[0].Selecionado = false;
        tela.ProdutosTanque[0].Abastecer = 1000;

        await Executar(tela.ComandoAbastecer);

        Assert.Equal(StringsFertil.TanqueCheio, Assert.Single(dialogo.Mensagens).Mensagem);
    }

    [Fact]
    public async Task QuantidadeDeProdutosInvalida_Lanca()
    {
        // The failure comes out of pushing the screen with four products.
        await Assert.ThrowsAsync<ArgumentOutOfRangeException>(() => Abrir(4));
    }

    [Fact]
    public void StringsFertil_DevolveOTextoDoDesigner()
    {
        Assert.Equal("Abastecer", StringsFertil.Abastecer);
        Assert.Contains("\"Sem trabalho\"", StringsFertil.PopupPerigoTexto);
    }
}
