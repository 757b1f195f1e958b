using System.Windows.Input;
using Solribex.Framework.Aplicacao.Messaging;
using Solribex.Maquina.Cadastro.ServicoAplicacao.DominioControlador.ModuloBase.DispositivosAplicando;
using Solribex.Maquina.Cadastro.ServicoAplicacao.DominioControlador.ModuloFertil.TiposAplicacao;
using Solribex.Maquina.Cadastro.ServicoAplicacao.DominioControlador.ModuloFertil.TiposControlador;
using Solribex.Maquina.Mensagens.ModuloControlador.DispositivosAplicando;
using Solribex.Maquina.Mensagens.ModuloControlador.DispositivosControlando;
using Solribex.Presentation.View;
using Solribex.StandIns;
using static Solribex.Maquina.Cadastro.ServicoAplicacao.DominioControlador.ModuloFertil.TiposControlador.IdentidadeTipoControladorFertil;

namespace Solribex.Maquina.Controladores.ControladorFertil.ModeloApresentacao.Tests;

/// <summary> As telas que abrem um controlador pelo seu tipo, numa maquina de 3 secoes do tipo pedido. </summary>
public abstract class TelaPorTipoTeste<T> : IDisposable where T : ModeloApresentacaoControladorFertilIdentidade
{
    protected readonly DialogoTeste dialogo = new();
    private readonly NavigationController navegacao = new();
    private Maquina? maquina;

    protected abstract T Criar(Bus bus, MessageDialog dialogo, SynchronizationContext contexto, NavigationController navegacao);

    protected async Task<T> Abrir(IdentidadeTipoControladorFertil tipo, ParametroTipoAplicacaoFertil? guardados = null)
    {
        maquina = new([0.5f, 0.75f, 0.75f], tipo: tipo);
        var id = maquina.Dispositivo.Identidade.IdentidadeDispositivo;
        if (guardados is not null)
        {
            await maquina.Bus.Send(new AlterarParametrosControlador(id, ServicoTipoControladorFertil.TipoControlador(tipo), new(guardados, [])));
            await ServicoDispositivoAplicando.Alterar(maquina.Bus, id, new(new(id)) { ColecaoParametros = ServicoTipoAplicacaoFertil.ObterColecao(guardados) });
        }
        var tela = Criar(maquina.Bus, dialogo, new SynchronizationContext(), navegacao);
        await navegacao.PushAsync(tela, tipo);
        return tela;
    }

    /// <summary> Os parametros gerais que o cadastro guardou para o tipo; null se nada foi guardado. </summary>
    protected async Task<ParametroTipoAplicacaoFertil?> Guardados(IdentidadeTipoControladorFertil tipo)
    {
        var r = await maquina!.Bus.Send(new ObterParametrosControlador(maquina.Dispositivo.Identidade.IdentidadeDispositivo, ServicoTipoControladorFertil.TipoControlador(tipo)));
        return r.Success ? (ParametroTipoAplicacaoFertil)r.Value.Geral : null;
    }

    /// <summary> Os parametros fertil da colecao do dispositivo que aplica, como o cadastro a guardou. </summary>
    protected async Task<ParametroTipoAplicacaoFertil> ColecaoGuardada() =>
        ServicoTipoAplicacaoFertil.ObterFertil((await maquina!.Bus.Send(new ObterDispositivoAplicando(maquina.Dispositivo.Identidade.IdentidadeDispositivo))).Value.ColecaoParametros);

    protected static Task Executar(ICommand comando) => ((SynchronizedCommand)comando).ExecuteAsync();

    [Fact]
    public async Task SemSessaoDoDispositivo_AvisaEVoltaSemErro()
    {
        var bus = new Bus();
        using var cadastro = new ServidorCadastro(bus);
        var tela = Criar(bus, dialogo, new SynchronizationContext(), navegacao);

        await navegacao.PushAsync(tela, Produto2Posicional);

        Assert.Equal(("Aviso: 'SessaoNaoIniciada'.", "Sessao do Dispositivo não inicializado", EventLevel.Warning), Assert.Single(dialogo.Mensagens));
        Assert.True(tela.Completion.IsCompleted);
        Assert.Null(tela.ModeloControlador);
    }

    public void Dispose() => maquina?.Dispose();
}

public sealed class CapacidadeTanqueTeste : TelaPorTipoTeste<ModeloApresentacaoCapacidadeTanque>
{
    protected override ModeloApresentacaoCapacidadeTanque Criar(Bus bus, MessageDialog dialogo, SynchronizationContext contexto, NavigationController navegacao) =>
        new(bus, dialogo, contexto, navegacao);

    [Fact]
    public async Task DoisProdutos_MostraPadroesESalvaCapacidadeAlarmeENome()
    {
        var tela = await Abrir(Produto2Posicional);
        Assert.Equal([(1000f, 100f, 10f), (1000f, 100f, 10f)], tela.DadosCapacidadeCollection.Select(d => (d.CapacidadeDoTanque!.Value, d.KgNivelAlarme!.Value, d.PorcentagemNivelAlarme)));
        Assert.False(tela.IsSalvarEnabled);
        int salvos = 0;
        tela.ShowPopupSalvar = new SynchronizedCommand(() => salvos++);

        (tela.DadosCapacidadeP1.NomeProduto, tela.DadosCapacidadeP1.CapacidadeDoTanque, tela.DadosCapacidadeP1.KgNivelAlarme) = ("Ureia", 800, 80);
        Assert.True(tela.IsSalvarEnabled);
        await Executar(tela.ComandoSalvar);

        var guardados = await Guardados(Produto2Posicional);
        Assert.Equal((800f, 10f, "Ureia"), (guardados!.TanqueP1, guardados.PorcentagemNivelTanqueP1, guardados.NomeProdutoP1));
        Assert.Equal("Ureia", (await ColecaoGuardada()).NomeProdutoP1);
        Assert.Equal(1, salvos);
        Assert.False(tela.IsSalvarEnabled);
    }

