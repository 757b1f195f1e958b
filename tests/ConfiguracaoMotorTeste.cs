/*
 * Tests for the four motor configuration screens (simple and advanced, hydraulic and positional)
 * on a two-section Maquina. Each test opens a screen through the shared NavigationController and
 * edits the screen's current configuration object in place. It then awaits one of the screen's
 * commands and checks two things: the last entry in dialogo.Mensagens, and what the bus reports
 * for the same motor from the electronics (Motor) and from the registry (Cadastro). xUnit builds a
 * new instance per test, so dialogo, nav and contexto are fresh each time and shared only by the
 * screens of one test. Every message from every screen lands in the same dialogo list, so
 * assertions read the newest one with [^1].
 */
using Solribex.Maquina.Cadastro.ServicoAplicacao.DominioControlador.ModuloBase.DispositivosControlando;
using Solribex.Maquina.Controladores.ControladorFertil.ModeloApresentacao.Base;
using Solribex.Maquina.Controladores.ControladorFertil.ModeloApresentacao.Controladores;
using Solribex.Maquina.Embarcado.Componentes.Mensagens.ModuloFrequencia.ControladoresMotor;
using Solribex.Maquina.Embarcado.Componentes.Mensagens.ModuloFrequencia.ControladoresMotor.Dados;
using Solribex.Maquina.Embarcado.Componentes.Mensagens.ModuloFrequencia.ControladoresMotorPosicional;
using Solribex.Maquina.Embarcado.Componentes.Mensagens.ModuloFrequencia.ControladoresMotorPosicional.Dados;
using Solribex.Maquina.Embarcado.ComponentesTeorico.Mensagens.ModuloFrequencia.ControladoresMotor;
using Solribex.Maquina.Embarcado.ComponentesTeorico.Mensagens.ModuloFrequencia.ControladoresMotor.Dados;
using Solribex.Maquina.Embarcado.ComponentesTeorico.Mensagens.ModuloFrequencia.ControladoresMotorPosicional;
using Solribex.Maquina.Embarcado.ComponentesTeorico.Mensagens.ModuloFrequencia.ControladoresMotorPosicional.Dados;
using Solribex.Maquina.Mensagens.ModuloControlador.DispositivosControlando.Dados;
using Solribex.Mathematics.Model.Dimensions;
using Solribex.Presentation.View;
using Solribex.StandIns;
using Tipo = Solribex.Maquina.Cadastro.ServicoAplicacao.DominioControlador.ModuloFertil.TiposControlador.IdentidadeTipoControladorFertil;

namespace Solribex.Maquina.Controladores.ControladorFertil.ModeloApresentacao.Tests;

/// <summary> Telas de configuracao dos motores (simples e avancadas, hidraulico e posicional) numa maquina de 2 secoes. </summary>
public class ConfiguracaoMotorTeste
{
    /// <summary>
    /// Success text of the simple screens; the disconnected-electronics case asserts this same text
    /// followed by "! Eletronica Desconectada".
    /// </summary>
    private const string Salva = "Configuração salva com sucesso";
    /// <summary>
    /// Collects every message the screens show, with Titulo and Mensagem, and answers confirmations
    /// with Resposta; restore tests depend on that answer.
    /// </summary>
    private readonly DialogoTeste dialogo = new();
    private readonly NavigationController nav = new();
    /// <summary>
    /// One Imediato instance is passed to every screen built by H, HA, P and PA and to the screens
    /// of the no-session test.
    /// </summary>
    private readonly SynchronizationContext contexto = new Imediato();

    /// <summary> Corre logo o que lhe enviam: as truncagens das telas avancadas acabam antes do passo seguinte. </summary>
    private sealed class Imediato : SynchronizationContext
    {
        /// <summary>
        /// Only Post is replaced, so work a screen posts runs on the caller's stack before Post
        /// returns; Send keeps the base SynchronizationContext behaviour.
        /// </summary>
        public override void Post(SendOrPostCallback d, object? state) => d(state);
    }

    /// <summary>
    /// Returns the same instance it received, so a test can build, push and keep the screen in one
    /// expression.
    /// </summary>
    private async Task<T> Abrir<T>(T tela, Tipo tipo) where T : ModeloApresentacaoControladorFertilIdentidade
    {
        // Awaiting the push means the screen has finished loading for the given controller type
        // before the test reads or edits it; Void marks that the screen hands back no result.
        await nav.PushAsync<Tipo, Void>(tela, tipo);
        return tela;
    }

    /// <summary>
    /// The cast lets the test await the command's whole run instead of firing ICommand.Execute. A
    /// command of another type throws InvalidCastException, and a null command fails on the
    /// ExecuteAsync call.
    /// </summary>
    private static Task Executar(System.Windows.Input.ICommand? comando) => ((SynchronizedCommand)comando!).ExecuteAsync();

