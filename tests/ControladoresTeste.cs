/*
 * Tests the fertilizer controller factory and the controllers it builds against a simulated
 * two-section machine. Each test builds a Maquina, loads a controller through the Carregar helper
 * and calls Inicializar, SalvarConfiguracao or ConfigurarAutomaticamente. It then drives motors,
 * outputs, sensors and position fixes through the machine and asserts on the controller's
 * Configurado flag, indicators and sensor readings, on open or closed alarms in the machine's
 * registry, and on bus events. Because the bus reacts asynchronously, most assertions go through
 * Maquina.Esperar, which waits on a condition instead of checking it once.
 */
using System.Collections.Concurrent;
using Solribex.Framework.Aplicacao.Messaging;
using Solribex.Maquina.Cadastro.ServicoAplicacao.DominioControlador.ModuloFertil.Alarmes;
using Solribex.Maquina.Cadastro.ServicoAplicacao.DominioControlador.ModuloFertil.TiposControlador;
using Solribex.Maquina.Controladores.ControladorFertil.ModeloApresentacao.Cadastro;
using Solribex.Maquina.Controladores.ControladorFertil.ModeloApresentacao.Controladores;
using Solribex.Maquina.Embarcado.Componentes.Mensagens;
using Solribex.Maquina.Embarcado.Componentes.Mensagens.ModuloBasico.SaidasTransistor.Eventos;
using Solribex.Maquina.Embarcado.Componentes.Mensagens.ModuloBasico.SensoresPosicaoPreciso;
using Solribex.Maquina.Embarcado.Componentes.Mensagens.ModuloBasico.SensoresPosicaoPreciso.Dados;
using Solribex.Maquina.Embarcado.Componentes.Mensagens.ModuloFrequencia.ControladoresMotor.Eventos;
using Solribex.Maquina.Embarcado.Componentes.Mensagens.ModuloFrequencia.ControladoresMotorPosicional.Eventos;
using Solribex.Maquina.Embarcado.ComponentesTeorico.Mensagens.ModuloFrequencia.ControladoresMotorPosicional.Dados;
using Solribex.Maquina.Mensagens.ModuloEmbarcado.Componentes.Dados;
using static Solribex.Maquina.Cadastro.ServicoAplicacao.DominioControlador.ModuloFertil.TiposControlador.IdentidadeTipoControladorFertil;

namespace Solribex.Maquina.Controladores.ControladorFertil.ModeloApresentacao.Tests;

/// <summary> Os controladores feitos pela fabrica, cada um numa maquina de 2 secoes do seu tipo. </summary>
public sealed class ControladoresTeste
{
    /// <summary>
    /// Builds the controller for the given type with FabricaControladorFertil inside
    /// maquina.Carregar, which supplies the two constructor arguments b and s and returns the
    /// loaded model.
    /// </summary>
    private static Task<ModeloControladorFertil> Carregar(Maquina maquina, IdentidadeTipoControladorFertil tipo) =>
        maquina.Carregar((b, s) => new FabricaControladorFertil(b, s).Criar(tipo));

    [Theory]
    [InlineData(Produto1Hidraulico)]
    [InlineData(Produto1HidraulicoZalrevia)]
    [InlineData(Produto1Posicional)]
    [InlineData(Produto1PosicionalZalrevia)]
    [InlineData(Produto2Hidraulico)]
    [InlineData(Produto2Posicional)]
    [InlineData(Produto3Hidraulico)]
    [InlineData(Produto3Posicional)]
    [InlineData(Isobus)]
    public void FabricaDaUmControladorNovoDoTipoPedido(IdentidadeTipoControladorFertil tipo)
    {
        // The factory gets two default-constructed arguments, so this test checks only which class
        // Criar picks, not how it is wired to a machine.
        var fabrica = new FabricaControladorFertil(new(), new());
        var controlador = fabrica.Criar(tipo);

        // The concrete class name is always "ControladorFertil" followed by the enum member name,
        // for example ControladorFertilProduto2Hidraulico.
        Assert.Equal("ControladorFertil" + tipo, controlador.GetType().Name);
        Assert.Equal(tipo, controlador.Identidade);
        // Each Criar call returns a new instance, so two screens never share one controller.
        Assert.NotSame(controlador, fabrica.Criar(tipo));
    }

