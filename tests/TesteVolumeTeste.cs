using System.Collections.Concurrent;
using System.Windows.Input;
using Solribex.Maquina.Cadastro.ServicoAplicacao.DominioControlador.ModuloFertil.TiposControlador;
using Solribex.Maquina.Embarcado.Componentes.Mensagens.ModuloFrequencia.ControladoresMotor;
using Solribex.Maquina.Embarcado.Componentes.Mensagens.ModuloFrequencia.ControladoresMotor.Dados;
using Solribex.Maquina.Mensagens.ModuloEmbarcado.Componentes.Dados;
using Solribex.Presentation.View;
using static Solribex.Maquina.Cadastro.ServicoAplicacao.DominioControlador.ModuloFertil.TiposControlador.IdentidadeTipoControladorFertil;

namespace Solribex.Maquina.Controladores.ControladorFertil.ModeloApresentacao.Tests;

/// <summary> Contexto de tela que guarda o que lhe postam e so o corre quando o teste manda (uma tela ocupada). </summary>
internal sealed class ContextoFila : SynchronizationContext
{
    private readonly ConcurrentQueue<(SendOrPostCallback Acao, object? Estado)> fila = new();

    public override void Post(SendOrPostCallback d, object? state) => fila.Enqueue((d, state));

    /// <summary> Executa o comando da tela neste contexto: como na aplicacao, a tela continua na mesma fila que os estados. </summary>
    public Task Executar(ICommand comando) => NoContexto(() => TelasMotor.Executar(comando));

    /// <summary> Corre o que esta na fila com ela como contexto atual, como o da tela na aplicacao. </summary>
    public void Correr() => NoContexto(() =>
    {
        while (fila.TryDequeue(out var p))
            p.Acao(p.Estado);
        return Task.CompletedTask;
    });

    private Task NoContexto(Func<Task> acao)
    {
        var anterior = Current;
        SetSynchronizationContext(this);
        try
        {
            return acao();
        }
        finally
        {
            SetSynchronizationContext(anterior);
        }
    }

    /// <summary> Corre a fila a cada 100 ms ate a condicao se cumprir (ou o teste acabar). </summary>
    public async Task CorrerAte(Func<bool> condicao, Task teste)
    {
        while (!condicao() && !teste.IsCompleted)
        {
            Correr();
            await Task.Delay(100);
        }
    }
}

internal static class TelasVolume
{
    /// <summary> Calibracao 0,05 kg/volta nas secoes calibradas dos produtos 1 e 2, rotacao de calibracao 2400. </summary>
    public static Task Guardar(Maquina m, IdentidadeTipoControladorFertil tipo, float calibracaoSecao2 = 0.05f) =>
        TelasMotor.Guardar(m, tipo, new() { RpmCalibracaoP1 = 2400, RpmCalibracaoP2 = 2400 },
            new() { CalibracaoP1 = 0.05f, CalibracaoP2 = 0.05f }, new() { CalibracaoP1 = calibracaoSecao2, CalibracaoP2 = 0.05f });

    public static async Task<ModeloApresentacaoTesteVolumeBase> Abrir(Maquina m, DialogoTeste dialogo, IdentidadeTipoControladorFertil tipo, SynchronizationContext? contexto = null) =>
        await TelasMotor.Abrir(m.Posicional
            ? (ModeloApresentacaoTesteVolumeBase)new ModeloApresentacaoTesteVolumePosicional(m.Bus, dialogo, contexto ?? new(), new())
            : new ModeloApresentacaoTesteVolumeHidraulico(m.Bus, dialogo, contexto ?? new(), new()), tipo);

    /// <summary> O motor ja deu 10 voltas antes do teste (o contador nao comeca em 0). </summary>
    public static async Task JaGirou(Maquina m, IdentidadeComponente motor)
    {
        await m.Comandar(motor, 6000, 10);
        await TelasMotor.Esperar(() => m.Estado(motor) == (0, 10));
    }

    /// <summary> Espera o motor parar ao fim das voltas dadas e so entao corre os estados que ficaram na fila. </summary>
    public static async Task Terminar(Maquina m, ContextoFila fila, IdentidadeComponente motor, uint voltas, Task teste)
    {
        await TelasMotor.Esperar(() => m.Estado(motor) == (0, voltas));
        await Task.Delay(300);
        await fila.CorrerAte(() => false, teste);
        await teste;
    }