    /// <summary>
    /// Device identity that every bus query and command in these tests is addressed to.
    /// </summary>
    private static IdentidadeDispositivo Dev(Maquina m) => m.Dispositivo.Identidade.IdentidadeDispositivo;

    /// <summary> O que o motor i (indice em Maquina.Motores) tem na eletronica e no cadastro. </summary>
    private static async Task<(ConfiguracaoControladorMotor Motor, ConfiguracaoControladorMotor? Cadastro)> Hidraulico(Maquina m, int i) =>
        ((await m.Bus.Send(new ObterControladorMotor(Dev(m), m.Motores[i], true, true))).Value.Configuracao,
         (await m.Bus.Send(new ObterControladorMotorTeorico(Dev(m), new(m.Motores[i].Valor)))).Value.Configuracao);

    /// <summary>
    /// Both sides are nullable here: a positional motor that was never configured reports a null
    /// Motor, while its registry entry comes back as a default instance. Both tests that check
    /// section 1 rely on this difference.
    /// </summary>
    private static async Task<(ConfiguracaoControladorMotorPosicional? Motor, ConfiguracaoControladorMotorPosicional? Cadastro)> Posicional(Maquina m, int i) =>
        ((await m.Bus.Send(new ObterControladorMotorPosicional(Dev(m), m.Motores[i], true, true))).Value.Configuracao,
         (await m.Bus.Send(new ObterControladorMotorPosicionalTeorico(Dev(m), new(m.Motores[i].Valor)))).Value.Configuracao);

    /// <summary> Regista de novo a maquina, agora sem componente do produto 1 na secao 2. </summary>
    private static void SemComponenteNaSecao2(Maquina m) => m.Cadastro.RegistarDispositivo(new()
    {
        Identidade = m.Dispositivo.Identidade,
        Secoes = m.Dispositivo.Secoes,
        SecoesComponente = [m.Dispositivo.SecoesComponente[0], new() { ComponenteTeorico0 = null! }],
        ComponenteTeoricoSensorPosicao = m.Dispositivo.ComponenteTeoricoSensorPosicao,
    });

    /// <summary>
    /// H, HA, P and PA each build a new screen on the machine's bus, so two screens in one test
    /// never share loaded state, only the dialog, context and navigator.
    /// </summary>
    private ModeloApresentacaoConfiguracaoMotorHidraulico H(Maquina m) => new(m.Bus, dialogo, contexto, nav);
    private ModeloApresentacaoConfiguracaoMotorHidraulicoAvancado HA(Maquina m) => new(m.Bus, dialogo, contexto, nav);
    private ModeloApresentacaoConfiguracaoMotorPosicional P(Maquina m) => new(m.Bus, dialogo, contexto, nav);
    private ModeloApresentacaoConfiguracaoMotorPosicionalAvancado PA(Maquina m) => new(m.Bus, dialogo, contexto, nav);

    // ---- simples hidraulico ----

    [Fact]
    public async Task HidraulicoSimples_CarregaEditaSecao2ESalva_SoEssaSecaoMuda()
    {
        // Two sections, so Maquina.Motores[0] belongs to section 1 and Motores[1] to section 2.
        using var m = new Maquina([5, 5]);
        // Stored before the screen opens, so selecting section 2 reads 12 pulses from the registry
        // entry with identity 2.
        m.Cadastro.GuardarTeorico(new ControladorMotorTeorico { Identidade = new(2), Configuracao = new() { PulsosPorVolta = 12 } });
        var tela = await Abrir(H(m), Tipo.Produto1Hidraulico);

        // Changing the selected section loads that section's stored configuration into
        // ConfiguracaoControladorMotorHidraulicoAtual.
        tela.SecaoSelecionada = "Seção 2";
        Assert.Equal(12, tela.ConfiguracaoControladorMotorHidraulicoAtual!.PulsosPorVolta);
        // An edit on the loaded object is enough to enable saving; the screen notices changes made
        // directly to the object.
        tela.ConfiguracaoControladorMotorHidraulicoAtual.FilterK = 0.5f;
        Assert.True(tela.SalvarHabilitado);
        await Executar(tela.ComandoSalvar);

        Assert.Equal(Salva, dialogo.Mensagens[^1].Mensagem);
        var (motor, cadastro) = await Hidraulico(m, 1);
        // Saving writes the whole object: 12 came from the registry and 0.5 from the edit, and
        // both reach the motor.
        Assert.Equal((12f, 0.5f), (motor.PulsosPorVolta, motor.FilterK));
        // The electronics and the registry end up with equal configurations after one save.
        Assert.Equal(motor, cadastro);
        // Section 1 was not selected, so its motor and registry entry keep the default
        // configuration.
        Assert.Equal((new ConfiguracaoControladorMotor(), new ConfiguracaoControladorMotor()), await Hidraulico(m, 0));
        // After a successful save nothing is pending, so the save is disabled again.
        Assert.False(tela.SalvarHabilitado);
    }