    /// <summary>
    /// Casting 99 to the enum gives a value that matches none of the listed types, and Criar must
    /// reject it with ArgumentException.
    /// </summary>
    [Fact]
    public void FabricaRecusaTipoDesconhecido() =>
        Assert.Throws<ArgumentException>(() => new FabricaControladorFertil(new(), new()).Criar((IdentidadeTipoControladorFertil)99));

    /// <summary>
    /// Cada motor (produto p, secao i) da as suas voltas e depois roda a sua rotacao: o consumo vai para o produto p
    /// com a calibracao da secao i, a rotacao para RpmRealP(p+1) da secao i; finalizar para todos os motores.
    /// </summary>
    [Theory]
    [InlineData(Produto1Posicional)]
    [InlineData(Produto2Hidraulico)]
    [InlineData(Produto2Posicional)]
    [InlineData(Produto3Hidraulico)]
    [InlineData(Produto3Posicional)]
    public async Task CadaMotorNoSeuProdutoESecaoEFinalizarParaTodos(IdentidadeTipoControladorFertil tipo)
    {
        // The list [5, 5] gives two sections, so the machine has two motors per product, with
        // product p's motors at indexes 2p and 2p+1.
        using var maquina = new Maquina([5, 5], tipo: tipo);
        var controlador = await Carregar(maquina, tipo);
        (controlador.ParametrosEditaveis.TanqueP1, controlador.ParametrosEditaveis.TanqueP2, controlador.ParametrosEditaveis.TanqueP3) = (1000, 1000, 1000);
        await controlador.SalvarConfiguracao();
        // Section i gets calibration 0.01, 0.02 and 0.03 times (i + 1) for products 1 to 3, so
        // section 2 always weighs twice as much as section 1.
        for (int i = 0; i < 2; i++)
            (controlador.ParametrosSecaoEditavel[i].CalibracaoP1, controlador.ParametrosSecaoEditavel[i].CalibracaoP2, controlador.ParametrosSecaoEditavel[i].CalibracaoP3) =
                (0.01f * (i + 1), 0.02f * (i + 1), 0.03f * (i + 1));
        await controlador.Inicializar();
        Assert.True(controlador.Configurado);
        await controlador.AlterarStatus(true);
        // The first position fix comes after AlterarStatus(true), so the controller is already
        // running when the motors start turning.
        await maquina.Posicionar(-47, -22, 7.2f, 0);

        // Two sections per product, so the motor count divided by 2 gives how many products this
        // type has, from 1 to 3.
        int produtos = maquina.Motores.Length / 2;
        for (int k = 0; k < maquina.Motores.Length; k++)
            await maquina.Comandar(maquina.Motores[k], 6000, (uint)(10 * (k / 2 + 1) + 5 * (k % 2)));
        // All motors must stop after their turn count before the totals can be read.
        await Maquina.Esperar(() => maquina.Motores.All(m => maquina.Estado(m).Rpm == 0));
        await Task.Delay(100);
        // The totals are read only after this second position fix, which is a tiny step away from
        // the first.
        await maquina.Posicionar(-47, -21.9999, 7.2f, 1);
        // Expected total for product p is (section 1 turns + 2 * section 2 turns) * 0.01 * (p +
        // 1). For product 1 that is (10 + 2*15) * 0.01 = 0.4, and for product 2 it is (20 + 2*25)
        // * 0.02 = 1.4. Products beyond the type's count must stay at 0.
        float[] aplicado = [controlador.Indicadores.TotalAplicadoP1, controlador.Indicadores.TotalAplicadoP2, controlador.Indicadores.TotalAplicadoP3];
        for (int p = 0; p < 3; p++)
            Assert.Equal(p < produtos ? (10 * (p + 1) + 2 * (10 * (p + 1) + 5)) * 0.01f * (p + 1) : 0, aplicado[p], 3);

        // Motor k now runs at 1000 * (product + 1) + 100 * section index, so every motor has its
        // own rpm. For example, the product 2 motor of section 2 (k = 3) runs at 2100.
        for (int k = 0; k < maquina.Motores.Length; k++)
            await maquina.Comandar(maquina.Motores[k], 1000 * (k / 2 + 1) + 100 * (k % 2));
        // Maps motor index k to the RpmRealP field of its product, read from section k % 2, so a
        // motor reported under the wrong product or section fails the wait.
        float? Rpm(int k) => (k / 2) switch
        {
            0 => controlador.SensoresSecaoEditavel[k % 2].RpmRealP1,
            1 => controlador.SensoresSecaoEditavel[k % 2].RpmRealP2,
            _ => controlador.SensoresSecaoEditavel[k % 2].RpmRealP3,
        };
        await Maquina.Esperar(() => Enumerable.Range(0, maquina.Motores.Length).All(k => Rpm(k) == 1000 * (k / 2 + 1) + 100 * (k % 2)));

        // Finalizar has to stop every motor, including the products the test did not start from
        // the controller.
        await controlador.Finalizar();
        await Maquina.Esperar(() => maquina.Motores.All(m => maquina.Estado(m).Rpm == 0));
    }

