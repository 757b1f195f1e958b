/*
 * Tests ControladorFertilProduto1Hidraulico against a two-section Maquina that xUnit builds anew
 * for each test and disposes through IDisposable. A test loads a controller from the machine's
 * registry with Carregar, then drives the motors on the bus with AlterarComandoControladorMotor
 * and moves the machine with Posicionar. It then waits with Maquina.Esperar for sensors,
 * indicators and alarms that update asynchronously. Aplicando gathers the set-up order most dose
 * tests need, and Alarmes filters the registry's alarm records down to one alarm identity.
 */
using Solribex.Dominio.Mensagens.ModuloValores;
using Solribex.Mapa.Mensagens.Mapas.Dados;
using Solribex.Maquina.Cadastro.ServicoAplicacao.DominioCapacidade.ModuloBase.Trabalhos.Dados;
using Solribex.Maquina.Cadastro.ServicoAplicacao.DominioControlador.ModuloFertil.Alarmes;
using Solribex.Maquina.Controladores.ControladorFertil.ModeloApresentacao.Base;
using Solribex.Maquina.Controladores.ControladorFertil.ModeloApresentacao.Controladores;
using Solribex.Maquina.Embarcado.Componentes.Mensagens.ModuloFrequencia.ControladoresMotor.Dados;
using Solribex.Maquina.Mensagens.ModuloCapacidade.Trabalhos;
using Solribex.Maquina.Mensagens.ModuloControlador.Alarmes.Dados;
using Solribex.Mathematics.Model.Geographic;
using Solribex.Mathematics.Model.TimeDate;
using Solribex.StandIns;

namespace Solribex.Maquina.Controladores.ControladorFertil.ModeloApresentacao.Tests;

public sealed class ControladorFertilProduto1HidraulicoTeste : IDisposable
{
    private readonly Maquina maquina = new([5, 5]);

    public void Dispose() => maquina.Dispose();

    /// <summary>
    /// Builds a new controller from what is currently in the registry, so a second call sees
    /// anything a save wrote.
    /// </summary>
    private Task<ControladorFertilProduto1Hidraulico> Carregar() => maquina.Carregar((b, s) => new ControladorFertilProduto1Hidraulico(b, s));

    /// <summary> Carrega, calibra 0.05 kg/volta, arranca, liga a aplicacao e posiciona a 7.2 km/h. </summary>
    private async Task<ControladorFertilProduto1Hidraulico> Aplicando(float dose = 200)
    {
        var controlador = await Carregar();
        // Calibration is set on every section before Inicializar runs, and the position comes
        // last, so the first position already finds application on.
        foreach (var secao in controlador.ParametrosSecaoEditavel)
            secao.CalibracaoP1 = 0.05f;
        await controlador.Inicializar();
        controlador.TrocarComando(dose);
        await controlador.AlterarStatus(true);
        await maquina.Posicionar(-47, -22, 7.2f, 0);
        return controlador;
    }

    private async Task Rodar(float rpm)
    {
        // Sends the same rpm to every motor, so both sections report the same rotation.
        foreach (var motor in maquina.Motores)
            await maquina.Bus.Send(new AlterarComandoControladorMotor(maquina.Dispositivo.Identidade.IdentidadeDispositivo, motor, new(rpm)));
    }

    /// <summary>
    /// Returns open and closed records alike; tests check Aberto where the state matters.
    /// </summary>
    private IEnumerable<RegistroAlarme> Alarmes(IdentidadeAlarme alarme) => maquina.Cadastro.Alarmes.Where(a => a.Apontamento.Identidade.IdentidadeAlarme == alarme);

    [Fact]
    public async Task LerESalvarConfiguracao()
    {
        var controlador = await Carregar();
        // Every per-section collection has one entry for each of the two sections.
        Assert.All(new[] { controlador.ParametrosSecaoEditavel.Count, controlador.SensoresSecao.Count, controlador.SensoresSecaoEditavel.Count,
            controlador.StatusControladorEditavel.Secoes.Count }, n => Assert.Equal(2, n));

        controlador.ParametrosEditaveis.TanqueP1 = 1000;
        Assert.True(await controlador.SalvarConfiguracao());

        // A freshly loaded controller reads the saved tank value, so the save reached the
        // registry.
        Assert.Equal(1000, (await Carregar()).Parametros.TanqueP1);
    }

    [Fact]
    public async Task InicializarSegueOsMotoresEFinalizarParaOs()
    {
        var controlador = await Carregar();
        await controlador.Inicializar();
        Assert.True(controlador.Configurado);

        await Rodar(240);
        // The rotation sent to the motors reaches each section's RpmRealP1 asynchronously, hence
        // the wait.
        await Maquina.Esperar(() => controlador.SensoresSecaoEditavel.All(s => s.RpmRealP1 == 240));

        await controlador.Finalizar();
        // Finalizar brings every motor's rotation back to 0.
        Assert.All(maquina.Motores, m => Assert.Equal(0, maquina.Eletronica.Estado(m).RotacoesPorMinuto));
    }

