using Solribex.Maquina.Controladores.ControladorFertil.ModeloApresentacao.Base;
using Solribex.Maquina.Controladores.ControladorFertil.ModeloApresentacao.Controladores;
using Solribex.Presentation.View;
using Tipo = Solribex.Maquina.Cadastro.ServicoAplicacao.DominioControlador.ModuloFertil.TiposControlador.IdentidadeTipoControladorFertil;

namespace Solribex.Maquina.Controladores.ControladorFertil.ModeloApresentacao.Tests;

public class TabelaCalibracaoTeste
{
    private readonly DialogoTeste dialogo = new();
    private readonly NavigationController nav = new();

    /// <summary>
    /// Seccoes de 5 e 2,5 m, 20..100 rpm, 0,05 kg por volta (5 kg em 100 voltas), velocidade simulada 8 km/h.
    /// Dose (kg/ha) = rpm x kg/volta x 10000 / (m/s x largura x 60): com 5 m, 120/v a 20 rpm e 600/v a 100 rpm.
    /// </summary>
    [Fact]
    public async Task SeteLinhasDeVelocidade_ComDosesMinimaEMaxima_RefeitasAoMudarRpmOuSecao()
    {
        using var m = new Maquina([5, 2.5f]);
        var controlador = await m.Carregar((b, s) => new FabricaControladorFertil(b, s).Criar(Tipo.Produto1Hidraulico));
        (controlador.ParametrosEditaveis.VelocidadeSimulada, controlador.ParametrosEditaveis.VoltasCalibracaoP1) = (8, 100);
        foreach (var secao in controlador.ParametrosSecaoEditavel)
            (secao.RpmMinimoP1, secao.RpmMaximoP1, secao.CalibracaoP1) = (20, 100, 0.05f);
        Assert.True(await controlador.SalvarConfiguracao());
        var tela = new ModeloApresentacaoTabelaCalibracao(m.Bus, nav, new SynchronizationContext(), dialogo);

        await nav.PushAsync(tela, new EntradaTabelaCalibracao(Tipo.Produto1Hidraulico, 100, doseTeoricaP1Max: 150));

        float[] velocidades = [8 * 0.421875f, 8 * 0.5625f, 8 * 0.75f, 8, 8 * 1.25f, 8 * 1.5625f, 8 * 1.953125f];
        void Confere(float rpmMin, float largura)
        {
            Assert.Equal(velocidades, tela.TabelaDeCalibracao.Select(l => l.VelocidadeTeoricaKmH));
            foreach (var (linha, v) in tela.TabelaDeCalibracao.Zip(velocidades))
            {
                float min = rpmMin * 0.05f * 10000 / (v / 3.6f * largura * 60), max = 100 * 0.05f * 10000 / (v / 3.6f * largura * 60);
                Assert.Equal(min, linha.DoseMinima, 0.01f);
                Assert.Equal(max, linha.DoseMaxima, 0.01f);
                Assert.Equal(min <= 100 && max >= 150, linha.DoseTeoricaDentroDoLimite);
            }
        }

        Assert.Equal([StringsFertil.Produto1], tela.Produtos);
        Assert.Equal((5f, 5f), (tela.PesoCalibracaoTeoricaKg, tela.LarguraDaAplicacao));
        Confere(20, 5);
        Assert.Equal([true, false, false, false, false, false, false], tela.TabelaDeCalibracao.Select(l => l.DoseTeoricaDentroDoLimite));
        tela.RpmMinimo = 40;
        Confere(40, 5);
        tela.SecaoSelecionada = tela.Secoes[1];
        Confere(20, 2.5f);
    }

    /// <summary> Sem dose minima do produto 2, o produto 3 e o segundo da lista e mostra os seus proprios valores. </summary>
    [Fact]
    public async Task SemProduto2_OProduto3MostraOsSeusValores()
    {
        using var m = new Maquina([5, 2.5f], tipo: Tipo.Produto3Hidraulico);
        var controlador = await m.Carregar((b, s) => new FabricaControladorFertil(b, s).Criar(Tipo.Produto3Hidraulico));
        (controlador.ParametrosEditaveis.VoltasCalibracaoP2, controlador.ParametrosEditaveis.VoltasCalibracaoP3) = (50, 80);
        foreach (var secao in controlador.ParametrosSecaoEditavel)
            (secao.RpmMaximoP2, secao.CalibracaoP2, secao.RpmMaximoP3, secao.CalibracaoP3) = (60, 0.02f, 90, 0.1f);
        Assert.True(await controlador.SalvarConfiguracao());
        var tela = new ModeloApresentacaoTabelaCalibracao(m.Bus, nav, new SynchronizationContext(), dialogo);

        await nav.PushAsync(tela, new EntradaTabelaCalibracao(Tipo.Produto3Hidraulico, 100, doseTeoricaP3Min: 300, doseTeoricaP2Max: 200, doseTeoricaP3Max: 400));
        tela.ProdutoSelecionado = tela.Produtos[1];

        Assert.Equal([StringsFertil.Produto1, StringsFertil.Produto3], tela.Produtos);
        Assert.Equal((90, 8f, 80f, 300f, 400f), (tela.RpmMaximo, tela.PesoCalibracaoAtualKg, tela.NumVoltasCalibracao, tela.DoseTeoricaMin, tela.DoseTeoricaMax));
    }

    [Fact]
    public async Task DispositivoSemSecoes_MostraAMensagemEVolta()
    {
        using var m = new Maquina([]);
        var tela = new ModeloApresentacaoTabelaCalibracao(m.Bus, nav, new SynchronizationContext(), dialogo);

        await nav.PushAsync(tela, new EntradaTabelaCalibracao(Tipo.Produto1Hidraulico, 100));

        Assert.Equal((StringsFertil.AplicacaoTabelaCalibracaoSemSecoesMensagem, StringsFertil.AplicacaoTabelaCalibracaoSemSecoesTitulo, EventLevel.Error),
            Assert.Single(dialogo.Mensagens));
        Assert.True(tela.Completion.IsCompleted);
    }
}