    public static void ContarPopups(ModeloApresentacaoTesteVolumeBase tela, int[] popups) =>
        tela.ShowPopUpTesteFinalizado = new SynchronizedCommand(() => Interlocked.Increment(ref popups[0]));
}

public sealed class TesteVolumeTeste
{
    /// <summary> A tela esta ocupada no fim: os estados do motor ficam na fila e correm todos depois de ele parar. </summary>
    [Fact]
    public async Task DezKgA005KgPorVolta_GiraAs200VoltasETerminaNelasUmaSoVez()
    {
        using var m = new Maquina([5, 5]);
        await TelasVolume.Guardar(m, Produto1Hidraulico);
        await TelasVolume.JaGirou(m, m.Motores[0]);
        var fila = new ContextoFila();
        var tela = await TelasVolume.Abrir(m, new DialogoTeste(), Produto1Hidraulico, fila);
        int[] popups = [0];
        TelasVolume.ContarPopups(tela, popups);
        tela.SecaoSelecionada = tela.Secoes[1];
        Assert.Equal((10f, 200, 5f), (tela.PesoDesejado, tela.VoltasParaPesoDesejado, tela.TempoCalibracao));

        var teste = fila.Executar(tela.ComandoIniciarTesteVolume);
        await fila.CorrerAte(() => m.Estado(m.Motores[0]).Voltas >= 190, teste);
        await TelasVolume.Terminar(m, fila, m.Motores[0], 210, teste);

        Assert.True(tela.TesteFinalizado);
        Assert.Equal(1, popups[0]);
        Assert.Equal(200u, tela.VoltasAtualDoMotor);
        Assert.Equal(10f, tela.CalibracaoAtualEmKg, 0.001f);
        Assert.Equal(new ComandoControladorMotor(2400, 200),
            (await m.Bus.Send(new ObterControladorMotor(m.Dispositivo.Identidade.IdentidadeDispositivo, m.Motores[0], true, true))).Value.Comando);
    }

    [Fact]
    public async Task TempoEstimadoAbaixoDe5s_Recusa()
    {
        using var m = new Maquina([5, 5]);
        await TelasVolume.Guardar(m, Produto1Hidraulico);
        var dialogo = new DialogoTeste();
        var tela = await TelasVolume.Abrir(m, dialogo, Produto1Hidraulico);
        tela.SecaoSelecionada = tela.Secoes[1];
        tela.NovoPesoDesejado = 4;
        Assert.True(tela.DefinirValorHabilitado);
        tela.FuncaoAlterarPesoDesejado();
        Assert.Equal((80, 2f), (tela.VoltasParaPesoDesejado, tela.TempoCalibracao));

        await TelasMotor.Executar(tela.ComandoIniciarTesteVolume);

        Assert.Equal((StringsFertil.TempoTesteVolumeInvalido, StringsFertil.Atencao, EventLevel.Error), Assert.Single(dialogo.Mensagens));
        Assert.Equal((0f, 0u), m.Estado(m.Motores[0]));
    }

    /// <summary> Produto 1 sem calibracao na secao 2; produto 2 calibrado nas duas. </summary>
    [Fact]
    public async Task TrocarDeProdutoOuSecao_RefazOsMotoresDaNovaSelecao()
    {
        using var m = new Maquina([5, 5], tipo: Produto2Hidraulico);
        await TelasVolume.Guardar(m, Produto2Hidraulico, calibracaoSecao2: 0);
        var dialogo = new DialogoTeste();
        var tela = await TelasVolume.Abrir(m, dialogo, Produto2Hidraulico);
        Assert.Equal(StringsFertil.ProdutoNaoCalibradoTitulo, Assert.Single(dialogo.Mensagens).Titulo);

        tela.ProdutoSelecionado = tela.Produtos[1];
        Assert.Single(dialogo.Mensagens);
        Assert.Equal((100, 2f), (tela.VoltasParaPesoDesejado, tela.TempoCalibracao));

        tela.ProdutoSelecionado = tela.Produtos[0];
        tela.SecaoSelecionada = tela.Secoes[1];
        Assert.Equal(5f, tela.TempoCalibracao);
        tela.SecaoSelecionada = tela.Secoes[2];
        Assert.Equal(0f, tela.TempoCalibracao);
    }