    [Fact]
    public async Task HidraulicoSimples_TodasDoProduto2_MostraOProduto2ESalvaEmTodosOsMotores()
    {
        using var m = new Maquina([5, 5], tipo: Tipo.Produto2Hidraulico);
        m.Cadastro.GuardarTeorico(new ControladorMotorTeorico { Identidade = new(3), Configuracao = new() { PulsosPorVolta = 30 } });
        var tela = await Abrir(H(m), Tipo.Produto2Hidraulico);

        // A product 2 screen opens with "Todas" selected rather than a single section.
        Assert.Equal("Todas", tela.SecaoSelecionada);
        // Picking the second product loads identity 3, which holds the 30 pulses stored above.
        tela.ProdutoSelecionado = tela.NomesProdutos[1];
        Assert.Equal(30, tela.ConfiguracaoControladorMotorHidraulicoAtual!.PulsosPorVolta);
        tela.ConfiguracaoControladorMotorHidraulicoAtual.Integral = 5;
        await Executar(tela.ComandoSalvar);

        Assert.Equal(Salva, dialogo.Mensagens[^1].Mensagem);
        // With "Todas" selected, the save reaches all four motors in Maquina.Motores, and each
        // motor's registry entry matches it.
        for (int i = 0; i < 4; i++)
        {
            var (motor, cadastro) = await Hidraulico(m, i);
            Assert.Equal((30f, 5f), (motor.PulsosPorVolta, motor.Integral));
            Assert.Equal(motor, cadastro);
        }
    }

    [Fact]
    public async Task HidraulicoSimples_MotorDesligado_GuardaNoCadastroEAvisaEletronicaDesconectada()
    {
        using var m = new Maquina([5, 5]);
        // Turns Motores[1] off in the electronics, so the save can reach the registry but not the
        // motor.
        await m.Eletronica.Ligar(m.Motores[1], false);
        var tela = await Abrir(H(m), Tipo.Produto1Hidraulico);

        tela.SecaoSelecionada = "Seção 2";
        tela.ConfiguracaoControladorMotorHidraulicoAtual!.Proporcional = 0.7f;
        await Executar(tela.ComandoSalvar);

        // A save whose motor is off still counts as saved; the screen adds the disconnected note
        // to the success text.
        Assert.Equal("Configuração salva com sucesso! Eletronica Desconectada", dialogo.Mensagens[^1].Mensagem);
        // The registry entry for identity 2 (section 2) holds the edit even though the motor never
        // received it.
        Assert.Equal(0.7f, (await m.Bus.Send(new ObterControladorMotorTeorico(Dev(m), new(2)))).Value.Configuracao!.Proporcional);
    }

    // ---- simples posicional ----

    [Fact]
    public async Task PosicionalSimples_CarregaEditaSecao2ESalva_SoEssaSecaoMuda()
    {
        using var m = new Maquina([5, 5], tipo: Tipo.Produto1Posicional);
        m.Cadastro.GuardarTeorico(new ControladorMotorPosicionalTeorico { Identidade = new(2), Configuracao = new() { PulsosPorVolta = 12 } });
        var tela = await Abrir(P(m), Tipo.Produto1Posicional);

        tela.SecaoSelecionada = "Seção 2";
        Assert.Equal(12, tela.ConfiguracaoControladorMotorPosicionalAtual!.PulsosPorVolta);
        tela.ConfiguracaoControladorMotorPosicionalAtual.Proporcional = 0.7f;
        await Executar(tela.ComandoSalvar);

        Assert.Equal(Salva, dialogo.Mensagens[^1].Mensagem);
        var (motor, cadastro) = await Posicional(m, 1);
        // 10000 is never set by this test. It is carried in the saved object, the same value the
        // advanced positional screen shows on load.
        Assert.Equal((12f, 0.7f, 10000f), (motor!.PulsosPorVolta, motor.Proporcional, motor.RpmSetPointMax));
        Assert.Equal(motor, cadastro);
        // Section 1's positional motor still reports null, and its registry entry is still a
        // default instance.
        Assert.Equal((null, new ConfiguracaoControladorMotorPosicional()), await Posicional(m, 0));
    }