    [Fact]
    public async Task SemUmMotorNaoFicaConfiguradoERegistaMotorSemComunicacao()
    {
        // Only one of the two motors exists in the electronics.
        using var incompleta = new Maquina([5, 5], motoresNaEletronica: 1);
        var controlador = await incompleta.Carregar((b, s) => new ControladorFertilProduto1Hidraulico(b, s));
        await controlador.Inicializar();

        // With one motor missing, Inicializar leaves the controller unconfigured.
        Assert.False(controlador.Configurado);
        // The missing motor's alarm is opened asynchronously, so the test waits for an open
        // MotorSemComunicacao record.
        await Maquina.Esperar(() => incompleta.Cadastro.Alarmes.Any(a => a.Aberto && a.Apontamento.Identidade.IdentidadeAlarme == FabricaIdentidadeAlarmeFertil.MotorSemComunicacao));
    }

    [Fact]
    public async Task DoseRealEErroDaRotacaoDosMotores()
    {
        var controlador = await Aplicando();

        await Rodar(240);
        // At 0.05 per turn and 7.2 km/h, 240 rpm on both motors is the rotation that yields
        // exactly the commanded 200.
        await Maquina.Esperar(() => Math.Abs(controlador.SensoresEditavel.DoseRealP1.Valor - 200) < 0.01);
        Assert.Equal(0, controlador.SensoresEditavel.ErroDaDoseP1.Valor, 2);

        await Rodar(216);
        // 216 is 90% of 240, so the real dose drops to 180 and the error becomes -10 (percent).
        await Maquina.Esperar(() => Math.Abs(controlador.SensoresEditavel.ErroDaDoseP1.Valor + 10) < 0.01);
    }

    [Fact]
    public async Task TanqueDescontaAsVoltasNaPosicaoSeguinteEAbastecer()
    {
        var controlador = await Carregar();
        controlador.ParametrosEditaveis.TanqueP1 = 1000;
        await controlador.SalvarConfiguracao();
        foreach (var secao in controlador.ParametrosSecaoEditavel)
            secao.CalibracaoP1 = 0.05f;
        await controlador.Inicializar();
        await controlador.AbastecerTanque(1000);
        await controlador.AlterarStatus(true);
        await maquina.Posicionar(-47, -22, 7.2f, 0);

        // Runs only the first motor at 4800 rpm for 40 turns; the wait below sees it stop with a
        // count of 40.
        await maquina.Bus.Send(new AlterarComandoControladorMotor(maquina.Dispositivo.Identidade.IdentidadeDispositivo, maquina.Motores[0], new(4800, 40)));
        await Maquina.Esperar(() => maquina.Eletronica.Estado(maquina.Motores[0]) is { TotalDeVoltas: 40, RotacoesPorMinuto: 0 });
        // Leaves a moment after the motor stops before the next position, which is where the name
        // says the turns are discounted.
        await Task.Delay(100);
        await maquina.Posicionar(-47, -21.9999, 7.2f, 1);

        // 40 turns at 0.05 per turn is 2, so the tank goes from 1000 to 998 and the total applied
        // is 2.
        Assert.Equal(998, controlador.Indicadores.NivelTanqueP1, 3);
        Assert.Equal(2, controlador.Indicadores.TotalAplicadoP1, 3);

        await controlador.AbastecerTanque(900);
        // Abastecer sets the level to the given amount; it does not add to what is left.
        Assert.Equal(900, controlador.Indicadores.NivelTanqueP1);
        // Each of the two refills opens its own SistemaAbastecido record.
        Assert.Equal(2, Alarmes(FabricaIdentidadeAlarmeFertil.SistemaAbastecido).Count());
    }

    [Fact]
    public async Task DoseForaDaMetaMaisDe3sRegistaEVoltarAFaixaEncerra()
    {
        // The rpm limits of 100 and 1000 keep 216 inside the allowed range, so only the dose alarm
        // can fire, with the error tolerance set to 5%.
        var controlador = await Aplicando();
        (controlador.Parametros.PorcentagemErroDose, controlador.Parametros.RpmMotorMaximo, controlador.Parametros.RpmMotorMinimo) = (5, 1000, 100);

        await Rodar(216);
        // 216 rpm gives about -10%, twice the 5% tolerance.
        await Maquina.Esperar(() => controlador.SensoresEditavel.ErroDaDoseP1.Valor < -9);
        // Only 2 of the last Posicionar argument has passed since the dose left the range, which
        // is under the 3 s of the test name, so no alarm is opened yet.
        await maquina.Posicionar(-47, -22, 7.2f, 2);
        await Task.Delay(300);
        Assert.Empty(Alarmes(FabricaIdentidadeAlarmeFertil.DoseForaDaMeta));

        // At 4 the out-of-range stretch exceeds 3, so the alarm opens.
        await maquina.Posicionar(-47, -22, 7.2f, 4);
        await Maquina.Esperar(() => Alarmes(FabricaIdentidadeAlarmeFertil.DoseForaDaMeta).Any(a => a.Aberto));

        await Rodar(240);
        await Maquina.Esperar(() => Math.Abs(controlador.SensoresEditavel.ErroDaDoseP1.Valor) < 0.01);
        // Back inside the range, a later position closes the same record; Single shows that no
        // second one was opened.
        await maquina.Posicionar(-47, -22, 7.2f, 8);
        await Maquina.Esperar(() => Alarmes(FabricaIdentidadeAlarmeFertil.DoseForaDaMeta).Single() is { Aberto: false });
        // The rpm stayed between the limits, so no RpmMinimo alarm was raised.
        Assert.Empty(Alarmes(FabricaIdentidadeAlarmeFertil.RpmMinimo));
    }

