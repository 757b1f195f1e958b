using Solribex.Framework.Aplicacao.Messaging;
using Solribex.Maquina.Cadastro.ServicoAplicacao.DominioControlador.ModuloBase.DispositivosControlando;
using Solribex.Maquina.Cadastro.ServicoAplicacao.DominioControlador.ModuloFertil.TiposControlador;
using Solribex.Maquina.Controladores.ControladorFertil.ModeloApresentacao.Cadastro;
using Solribex.Maquina.Embarcado.Componentes.Mensagens.ModuloFrequencia.ControladoresMotor.Dados;
using Solribex.Maquina.Embarcado.Componentes.Mensagens.ModuloFrequencia.ControladoresMotorPosicional.Dados;
using Solribex.Maquina.Embarcado.ComponentesTeorico.Mensagens.ModuloBasico.SaidasTransistor.Dados;
using Solribex.Maquina.Embarcado.ComponentesTeorico.Mensagens.ModuloFrequencia.ControladoresMotor.Dados;
using Solribex.Maquina.Embarcado.ComponentesTeorico.Mensagens.ModuloFrequencia.ControladoresMotorPosicional.Dados;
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
/// Secoes de larguras dadas, um sensor de posicao e os componentes do tipo de controlador: um motor (hidraulico
/// ou posicional) por secao e produto (ComponenteTeorico0/2/4); Zalrevia: um motor (ComponenteTeorico1 do
/// dispositivo) e uma saida transistor por secao (ComponenteTeorico0); Isobus: dois botoes (ComponenteTeorico1/2
/// do dispositivo), uma saida ponte H (ComponenteTeorico1) e um botao (ComponenteTeorico2) por secao.
/// </summary>
public sealed class Maquina : IDisposable
{
    public Bus Bus { get; } = new();
    public ServidorCadastro Cadastro { get; }
    public Eletronica Eletronica { get; }
    public VistaMapa Mapa { get; }
    public DispositivoControlando Dispositivo { get; }
    public IdentidadeComponente Sensor { get; } = new(100);
    /// <summary> Os motores: os das secoes do produto 1, depois os do 2 e os do 3. </summary>
    public IdentidadeComponente[] Motores { get; }
    public IdentidadeComponente[] Saidas { get; }
    /// <summary> Isobus: botao esquerdo, direito e depois um por secao. </summary>
    public IdentidadeComponente[] Botoes { get; }
    public bool Posicional { get; }
    public CoarseSolribexEpochDateTime Inicio { get; } = CoarseSolribexEpochDateTime.FromDateTime(new DateTime(2024, 3, 5, 9, 0, 0, DateTimeKind.Utc));

    /// <param name="motoresNaEletronica"> Quantos dos motores a eletronica tem de facto (os primeiros). </param>
    public Maquina(float[] larguras, float rpmMaximo = 6000, int? motoresNaEletronica = null, IdentidadeTipoControladorFertil tipo = IdentidadeTipoControladorFertil.Produto1Hidraulico)
    {
        Cadastro = new(Bus);
        Eletronica = new(Bus, new IdentidadeMicrocontrolador(1));
        Mapa = new(Bus);
        int n = larguras.Length;
        bool zalrevia = tipo.ToString().EndsWith("Zalrevia"), isobus = tipo == IdentidadeTipoControladorFertil.Isobus;
        int produtos = isobus || zalrevia ? 0 : tipo.ToString()[7] - '0';
        Posicional = tipo.ToString().Contains("Posicional");
        IdentidadeComponente[] Ids(int primeiro, int quantos) => [.. Enumerable.Range(primeiro, quantos).Select(i => new IdentidadeComponente(i))];
        Motores = Ids(1, zalrevia ? 1 : produtos * n);
        Saidas = Ids(201, zalrevia || isobus ? n : 0);
        Botoes = Ids(301, isobus ? n + 2 : 0);
        ComponenteTeorico Lugar(IdentidadeComponente? id) => new(new(id?.Valor ?? 0), id);
        ComponenteTeorico Motor(int produto, int secao) => Lugar(produto < produtos ? Motores[produto * n + secao] : null);
        Dispositivo = new()
        {
            Identidade = new(new IdentidadeDispositivo(7)),
            Secoes = [.. larguras.Select(l => new Secao(l))],
            SecoesComponente = [.. larguras.Select((_, i) => new DispositivoControlandoComponenteSecao
            {
                ComponenteTeorico0 = zalrevia ? Lugar(Saidas[i]) : Motor(0, i),
                ComponenteTeorico1 = Lugar(isobus ? Saidas[i] : null),
                ComponenteTeorico2 = isobus ? Lugar(Botoes[i + 2]) : Motor(1, i),
                ComponenteTeorico4 = Motor(2, i),
            })],
            ComponenteTeoricoSensorPosicao = Lugar(Sensor),
            ComponenteTeorico1 = Lugar(zalrevia ? Motores[0] : Botoes.FirstOrDefault()),
            ComponenteTeorico2 = Lugar(Botoes.Skip(1).FirstOrDefault()),
        };
        Cadastro.RegistarDispositivo(Dispositivo);
        Eletronica.AdicionarSensorPosicao(Sensor);
        foreach (var motor in Motores.Take(motoresNaEletronica ?? Motores.Length))
            if (Posicional) Eletronica.AdicionarMotorPosicional(motor, rpmMaximo);
            else Eletronica.AdicionarMotorHidraulico(motor, rpmMaximo);
        foreach (var motor in Motores)
            if (Posicional) Cadastro.GuardarTeorico(new ControladorMotorPosicionalTeorico { Identidade = new(motor.Valor), Configuracao = new() });
            else Cadastro.GuardarTeorico(new ControladorMotorTeorico { Identidade = new(motor.Valor), Configuracao = new() });
        foreach (var saida in Saidas)
            if (isobus) Eletronica.AdicionarSaidaPonteH(saida);
            else
            {
                Eletronica.AdicionarSaidaTransistor(saida);
                Cadastro.GuardarTeorico(new SaidaTransistorTeorica { Identidade = new(saida.Valor), Configuracao = new() });
            }
        foreach (var botao in Botoes)
            Eletronica.AdicionarEntradaDigital(botao);
    }

    /// <summary> Comanda o motor (hidraulico ou posicional, conforme a maquina) como o faria uma tela. </summary>
    public Task Comandar(IdentidadeComponente motor, float rpm, uint voltas = 0) => Posicional
        ? Bus.Send(new AlterarComandoControladorMotorPosicional(Dispositivo.Identidade.IdentidadeDispositivo, motor, new(rpm, voltas)))
        : Bus.Send(new AlterarComandoControladorMotor(Dispositivo.Identidade.IdentidadeDispositivo, motor, new(rpm, voltas)));

    /// <summary> Rotacao (lida) e total de voltas do motor na eletronica. </summary>
    public (float Rpm, uint Voltas) Estado(IdentidadeComponente motor) => Posicional
        ? (Eletronica.EstadoPosicional(motor).RotacoesPorMinuto, Eletronica.EstadoPosicional(motor).TotalDeVoltas)
        : (Eletronica.Estado(motor).RotacoesPorMinuto, Eletronica.Estado(motor).TotalDeVoltas);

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