    [Fact]
    public async Task PosicionalSimples_Todas_SalvaEmTodasAsSecoes()
    {
        using var m = new Maquina([5, 5], tipo: Tipo.Produto1Posicional);
        // No section is selected, so the screen's initial selection applies the edit to every
        // section.
        var tela = await Abrir(P(m), Tipo.Produto1Posicional);

        tela.ConfiguracaoControladorMotorPosicionalAtual!.IntegralR = 2;
        await Executar(tela.ComandoSalvar);

        Assert.Equal(Salva, dialogo.Mensagens[^1].Mensagem);
        // Both sections get IntegralR 2 on the motor and in the registry.
        for (int i = 0; i < 2; i++)
        {
            var (motor, cadastro) = await Posicional(m, i);
            Assert.Equal(2, motor!.IntegralR);
            Assert.Equal(motor, cadastro);
        }
    }

    [Fact]
    public async Task PosicionalSimples_MotorDesligado_GuardaNoCadastroEAvisaEletronicaDesconectada()
    {
        using var m = new Maquina([5, 5], tipo: Tipo.Produto1Posicional);
        await m.Eletronica.Ligar(m.Motores[1], false);
        var tela = await Abrir(P(m), Tipo.Produto1Posicional);

        tela.SecaoSelecionada = "Seção 2";
        tela.ConfiguracaoControladorMotorPosicionalAtual!.Proporcional = 0.7f;
        await Executar(tela.ComandoSalvar);

        Assert.Equal("Configuração salva com sucesso! Eletronica Desconectada", dialogo.Mensagens[^1].Mensagem);
        Assert.Equal(0.7f, (await m.Bus.Send(new ObterControladorMotorPosicionalTeorico(Dev(m), new(2)))).Value.Configuracao!.Proporcional);
    }

    [Fact]
    public async Task PosicionalSimples_Enviar_LevaAEdicaoAoMotorSemGuardar()
    {
        using var m = new Maquina([5, 5], tipo: Tipo.Produto1Posicional);
        var tela = await Abrir(P(m), Tipo.Produto1Posicional);

        tela.SecaoSelecionada = "Seção 2";
        tela.ConfiguracaoControladorMotorPosicionalAtual!.DutyInit = 9;
        // Enviar writes only to the electronics. The motor ends equal to the edited object, and
        // the registry keeps the default.
        await Executar(tela.ComandoEnviar);

        Assert.Equal("Configuração enviada para eletrônica com sucesso", dialogo.Mensagens[^1].Mensagem);
        var (motor, cadastro) = await Posicional(m, 1);
        Assert.Equal(tela.ConfiguracaoControladorMotorPosicionalAtual, motor);
        Assert.Equal(new ConfiguracaoControladorMotorPosicional(), cadastro);
    }

    [Fact]
    public async Task PosicionalSimples_EnviarTodasComSecaoSemComponente_AvisaAFalhaEEnviaAOutra()
    {
        using var m = new Maquina([5, 5], tipo: Tipo.Produto1Posicional);
        // Section 2 now has no component, so any send aimed at it fails.
        SemComponenteNaSecao2(m);
        var tela = await Abrir(P(m), Tipo.Produto1Posicional);

        tela.ConfiguracaoControladorMotorPosicionalAtual!.DutyInit = 9;
        await Executar(tela.ComandoEnviar);

        // Sending to "Todas" reports the section that failed. The section 1 check below shows the
        // failure does not stop the send to the other section.
        Assert.Equal("Falha ao enviar configuração para eletrônica: Retorno Generico", dialogo.Mensagens[^1].Mensagem);
        Assert.Equal(tela.ConfiguracaoControladorMotorPosicionalAtual, (await Posicional(m, 0)).Motor);
    }

    // ---- avancado hidraulico ----

    [Fact]
    public async Task HidraulicoAvancado_CarregaPadraoEditaESalva_NoMotorNoCadastroENosParametros()
    {
        using var m = new Maquina([5, 5]);
        var tela = await Abrir(HA(m), Tipo.Produto1Hidraulico);

        // Values the advanced hydraulic screen shows on load when nothing has been saved for the
        // machine yet.
        Assert.Equal((8f, 0.1f, 10f), (tela.ConfiguracaoAtual.PulsosPorVolta, tela.ConfiguracaoAtual.Proporcional, tela.ConfiguracaoAtual.RpmMinimo));
        // Index 2 of NomesSecao is section 2, whose motor is Motores[1]; the common-rules test
        // uses the same indexing.
        tela.SecaoSelecionada = tela.NomesSecao[2];
        tela.ConfiguracaoAtual.RpmMinimo = 15.5f;
        Assert.True(tela.SalvarHabilitado);
        await Executar(tela.ComandoSalvar);

        // The advanced screens report through StringsFertil texts rather than the literal used by
        // the simple screens.
        Assert.Equal(StringsFertil.ConfiguracoesMotorSalvasConteudo, dialogo.Mensagens[^1].Mensagem);
        Assert.False(tela.SalvarHabilitado);
        var (motor, cadastro) = await Hidraulico(m, 1);
        Assert.Equal(tela.ConfiguracaoAtual, motor);
        Assert.Equal(motor, cadastro);
        Assert.Equal(new ConfiguracaoControladorMotor(), (await Hidraulico(m, 0)).Motor);
        // A controller built from the registry shows that the advanced save also writes the
        // section parameter: RpmMinimoP1 is 15.5 for section 2 and null for section 1.
        var controlador = await m.Carregar((b, s) => new FabricaControladorFertil(b, s).Criar(Tipo.Produto1Hidraulico));
        Assert.Equal([null, 15.5f], controlador.ParametrosSecaoEditavel.Select(p => p.RpmMinimoP1));
    }