    [Theory]
    [InlineData(Produto1Hidraulico)]
    [InlineData(Produto1Posicional)]
    [InlineData(Produto2Hidraulico)]
    [InlineData(Produto2Posicional)]
    [InlineData(Produto3Hidraulico)]
    [InlineData(Produto3Posicional)]
    public async Task MotorDescadastradoDesconfiguraERecadastradoReconfigura(IdentidadeTipoControladorFertil tipo)
    {
        using var maquina = new Maquina([5, 5], tipo: tipo);
        var controlador = await Carregar(maquina, tipo);
        await controlador.Inicializar();
        Assert.True(controlador.Configurado);
        // True if the registry holds any MotorSemComunicacao alarm in the requested open or closed
        // state.
        bool Alarme(bool aberto) =>
            maquina.Cadastro.Alarmes.Any(a => a.Aberto == aberto && a.Apontamento.Identidade.IdentidadeAlarme == FabricaIdentidadeAlarmeFertil.MotorSemComunicacao);

        // Switching off the last motor (the highest product, section 2) must drop Configurado and
        // open the no-communication alarm.
        await maquina.Eletronica.Ligar(maquina.Motores[^1], false);
        await Maquina.Esperar(() => !controlador.Configurado && Alarme(true));

        await maquina.Eletronica.Ligar(maquina.Motores[^1], true);
        // When the motor is back, the controller reconfigures itself, the alarm is closed, and no
        // open one remains.
        await Maquina.Esperar(() => controlador.Configurado && Alarme(false) && !Alarme(true));
    }

    /// <summary>
    /// O motor do produto 3 da secao 2 responde, mas a sua configuracao teorica nunca foi guardada: a eletronica nao
    /// arranca e o controlador fica por configurar; guardada a configuracao, o motor cadastrado configura-o.
    /// </summary>
    [Fact]
    public async Task EletronicaQueNaoArrancaFicaPorConfigurarEMotorCadastradoConfigura()
    {
        using var maquina = new Maquina([5, 5], tipo: Produto3Posicional);
        // Section 2 is rebuilt with the same ComponenteTeorico0 and ComponenteTeorico2, and its
        // ComponenteTeorico4 is a new theoretical component with identity 99 that points at the
        // last motor. Any other slots take their defaults.
        var secoes = maquina.Dispositivo.SecoesComponente;
        secoes[1] = new() { ComponenteTeorico0 = secoes[1].ComponenteTeorico0, ComponenteTeorico2 = secoes[1].ComponenteTeorico2, ComponenteTeorico4 = new(new(99), maquina.Motores[^1]) };
        // The changed device is registered again so that the controller loaded next reads the
        // rebuilt section.
        maquina.Cadastro.RegistarDispositivo(maquina.Dispositivo);
        var controlador = await Carregar(maquina, Produto3Posicional);
        await controlador.Inicializar();
        Assert.False(controlador.Configurado);

        // The configuration for identity 99 is stored only now, and powering the motor back on is
        // what makes the controller pick it up.
        maquina.Cadastro.GuardarTeorico(new ControladorMotorPosicionalTeorico { Identidade = new(99), Configuracao = new() });
        await maquina.Eletronica.Ligar(maquina.Motores[^1], true);
        await Maquina.Esperar(() => controlador.Configurado);
    }

