using Solribex.Framework.Aplicacao.Messaging;
using Solribex.Maquina.Cadastro.ServicoAplicacao.DominioControlador.ModuloBase.DispositivosControlando;
using Solribex.Maquina.Controladores.ControladorFertil.ModeloApresentacao.Cadastro;
using Solribex.Maquina.Embarcado.ComponentesTeorico.Mensagens.ModuloFrequencia.ControladoresMotor.Dados;
using Solribex.Maquina.Mensagens.ModuloControlador.DispositivosControlando.Dados;
using Solribex.Maquina.Mensagens.ModuloEmbarcado.Componentes.Dados;
using Solribex.Maquina.Mensagens.ModuloEmbarcado.ComponentesTeorico.Dados;
using Solribex.Maquina.Mensagens.ModuloEmbarcado.Microcontroladores.Dados;
using Solribex.Maquina.Mensagens.ModuloOperacao.SessoesDoDispositivo;
using Solribex.Mathematics.Model.Geographic;
using Solribex.Mathematics.Model.TimeDate;
using Solribex.StandIns;

namespace Solribex.Maquina.Controladores.ControladorFertil.ModeloApresentacao.Tests;

/// <summary>
/// Uma maquina nos stand-ins: barramento, cadastro (com o dispositivo registado), eletronica e vista do mapa.
/// Secoes de larguras dadas, um motor hidraulico por secao (ComponenteTeorico0) e um sensor de posicao.
/// </summary>
public sealed class Maquina : IDisposable
{
    public Bus Bus { get; } = new();
    public ServidorCadastro Cadastro { get; }
    public Eletronica Eletronica { get; }
    public VistaMapa Mapa { get; }
    public DispositivoControlando Dispositivo { get; }
    public IdentidadeComponente Sensor { get; } = new(100);
    public IdentidadeComponente[] Motores { get; }
    public CoarseSolribexEpochDateTime Inicio { get; } = CoarseSolribexEpochDateTime.FromDateTime(new DateTime(2024, 3, 5, 9, 0, 0, DateTimeKind.Utc));

    /// <param name="motoresNaEletronica"> Quantos dos motores a eletronica tem de facto (os primeiros). </param>
    public Maquina(float[] larguras, float rpmMaximo = 6000, int? motoresNaEletronica = null)
    {
        Cadastro = new(Bus);
        Eletronica = new(Bus, new IdentidadeMicrocontrolador(1));
        Mapa = new(Bus);
        Motores = [.. larguras.Select((_, i) => new IdentidadeComponente(i + 1))];
        Dispositivo = new()
        {
            Identidade = new(new IdentidadeDispositivo(7)),
            Secoes = [.. larguras.Select(l => new Secao(l))],
            SecoesComponente = [.. Motores.Select((m, i) => new DispositivoControlandoComponenteSecao { ComponenteTeorico0 = new(new(i + 1), m) })],
            ComponenteTeoricoSensorPosicao = new(new(100), Sensor),
        };
        Cadastro.RegistarDispositivo(Dispositivo);
        Eletronica.AdicionarSensorPosicao(Sensor);
        foreach (var motor in Motores.Take(motoresNaEletronica ?? Motores.Length))
            Eletronica.AdicionarMotorHidraulico(motor, rpmMaximo);
        foreach (var secao in Dispositivo.SecoesComponente)
            Cadastro.GuardarTeorico(new ControladorMotorTeorico { Identidade = secao.ComponenteTeorico0.Identidade, Configuracao = new() });
    }

    /// <summary> Cria o controlador e le a configuracao com a sessao do dispositivo. </summary>
    public async Task<T> Carregar<T>(Func<Bus, SynchronizationContext, T> criar) where T : ModeloControladorFertil
    {
        var controlador = criar(Bus, new SynchronizationContext());
        await controlador.LerConfiguracao((await Bus.Send(new ObterSessaoDoDispositivo())).Value);
        return controlador;
    }

    /// <summary> O sensor publica a posicao (graus) e a velocidade (km/h) segundos depois do inicio. </summary>
    public Task Posicionar(double longitude, double latitude, float velocidade, int segundos) =>
        Eletronica.Posicionar(Sensor, new Position2D(longitude, latitude), velocidade, new(Inicio.Segundos + segundos));

    /// <summary> Espera (ate 3 s) que a condicao se cumpra. </summary>
    public static async Task Esperar(Func<bool> condicao)
    {
        for (int i = 0; i < 60 && !condicao(); i++)
            await Task.Delay(50);
        Assert.True(condicao());
    }

    public void Dispose()
    {
        Eletronica.Dispose();
        Cadastro.Dispose();
        Mapa.Dispose();
    }
}