    [Fact]
    public async Task HidraulicoAvancado_Obter_MostraOQueOMotorTem()
    {
        using var m = new Maquina([5, 5]);
        var noMotor = new ConfiguracaoControladorMotor { PulsosPorVolta = 20, Proporcional = 0.3f };
        // Configures the motor directly over the bus, so the electronics differ from the registry
        // before the screen opens.
        await m.Bus.Send(new ConfigurarControladorMotor(Dev(m), m.Motores[1], noMotor));
        var tela = await Abrir(HA(m), Tipo.Produto1Hidraulico);

        tela.SecaoSelecionada = tela.NomesSecao[2];
        // Obter replaces the screen's configuration with what the motor reports. Because that
        // differs from what is stored, saving becomes enabled.
        await Executar(tela.ComandoObter);

        Assert.Equal(noMotor, tela.ConfiguracaoAtual);
        Assert.True(tela.SalvarHabilitado);
    }

    [Fact]
    public async Task HidraulicoAvancado_Testar_EnviaAoMotorSemGuardar()
    {
        using var m = new Maquina([5, 5]);
        var tela = await Abrir(HA(m), Tipo.Produto1Hidraulico);

        tela.SecaoSelecionada = tela.NomesSecao[2];
        tela.ConfiguracaoAtual.Proporcional = 0.4f;
        await Executar(tela.ComandoTestar);

        Assert.Equal(StringsFertil.ConfiguracaoEnviadaConteudo, dialogo.Mensagens[^1].Mensagem);
        // Testar reaches only the electronics: the motor matches the screen and the registry stays
        // at the default.
        Assert.Equal((tela.ConfiguracaoAtual, new ConfiguracaoControladorMotor()), await Hidraulico(m, 1));
    }

    [Fact]
    public async Task HidraulicoAvancado_Restaurar_SoConfirmadoVoltaAoGuardado()
    {
        using var m = new Maquina([5, 5]);
        var tela = await Abrir(HA(m), Tipo.Produto1Hidraulico);
        // Clone keeps a separate snapshot; the next line edits ConfiguracaoAtual in place.
        var guardado = tela.ConfiguracaoAtual.Clone();
        tela.ConfiguracaoAtual.Integral = 3;

        // A negative answer to the restore confirmation leaves the edit of 3 in place.
        dialogo.Resposta = MessageDialogResult.Negative;
        await Executar(tela.ComandoRestaurar);
        Assert.Equal(3, tela.ConfiguracaoAtual.Integral);

        // Only an affirmative answer brings back the configuration that was loaded.
        dialogo.Resposta = MessageDialogResult.Affirmative;
        await Executar(tela.ComandoRestaurar);
        Assert.Equal(guardado, tela.ConfiguracaoAtual);
    }

    [Fact]
    public async Task HidraulicoAvancado_CadaRegraRecusaComASuaMensagem_ENadaEEnviado()
    {
        using var m = new Maquina([5, 5]);
        var tela = await Abrir(HA(m), Tipo.Produto1Hidraulico);
        (Action<ConfiguracaoControladorMotor> Erro, string Mensagem)[] regras =
        [
            (c => c.PulsosPorVolta = 0, StringsFertil.ErroPulsosPorVoltaInvalido),
            (c => c.Proporcional = -1, StringsFertil.ErroProporcionalNegativo),
            (c => c.ZonaMorta = new Percent(101), StringsFertil.ZonaMorta),
        ];

        // Each pass restores first, so exactly one field is invalid when Save and Test run; an
        // earlier invalid value cannot mask the next rule. With the dialog's default answer the
        // restore goes through, as the positional restore test also relies on.
        foreach (var (erro, mensagem) in regras)
        {
            await Executar(tela.ComandoRestaurar);
            erro(tela.ConfiguracaoAtual);
            // Save and Test must reject the same invalid value with the same message.
            await Executar(tela.ComandoSalvar);
            Assert.Equal(mensagem, dialogo.Mensagens[^1].Mensagem);
            await Executar(tela.ComandoTestar);
            Assert.Equal(mensagem, dialogo.Mensagens[^1].Mensagem);
        }

        // No rejected attempt reached section 1's motor or registry entry, nor section 2's motor.
        Assert.Equal((new ConfiguracaoControladorMotor(), new ConfiguracaoControladorMotor()), await Hidraulico(m, 0));
        Assert.Equal(new ConfiguracaoControladorMotor(), (await Hidraulico(m, 1)).Motor);
    }