    [Theory]
    [InlineData(Produto1HidraulicoZalrevia)]
    [InlineData(Produto1PosicionalZalrevia)]
    public async Task ZalreviaInicializarConfiguraMotorESaidasESemUmaSaidaNaoFicaConfigurado(IdentidadeTipoControladorFertil tipo)
    {
        using var maquina = new Maquina([5, 5], tipo: tipo);
        // The handlers run on the bus, so the component ids are collected in a thread-safe bag.
        var configurados = new ConcurrentBag<IdentidadeComponente>();
        // Anotar records the component of every configuration-changed event, whichever of the
        // three event types raised it.
        Func<EventoComponente, CancellationToken, Task> anotar = (e, _) => Task.Run(() => configurados.Add(e.IdentidadeComponente));
        // The registrations are disposed at the end of the test, so they do not outlive this
        // machine.
        using var a = maquina.Bus.RegisterEventHandler<ConfiguracaoControladorMotorAlterado>(anotar);
        using var b = maquina.Bus.RegisterEventHandler<ConfiguracaoControladorMotorPosicionalAlterado>(anotar);
        using var c = maquina.Bus.RegisterEventHandler<ConfiguracaoSaidaTransistorAlterada>(anotar);
        var controlador = await Carregar(maquina, tipo);

        await controlador.Inicializar();
        Assert.True(controlador.Configurado);
        // Every motor and output must be configured exactly once. Sorting by Valor matches the
        // expected order only while motor ids come before output ids and each list is ascending.
        Assert.Equal(maquina.Motores.Concat(maquina.Saidas), configurados.OrderBy(c => c.Valor));

        // With output 2 switched off, ChecarConfiguracao must report false for the controller that
        // Inicializar had configured.
        await maquina.Eletronica.Ligar(maquina.Saidas[1], false);
        Assert.False(await controlador.ChecarConfiguracao());
    }

    [Theory]
    [InlineData(Produto1HidraulicoZalrevia)]
    [InlineData(Produto1PosicionalZalrevia)]
    public async Task ZalreviaConfigurarAutomaticamenteAtribuiOsComponentesDoMicrocontrolador(IdentidadeTipoControladorFertil tipo)
    {
        using var maquina = new Maquina([5, 5], tipo: tipo);
        var controlador = await Carregar(maquina, tipo);
        var dispositivo = controlador.DispositivoControlando!;
        // Lists the slots in the order sensor position, ComponenteTeorico1, then each section's
        // ComponenteTeorico0, and then clears them all so that ConfigurarAutomaticamente has to
        // fill every one.
        var lugares = dispositivo.SecoesComponente.Select(s => s.ComponenteTeorico0).Prepend(dispositivo.ComponenteTeorico1).Prepend(dispositivo.ComponenteTeoricoSensorPosicao).ToList();
        lugares.ForEach(l => l.IdentidadeComponente = null);

        Assert.True(await controlador.ConfigurarAutomaticamente());
        // The sensor goes to the position slot, motor 1 to ComponenteTeorico1, and the outputs, in
        // order, to the sections' ComponenteTeorico0 slots.
        Assert.Equal([maquina.Sensor, maquina.Motores[0], .. maquina.Saidas], lugares.Select(l => l.IdentidadeComponente));
    }

    /// <summary>
    /// Rpm teorico de cada secao aberta = dose * 7.2 / 3.6 * 60 * largura / (0.05 * 10000): 180 e 360, media 270. Motor
    /// parado com dose 0 nao alarma; com a media acima do RpmMotorTrabalhando alarma, e os motores girando encerram.
    /// </summary>
    [Fact]
    public async Task MotorParadoComRpmTeoricoAcimaDoDeTrabalhoRegistaEGirarEncerra()
    {
        // Sections are 5 m and 10 m wide, which gives the different theoretical rpms 180 and 360
        // from the summary.
        using var maquina = new Maquina([5, 10]);
        var controlador = await Carregar(maquina, Produto1Hidraulico);
        foreach (var secao in controlador.ParametrosSecaoEditavel)
            secao.CalibracaoP1 = 0.05f;
        await controlador.Inicializar();
        // The threshold is set after Inicializar and checked against the average theoretical rpm
        // of the open sections.
        controlador.Parametros.RpmMotorTrabalhando = 50;
        // With dose 0, the theoretical rpm is 0, so a stopped motor must raise no MotorParado
        // alarm during the 300 ms wait.
        controlador.TrocarComando(0);
        await controlador.AlterarStatus(true);
        await maquina.Posicionar(-47, -22, 7.2f, 0);
        // Lists the open state of each MotorParado alarm in the registry, so [true] means exactly
        // one alarm and that one is open.
        IEnumerable<bool> Alarme() => maquina.Cadastro.Alarmes.Where(a => a.Apontamento.Identidade.IdentidadeAlarme == FabricaIdentidadeAlarmeFertil.MotorParado).Select(a => a.Aberto);
        await Task.Delay(300);
        Assert.Empty(Alarme());

        // Dose 150 gives an average of 270, above the threshold of 50, while the motors are still
        // stopped, so the alarm opens.
        controlador.TrocarComando(150);
        await Maquina.Esperar(() => Math.Abs(controlador.SensoresEditavel.RpmTeoricoP1.Valor - 270) < 0.01 && Alarme().SequenceEqual([true]));

        // Once the motors turn at 270, the same single alarm must end up closed, not replaced by a
        // second record.
        foreach (var motor in maquina.Motores)
            await maquina.Comandar(motor, 270);
        await Maquina.Esperar(() => Alarme().SequenceEqual([false]));
    }