    [Fact]
    public async Task DoseForaDaMetaMenosDe3sNaoRegistaNada()
    {
        var controlador = await Aplicando();
        controlador.Parametros.PorcentagemErroDose = 5;

        await Rodar(216);
        await Maquina.Esperar(() => controlador.SensoresEditavel.ErroDaDoseP1.Valor < -9);
        await maquina.Posicionar(-47, -22, 7.2f, 2);
        // Returning to range between the two out-of-range stretches restarts the count, so neither
        // stretch reaches the alarm.
        await Rodar(240);
        await Maquina.Esperar(() => Math.Abs(controlador.SensoresEditavel.ErroDaDoseP1.Valor) < 0.01);
        await Rodar(216);
        await Maquina.Esperar(() => controlador.SensoresEditavel.ErroDaDoseP1.Valor < -9);
        await maquina.Posicionar(-47, -22, 7.2f, 5);
        await Task.Delay(300);

        Assert.Empty(Alarmes(FabricaIdentidadeAlarmeFertil.DoseForaDaMeta));
    }

    /// <summary>
    /// A square of 0.001 degrees per side with its corner at the given longitude and latitude.
    /// </summary>
    private static GeoPolygon2D Quadrado(double longitude, double latitude) =>
        new([new(longitude, latitude), new(longitude + 0.001, latitude), new(longitude + 0.001, latitude + 0.001), new(longitude, latitude + 0.001)]);

    [Fact]
    public async Task TaxaVariadaDaPrescricaoNaPosicao()
    {
        // Prescription 1 has two zones: 150 in the square at -47 and 250 in the square starting at
        // -46.998.
        maquina.Cadastro.GuardarPrescricao(1, new([new([new(Quadrado(-47, -22), 150), new ShapePoligono(Quadrado(-46.998, -22), 250)])]));
        var controlador = await Carregar();
        await controlador.Inicializar();
        controlador.TrocarComando(200);
        // -46.9975, -21.9995 lies inside the second square, so once application is on the
        // theoretical dose is 250.
        await maquina.Posicionar(-46.9975, -21.9995, 7.2f, 0);

        await controlador.InicializarMapa(new IdentidadeMapa(1));
        // Loading the prescription adds a "P1" layer with geometry and legend to the machine's
        // map.
        Assert.Contains(maquina.Mapa.Camadas.Values, c => c.Nome == "P1" && c.Geometria is not null && c.Legenda is not null);

        await controlador.AlterarStatus(true);
        await Maquina.Esperar(() => controlador.SensoresEditavel.DoseTeoricaP1.Valor == 250);

        // This position is outside both squares, so the theoretical dose falls to 0.
        await maquina.Posicionar(-46.9, -21.9, 7.2f, 1);
        await Maquina.Esperar(() => controlador.SensoresEditavel.DoseTeoricaP1.Valor == 0);
        controlador.Parametros.ManterUltimaDose = true;
        // With ManterUltimaDose on, a position outside the prescription keeps the commanded 200
        // instead of 0.
        await Maquina.Esperar(() => controlador.SensoresEditavel.DoseTeoricaP1.Valor == 200);
    }

    [Fact]
    public void BibliotecaDeAlarmesDaNomePrioridadeDataEHora()
    {
        var dados = new AlarmData(FabricaIdentidadeAlarmeFertil.DoseForaDaMeta, new DateTime(2024, 3, 5, 9, 5, 3), true, null!);
        // AlarmData pads day, month and time with zeros and keeps the seconds.
        Assert.Equal((StringsFertil.AlarmDataDoseRealErro, StringsFertil.AvisoPrioridade, "05/03/2024", "09:05:03"), (dados.Name, dados.Prioridade, dados.Date, dados.Time));

        var linha = new BibliotecaAlarme(FabricaIdentidadeAlarmeFertil.RpmMaximo, new TraducoesNome("Rpm maximo", "Rpm maximo", "Max rpm"),
            CoarseSolribexEpochDateTime.FromDateTime(new DateTime(2024, 3, 5, 9, 5, 3, DateTimeKind.Utc)));
        // BibliotecaAlarme writes unpadded parts with spaced separators, drops the seconds, and
        // describes DoseForaDaMeta and RpmMaximo through StringsFertil texts.
        Assert.Equal(("Doses altas, diminua a velocidade", "5 / 3 / 2024", "9 : 5"), (linha.Descricao, linha.Data, linha.Hora));
    }
}