    // ---- avancado posicional ----

    [Fact]
    public async Task PosicionalAvancado_CarregaPadraoEditaESalva_NoMotorNoCadastroENosParametros()
    {
        using var m = new Maquina([5, 5], tipo: Tipo.Produto1Posicional);
        var tela = await Abrir(PA(m), Tipo.Produto1Posicional);

        // Defaults the advanced positional screen shows on load: minimum setpoint 20, maximum
        // 10000, initial duty 7.
        Assert.Equal((20f, 10000f, 7f), (tela.ConfiguracaoAtual.RpmSetPointMin, tela.ConfiguracaoAtual.RpmSetPointMax, tela.ConfiguracaoAtual.DutyInit));
        tela.SecaoSelecionada = tela.NomesSecao[2];
        tela.ConfiguracaoAtual.RpmSetPointMax = 3000;
        await Executar(tela.ComandoSalvar);

        Assert.Equal(StringsFertil.ConfiguracoesMotorSalvasConteudo, dialogo.Mensagens[^1].Mensagem);
        var (motor, cadastro) = await Posicional(m, 1);
        Assert.Equal(tela.ConfiguracaoAtual, motor);
        Assert.Equal(motor, cadastro);
        Assert.Null((await Posicional(m, 0)).Motor);
        var controlador = await m.Carregar((b, s) => new FabricaControladorFertil(b, s).Criar(Tipo.Produto1Posicional));
        // The section parameters take RpmMinimoP1 from RpmSetPointMin and RpmMaximoP1 from
        // RpmSetPointMax: 20 and 3000 for section 2, while section 1 stays null.
        Assert.Equal([(null, null), (20f, 3000f)], controlador.ParametrosSecaoEditavel.Select(p => (p.RpmMinimoP1, p.RpmMaximoP1)));
    }

    [Fact]
    public async Task PosicionalAvancado_Obter_MostraOQueOMotorTem()
    {
        using var m = new Maquina([5, 5], tipo: Tipo.Produto1Posicional);
        var noMotor = new ConfiguracaoControladorMotorPosicional { RpmSetPointMax = 900, PulsosPorVolta = 4 };
        // Writes straight to the electronics, so Obter has something that differs from the
        // registry.
        await m.Bus.Send(new ConfigurarControladorMotorPosicional(Dev(m), m.Motores[1], noMotor));
        var tela = await Abrir(PA(m), Tipo.Produto1Posicional);

        tela.SecaoSelecionada = tela.NomesSecao[2];
        await Executar(tela.ComandoObter);

        Assert.Equal(noMotor, tela.ConfiguracaoAtual);
        Assert.True(tela.SalvarHabilitado);
    }

    [Fact]
    public async Task PosicionalAvancado_Testar_EnviaAoMotorSemGuardar()
    {
        using var m = new Maquina([5, 5], tipo: Tipo.Produto1Posicional);
        var tela = await Abrir(PA(m), Tipo.Produto1Posicional);

        tela.SecaoSelecionada = tela.NomesSecao[2];
        tela.ConfiguracaoAtual.IntegralF = 0.6f;
        await Executar(tela.ComandoTestar);

        Assert.Equal(StringsFertil.ConfiguracaoEnviadaConteudo, dialogo.Mensagens[^1].Mensagem);
        // Testar leaves the registry at the default while the motor takes the edited IntegralF.
        Assert.Equal((tela.ConfiguracaoAtual, new ConfiguracaoControladorMotorPosicional()), await Posicional(m, 1));
    }

    [Fact]
    public async Task PosicionalAvancado_RestaurarConfirmado_PoeOPadraoQueSegueEditavel()
    {
        using var m = new Maquina([5, 5], tipo: Tipo.Produto1Posicional);
        var tela = await Abrir(PA(m), Tipo.Produto1Posicional);
        var padrao = tela.ConfiguracaoAtual.Clone();
        tela.ConfiguracaoAtual.DutyInit = 50;

        // Nothing has been saved yet, so restoring brings back the defaults captured in padrao.
        await Executar(tela.ComandoRestaurar);
        Assert.Equal(padrao, tela.ConfiguracaoAtual);
        // The restored defaults still differ from the stored configuration, so they can be saved.
        Assert.True(tela.SalvarHabilitado);

        await Executar(tela.ComandoSalvar);
        Assert.False(tela.SalvarHabilitado);
        tela.ConfiguracaoAtual.RpmSetPointMax = 1234.567f;
        Assert.True(tela.SalvarHabilitado);
        // The setter keeps two decimals by truncating, not rounding: 1234.567 becomes 1234.56,
        // where rounding would give 1234.57.
        Assert.Equal(1234.56f, tela.ConfiguracaoAtual.RpmSetPointMax);
    }