    /// <summary> faltando: -1 nenhum; 0 o sensor; 1 e 2 os botoes; 3 a ponte H e 4 o botao da segunda secao. </summary>
    [Theory]
    [InlineData(-1, true)]
    [InlineData(0, false)]
    [InlineData(1, false)]
    [InlineData(2, false)]
    [InlineData(3, false)]
    [InlineData(4, false)]
    public async Task IsobusChecarConfiguracaoPedeTodosOsComponentes(int faltando, bool esperado)
    {
        using var maquina = new Maquina([5, 5], tipo: Isobus);
        var controlador = await Carregar(maquina, Isobus);
        // Index i of this array is the component that the case with faltando = i switches off.
        IdentidadeComponente[] componentes = [maquina.Sensor, maquina.Botoes[0], maquina.Botoes[1], maquina.Saidas[1], maquina.Botoes[3]];
        if (faltando >= 0)
            await maquina.Eletronica.Ligar(componentes[faltando], false);

        Assert.Equal(esperado, await controlador.ChecarConfiguracao());
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public async Task IsobusConfigurarAutomaticamenteAtribuiOPrimeiroSensor(bool preciso)
    {
        using var maquina = new Maquina([5, 5], tipo: Isobus);
        // Adds the position sensor in the precise or regular form, so both sensor kinds go through
        // the same automatic assignment.
        maquina.Eletronica.AdicionarSensorPosicao(maquina.Sensor, preciso);
        var controlador = await Carregar(maquina, Isobus);
        // Clearing the slot forces ConfigurarAutomaticamente to find the sensor again.
        controlador.DispositivoControlando!.ComponenteTeoricoSensorPosicao.IdentidadeComponente = null;

        Assert.True(await controlador.ConfigurarAutomaticamente());
        Assert.Equal(maquina.Sensor, controlador.DispositivoControlando.ComponenteTeoricoSensorPosicao.IdentidadeComponente);
        Assert.True(await controlador.ChecarConfiguracao());
    }

    /// <summary> Sem sensor no seu microcontrolador, o sensor preciso de outro microcontrolador (o 2) nao e atribuido. </summary>
    [Fact]
    public async Task IsobusConfigurarAutomaticamenteNaoAtribuiSensorDeOutroMicrocontrolador()
    {
        using var maquina = new Maquina([5, 5], tipo: Isobus);
        // The machine's own sensor is off, so the only sensor left is the one the handler below
        // offers.
        await maquina.Eletronica.Ligar(maquina.Sensor, false);
        // Answers ObterTodosSensoresPosicaoPreciso with sensor 500 only when the request names no
        // microcontroller or microcontroller 2. Otherwise it returns an empty list.
        using var outro = maquina.Bus.RegisterHandler<ObterTodosSensoresPosicaoPreciso, Result<SensorPosicaoPreciso[], AvisosSensorPosicaoPreciso>>((m, _) =>
            Task.FromResult(Result<SensorPosicaoPreciso[], AvisosSensorPosicaoPreciso>.Ok(m.Microcontrolador is null or { Valor: 2 } ? [new(new(500))] : [])));
        var controlador = await Carregar(maquina, Isobus);
        controlador.DispositivoControlando!.ComponenteTeoricoSensorPosicao.IdentidadeComponente = null;

        // Automatic configuration fails and leaves the slot empty instead of taking sensor 500.
        Assert.False(await controlador.ConfigurarAutomaticamente());
        Assert.Null(controlador.DispositivoControlando.ComponenteTeoricoSensorPosicao.IdentidadeComponente);
    }
}