    [Fact]
    public async Task AlarmeAcimaDaCapacidade_AvisaENaoSalva()
    {
        var tela = await Abrir(Produto2Posicional);
        tela.DadosCapacidadeP2.KgNivelAlarme = 1200;

        await Executar(tela.ComandoSalvar);

        Assert.Equal(string.Format(StringsFertil.CampoNaoPodeSerMaiorQue, StringsFertil.AlarmesTanque, StringsFertil.CapacidadeTanque), Assert.Single(dialogo.Mensagens).Mensagem);
        Assert.Null(await Guardados(Produto2Posicional));
    }

    [Fact]
    public async Task CampoVazio_DeixaSalvarDesligado()
    {
        var tela = await Abrir(Produto2Posicional);
        tela.DadosCapacidadeP1.KgNivelAlarme = 50;
        Assert.True(tela.IsSalvarEnabled);

        tela.DadosCapacidadeP2.CapacidadeDoTanque = null;

        Assert.False(tela.IsSalvarEnabled);
    }

    [Theory]
    [InlineData(Produto1Hidraulico, 1)]
    [InlineData(Produto3Hidraulico, 3)]
    public async Task ProdutosListadosSaoOsDoTipo(IdentidadeTipoControladorFertil tipo, int produtos)
    {
        var tela = await Abrir(tipo);

        Assert.Equal(new[] { tela.DadosCapacidadeP1, tela.DadosCapacidadeP2, tela.DadosCapacidadeP3 }[..produtos], tela.DadosCapacidadeCollection);
    }

    [Fact]
    public async Task UmProduto_SalvarMantemOsProdutosOcultosEOsOutrosParametrosDoDispositivo()
    {
        var tela = await Abrir(Produto1Hidraulico, new() { TanqueP2 = 500, PorcentagemNivelTanqueP2 = 20, NomeProdutoP2 = "Calcario", RpmMaximoP1 = 3000 });
        tela.DadosCapacidadeP1.KgNivelAlarme = 50;

        await Executar(tela.ComandoSalvar);

        var guardados = await Guardados(Produto1Hidraulico);
        Assert.Equal((500f, 20f, "Calcario"), (guardados!.TanqueP2, guardados.PorcentagemNivelTanqueP2, guardados.NomeProdutoP2));
        Assert.Equal(3000f, (await ColecaoGuardada()).RpmMaximoP1);
    }
}

public sealed class ConfiguracaoControladorTeste : TelaPorTipoTeste<ModeloApresentacaoConfiguracaoControlador>
{
    protected override ModeloApresentacaoConfiguracaoControlador Criar(Bus bus, MessageDialog dialogo, SynchronizationContext contexto, NavigationController navegacao) =>
        new(bus, dialogo, contexto, navegacao);

    [Fact]
    public async Task MostraAMaquinaESalvaVoltasRpmEVelocidade()
    {
        var tela = await Abrir(Produto2Posicional);
        Assert.Equal((3, 2.0, "Produto 2 Posicional"), (tela.QuantidadeDeSessoes, tela.LarguraDoTrabalho, tela.TipoControlador));
        Assert.Equal([(50, 100f), (50, 100f)], tela.Produtos.Select(p => (p.VoltasCalibracao, p.RpmCalibracao)));
        int salvos = 0;
        tela.ShowPopupSalvar = new SynchronizedCommand(() => salvos++);

        (tela.Produtos[0].VoltasCalibracao, tela.Produtos[0].RpmCalibracao, tela.VelocidadeSimulada) = (60, 120, 8);
        await Executar(tela.ComandoSalvar);

        var g = await Guardados(Produto2Posicional);
        Assert.Equal(((int?)60, (float?)120, (int?)50, (float?)100, (float?)8), (g!.VoltasCalibracaoP1, g.RpmCalibracaoP1, g.VoltasCalibracaoP2, g.RpmCalibracaoP2, g.VelocidadeSimulada));
        Assert.Equal(1, salvos);
        Assert.False(tela.IsSalvarEnabled);
    }

    [Fact]
    public async Task VoltasZero_AvisaCamposInvalidosENaoSalva()
    {
        var tela = await Abrir(Produto2Posicional);
        tela.Produtos[1].VoltasCalibracao = 0;

        await Executar(tela.ComandoSalvar);

        Assert.Equal(StringsFertil.CamposInvalidos, Assert.Single(dialogo.Mensagens).Mensagem);
        Assert.Null(await Guardados(Produto2Posicional));
    }

    [Fact]
    public async Task VoltarComAlteracoes_PerguntaENaoFica()
    {
        var tela = await Abrir(Produto1Posicional);
        tela.VelocidadeSimulada = 12;
        dialogo.Resposta = MessageDialogResult.Negative;

        await Executar(tela.ComandoVoltar);
        Assert.Equal(StringsFertil.AlteracoesNaoSalvarConteudo, Assert.Single(dialogo.Perguntas).Mensagem);
        Assert.False(tela.Completion.IsCompleted);

        dialogo.Resposta = MessageDialogResult.Affirmative;
        await Executar(tela.ComandoVoltar);
        Assert.True(tela.Completion.IsCompleted);
    }
}