    [Fact]
    public async Task PosicionalAvancado_CadaRegraRecusaComASuaMensagem_ENadaEEnviado()
    {
        using var m = new Maquina([5, 5], tipo: Tipo.Produto1Posicional);
        var tela = await Abrir(PA(m), Tipo.Produto1Posicional);
        (Action<ConfiguracaoControladorMotorPosicional> Erro, string Mensagem)[] regras =
        [
            (c => c.RpmSetPointMin = 10000, StringsFertil.ErroRpmSetPointMinMaiorOuIgualMax),
            (c => c.RpmSetPointMin = -1, StringsFertil.ErroRpmSetPointNegativo),
            (c => c.RpmSetPointMeanSamples = 0, StringsFertil.ErroRpmSetPointMeanSamplesInvalido),
            (c => c.PulsosPorVolta = 0, StringsFertil.ErroPulsosPorVoltaInvalido),
            (c => c.DutyMin = -1, StringsFertil.ErroDutyMinForaDoIntervalo),
            (c => c.DutyMax = 101, StringsFertil.ErroDutyMaxForaDoIntervalo),
            (c => c.DutyMin = 100, StringsFertil.ErroDutyMinMaiorOuIgualMax),
            (c => c.DutyInit = 101, StringsFertil.ErroDutyInitForaDoIntervalo),
            (c => c.DeltaDutyMax = 0, StringsFertil.ErroDeltaDutyMaxInvalido),
            (c => c.Proporcional = -1, StringsFertil.ErroProporcionalNegativo),
            (c => c.IntegralF = -1, StringsFertil.ErroIntegralNegativo),
            (c => c.DerivativaF = -1, StringsFertil.ErroDerivativaNegativo),
            (c => c.CutOffFreq1 = 0, StringsFertil.ErroCutOffFreq1Invalido),
            (c => c.CutOffFreq2 = 0, StringsFertil.ErroCutOffFreq2Invalido),
            (c => c.SfsSamples = 0, StringsFertil.ErroSfsSamplesInvalido),
            (c => c.SfsRpmThreshold = -1, StringsFertil.ErroSfsRpmThresholdNegativo),
            (c => c.AddaSamples = 0, StringsFertil.ErroAddaSamplesInvalido),
            (c => (c.AddaEnable, c.AddaDelta) = (true, -1), StringsFertil.ErroAddaDeltaInvalido),
        ];

        // The same pattern as the hydraulic rules: restore, break one field, then expect the same
        // message from both Save and Test.
        foreach (var (erro, mensagem) in regras)
        {
            await Executar(tela.ComandoRestaurar);
            erro(tela.ConfiguracaoAtual);
            await Executar(tela.ComandoSalvar);
            Assert.Equal(mensagem, dialogo.Mensagens[^1].Mensagem);
            await Executar(tela.ComandoTestar);
            Assert.Equal(mensagem, dialogo.Mensagens[^1].Mensagem);
        }

        // Section 1 is never selected, so it must still show a null motor and a default registry
        // entry after all rejected attempts.
        Assert.Equal((null, new ConfiguracaoControladorMotorPosicional()), await Posicional(m, 0));
    }

    // ---- regras comuns ----

    [Fact]
    public async Task Avancadas_SecaoSemComponente_ObterTestarESalvarAvisamAFalha()
    {
        // Separate machines are needed because the hydraulic and positional screens need different
        // controller types.
        using var mh = new Maquina([5, 5]);
        using var mp = new Maquina([5, 5], tipo: Tipo.Produto1Posicional);
        SemComponenteNaSecao2(mh);
        SemComponenteNaSecao2(mp);
        var ha = await Abrir(HA(mh), Tipo.Produto1Hidraulico);
        var pa = await Abrir(PA(mp), Tipo.Produto1Posicional);
        ha.SecaoSelecionada = ha.NomesSecao[2];
        pa.SecaoSelecionada = pa.NomesSecao[2];

        // Both advanced screens must fail the same way when their section lacks a component.
        foreach (var (obter, testar, salvar) in new[] { (ha.ComandoObter, ha.ComandoTestar, ha.ComandoSalvar), (pa.ComandoObter, pa.ComandoTestar, pa.ComandoSalvar) })
        {
            await Executar(obter);
            // Obter reports through the title of the failure dialog; the Save check below uses the
            // message content instead.
            Assert.Equal(StringsFertil.FalhaObterTitulo, dialogo.Mensagens[^1].Titulo);
            await Executar(testar);
            Assert.Equal(StringsFertil.FalhaEnvioTitulo, dialogo.Mensagens[^1].Titulo);
            await Executar(salvar);
            Assert.Equal(StringsFertil.ErroSalvarConfiguracoesMotorConteudo, dialogo.Mensagens[^1].Mensagem);
        }
    }