    [Fact]
    public async Task SelecaoDeSecaoLimpa_IniciarAvisaNenhumMotorSelecionado()
    {
        using var m = new Maquina([5, 5]);
        await TelasVolume.Guardar(m, Produto1Hidraulico);
        var dialogo = new DialogoTeste();
        var tela = await TelasVolume.Abrir(m, dialogo, Produto1Hidraulico);
        tela.SecaoSelecionada = null!;

        await TelasMotor.Executar(tela.ComandoIniciarTesteVolume);
        Assert.Equal((StringsFertil.NenhumMotorSelecionado, StringsFertil.Selecione, EventLevel.Error), Assert.Single(dialogo.Mensagens));
        Assert.All(m.Motores, x => Assert.Equal((0f, 0u), m.Estado(x)));
    }
}

public sealed class TesteVolumeVariosMotoresTeste
{
    /// <summary>
    /// O motor da secao 1 para a meio (baixa potencia conta como concluido); o da secao 2 segue ate ao fim, que a tela,
    /// ocupada, so ve depois de ele parar.
    /// </summary>
    [Fact]
    public async Task MotorQueTerminaAntes_NaoFazFalharOsOutros_EOFimMostraSeUmaSoVez()
    {
        using var m = new Maquina([5, 5], tipo: Produto1Posicional);
        await TelasVolume.Guardar(m, Produto1Posicional);
        await TelasVolume.JaGirou(m, m.Motores[1]);
        var fila = new ContextoFila();
        var dialogo = new DialogoTeste();
        var tela = await TelasVolume.Abrir(m, dialogo, Produto1Posicional, fila);
        int[] popups = [0];
        TelasVolume.ContarPopups(tela, popups);
        Assert.True(tela.TodasSecoesSelecionadas);
        tela.NovoPesoDesejado = 20;
        tela.FuncaoAlterarPesoDesejado();
        Assert.Equal(5f, tela.TempoCalibracao);

        var teste = fila.Executar(tela.ComandoIniciarTesteVolume);
        await fila.CorrerAte(() => m.Estado(m.Motores[0]).Voltas >= 100, teste);
        await m.Comandar(m.Motores[0], 0);
        await fila.CorrerAte(() => m.Estado(m.Motores[1]).Voltas >= 190, teste);
        await TelasVolume.Terminar(m, fila, m.Motores[1], 210, teste);

        Assert.True(tela.TesteFinalizado);
        Assert.Empty(dialogo.Mensagens);
        Assert.Equal(1, popups[0]);
    }
}

public class TestesSemSessaoTeste
{
    [Fact]
    public async Task SemSessaoDoDispositivo_AsTelasDeRpmEVolumeAvisamEVoltamSemFalhar()
    {
        var bus = new Framework.Aplicacao.Messaging.Bus();
        using var cadastro = new StandIns.ServidorCadastro(bus);
        var (dialogo, nav) = (new DialogoTeste(), new NavigationController());
        ModeloApresentacaoControladorFertilIdentidade[] telas =
            [new ModeloApresentacaoTesteRpmMaximoHidraulico(bus, dialogo, new(), nav), new ModeloApresentacaoTesteRpmMaximoPosicional(bus, dialogo, new(), nav),
             new ModeloApresentacaoTesteVolumeHidraulico(bus, dialogo, new(), nav), new ModeloApresentacaoTesteVolumePosicional(bus, dialogo, new(), nav)];

        foreach (var (tela, i) in telas.Select((t, i) => (t, i)))
            await nav.PushAsync<IdentidadeTipoControladorFertil, Solribex.Void>(tela, i % 2 == 0 ? Produto1Hidraulico : Produto1Posicional);

        Assert.All(telas, t => Assert.True(t.Completion.IsCompleted));
        Assert.Equal(4, dialogo.Mensagens.Count(x => x.Mensagem == "Aviso: 'SessaoNaoIniciada'."));
    }
}