    [Fact]
    public async Task EdicaoPorSalvar_NaoFicaNoGuardadoDaSecao()
    {
        using var mh = new Maquina([5, 5]);
        using var mp = new Maquina([5, 5], tipo: Tipo.Produto1Posicional);
        var h = await Abrir(H(mh), Tipo.Produto1Hidraulico);
        var ha = await Abrir(HA(mh), Tipo.Produto1Hidraulico);
        var p = await Abrir(P(mp), Tipo.Produto1Posicional);
        var pa = await Abrir(PA(mp), Tipo.Produto1Posicional);

        // Selects section 2, saves 2, edits to 3 without saving, then switches to section 1 and
        // back. Coming back shows 2, so returning to a section reloads what was stored and the
        // unsaved 3 is dropped.
        async Task GuardaEDepoisEdita(System.Windows.Input.ICommand? salvar, Action<float> editar, Action<string> secao, string[] nomes)
        {
            secao(nomes[2]);
            editar(2);
            await Executar(salvar);
            editar(3);
            secao(nomes[1]);
            secao(nomes[2]);
        }

        // The spread copies the section names into an array before the helper starts changing the
        // selection.
        await GuardaEDepoisEdita(h.ComandoSalvar, v => h.ConfiguracaoControladorMotorHidraulicoAtual!.Integral = v, s => h.SecaoSelecionada = s, [.. h.NomesSecao]);
        await GuardaEDepoisEdita(ha.ComandoSalvar, v => ha.ConfiguracaoAtual.Integral = v, s => ha.SecaoSelecionada = s, [.. ha.NomesSecao]);
        await GuardaEDepoisEdita(p.ComandoSalvar, v => p.ConfiguracaoControladorMotorPosicionalAtual!.IntegralR = v, s => p.SecaoSelecionada = s, [.. p.NomesSecao]);
        await GuardaEDepoisEdita(pa.ComandoSalvar, v => pa.ConfiguracaoAtual.IntegralR = v, s => pa.SecaoSelecionada = s, [.. pa.NomesSecao]);

        Assert.Equal([2f, 2f, 2f, 2f], [h.ConfiguracaoControladorMotorHidraulicoAtual!.Integral, ha.ConfiguracaoAtual.Integral,
            p.ConfiguracaoControladorMotorPosicionalAtual!.IntegralR, pa.ConfiguracaoAtual.IntegralR]);
    }

    [Fact]
    public async Task SemSessaoDoDispositivo_AsTelasAvisamEVoltamSemFalhar()
    {
        // The bus carries only a registry server and no device session, so every device query the
        // screens make fails.
        var bus = new Framework.Aplicacao.Messaging.Bus();
        using var cadastro = new ServidorCadastro(bus);
        ModeloApresentacaoControladorFertilIdentidade[] telas =
            [new ModeloApresentacaoConfiguracaoMotorHidraulico(bus, dialogo, contexto, nav), new ModeloApresentacaoConfiguracaoMotorHidraulicoAvancado(bus, dialogo, contexto, nav),
             new ModeloApresentacaoConfiguracaoMotorPosicional(bus, dialogo, contexto, nav), new ModeloApresentacaoConfiguracaoMotorPosicionalAvancado(bus, dialogo, contexto, nav)];
        var tabela = new ModeloApresentacaoTabelaCalibracao(bus, nav, contexto, dialogo);

        // Every push must complete even though each load fails.
        foreach (var tela in telas)
            await nav.PushAsync<Tipo, Void>(tela, Tipo.Produto1Hidraulico);
        await nav.PushAsync(tabela, new EntradaTabelaCalibracao(Tipo.Produto1Hidraulico, 100));

        // Each screen and the calibration table end, instead of staying open, after reporting the
        // problem.
        Assert.All(telas, t => Assert.True(t.Completion.IsCompleted));
        Assert.True(tabela.Completion.IsCompleted);
        // Five warnings: one from each of the four configuration screens and one from the
        // calibration table.
        Assert.Equal(5, dialogo.Mensagens.Count(x => x.Mensagem == "Aviso: 'SessaoNaoIniciada'."));
    }
}
