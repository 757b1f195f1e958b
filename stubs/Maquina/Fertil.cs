// Substituto da biblioteca do fabricante (Solribex.Maquina.Cadastro.ServicoAplicacao.DominioControlador):
// os dados do controlador fertil (sensores, medias, metas, parametros, indicadores, alarmes, tipos).
using Solribex.Maquina.Cadastro.ModeloAplicacao.DominioControlador.Controladores;
using Solribex.Maquina.Cadastro.ServicoAplicacao.DominioControlador.ModuloBase.TiposAplicacao;
using Solribex.Maquina.Cadastro.ServicoAplicacao.DominioControlador.ModuloBase.TiposControlador;
using Solribex.Maquina.Mensagens.ModuloControlador.Alarmes.Dados;
using Solribex.Mathematics.Model.Dimensions;
using Solribex.Mathematics.Model.Dimensions.Length;
using Solribex.Mathematics.Model.Dimensions.Speed;
using Solribex.Mathematics.Model.Dimensions.Time;

namespace Solribex.Maquina.Cadastro.ServicoAplicacao.DominioControlador.ModuloBase
{
    /// <summary> Ajustes do ciclo do controlador; IntervaloControle e o periodo da passagem de controle. </summary>
    public sealed record ConfiguracaoControlador(Minute TempoSessao, Second TempoAtualizacao, bool Opcao1, Percent Sobreposicao, Metre DistanciaMinima,
        Millisecond IntervaloControle, KilometrePerHour VelocidadeMinima, bool Opcao2, bool Opcao3, bool Opcao4, bool Opcao5, bool Opcao6, float Valor,
        object? Extra1, object? Extra2);

    /// <summary> Tipo de solucao GPS (ordem do NMEA GGA). </summary>
    public enum TipoSolucaoGps { Invalida, Gps, Dgps, Pps, RtkFixo, RtkFlutuante, Estimada, Manual, Simulacao }
}

namespace Solribex.Maquina.Cadastro.ServicoAplicacao.DominioControlador.ModuloBase.TiposAplicacao
{
    public sealed record IdentidadeTipoAplicacao(int Valor);

    public static class FabricaIdentidadeTipoAplicacao
    {
        public static IdentidadeTipoAplicacao Fertil { get; } = new(1);

        public static IdentidadeTipoAplicacao Navegacao { get; } = new(2);
    }
}

namespace Solribex.Maquina.Cadastro.ServicoAplicacao.DominioControlador.ModuloBase.TiposControlador
{
    /// <summary> Tipo de controlador; Valor guarda o enum do modulo (p.ex. IdentidadeTipoControladorFertil). </summary>
    public sealed record IdentidadeTipoControlador(object? Valor);
}

namespace Solribex.Maquina.Cadastro.ServicoAplicacao.DominioControlador.ModuloFertil.TiposControlador
{
    public enum IdentidadeTipoControladorFertil
    {
        Produto1Hidraulico, Produto1HidraulicoZalrevia, Produto1Posicional, Produto1PosicionalZalrevia,
        Produto2Hidraulico, Produto2Posicional, Produto3Hidraulico, Produto3Posicional, Isobus,
    }

    public static class ServicoTipoControladorFertil
    {
        public static IdentidadeTipoControlador TipoControlador(IdentidadeTipoControladorFertil tipo) => new(tipo);
    }
}

namespace Solribex.Maquina.Cadastro.ServicoAplicacao.DominioControlador.ModuloFertil.TiposAplicacao
{
    /// <summary> Parametros de aplicacao fertil (gerais e por secao); calibracoes comecam em 0. </summary>
    public sealed class ParametroTipoAplicacaoFertil
    {
        public float? TempoPerdaGps { get; set; }
        public float? RpmMotorMaximo { get; set; }
        public float? RpmMotorMinimo { get; set; }
        public float? RpmMotorTrabalhando { get; set; }
        public float? DoseVariacaoMaxima { get; set; }
        public float? PorcentagemErroDose { get; set; }
        public float? ProfundidadeMaxima { get; set; }
        public float? ProfundidadeMinima { get; set; }
        public bool? TaxaVariadaMostrarLegenda { get; set; }
        public bool? TaxaVariadaPorSecao { get; set; }
        public bool? ManterUltimaDose { get; set; }
        public float? VelocidadeSimulada { get; set; }
        public float? TanqueP1 { get; set; }
        public float? TanqueP2 { get; set; }
        public float? TanqueP3 { get; set; }
        public float? PorcentagemNivelTanqueP1 { get; set; }
        public float? PorcentagemNivelTanqueP2 { get; set; }
        public float? PorcentagemNivelTanqueP3 { get; set; }
        public string? NomeProdutoP1 { get; set; }
        public string? NomeProdutoP2 { get; set; }
        public string? NomeProdutoP3 { get; set; }
        public float? CalibracaoP1 { get; set; } = 0;
        public float? CalibracaoP2 { get; set; } = 0;
        public float? CalibracaoP3 { get; set; } = 0;
        public int? VoltasCalibracaoP1 { get; set; }
        public int? VoltasCalibracaoP2 { get; set; }
        public int? VoltasCalibracaoP3 { get; set; }
        public float? RpmCalibracaoP1 { get; set; }
        public float? RpmCalibracaoP2 { get; set; }
        public float? RpmCalibracaoP3 { get; set; }
        public float? RpmMaximoP1 { get; set; }
        public float? RpmMaximoP2 { get; set; }
        public float? RpmMaximoP3 { get; set; }
        public float? RpmMinimoP1 { get; set; }
        public float? RpmMinimoP2 { get; set; }
        public float? RpmMinimoP3 { get; set; }
    }
}

namespace Solribex.Maquina.Cadastro.ServicoAplicacao.DominioControlador.ModuloFertil.Sensores
{
    /// <summary> Estado da solucao GPS; DataHoraUltimoRecebimento em UTC. </summary>
    public readonly record struct SolucaoGps(DateTime DataHoraUltimoRecebimento, bool MensagemCorrompida, int Solucao,
        ModuloBase.TipoSolucaoGps SolucaoReferencia);

    /// <summary> Leituras do controlador fertil (todas comecam em 0). </summary>
    public sealed class SensoresFertil : SensoresControlador
    {
        public float? DoseTeoricaP1 { get; set; } = 0;
        public float? DoseTeoricaP2 { get; set; } = 0;
        public float? DoseTeoricaP3 { get; set; } = 0;
        public float? DoseRealP1 { get; set; } = 0;
        public float? DoseRealP2 { get; set; } = 0;
        public float? DoseRealP3 { get; set; } = 0;
        public float? ErroDaDoseP1 { get; set; } = 0;
        public float? ErroDaDoseP2 { get; set; } = 0;
        public float? ErroDaDoseP3 { get; set; } = 0;
        public float? RpmRealP1 { get; set; } = 0;
        public float? RpmRealP2 { get; set; } = 0;
        public float? RpmRealP3 { get; set; } = 0;
        public float? SensorAduboP1 { get; set; } = 0;
        public float? SensorAduboP2 { get; set; } = 0;
        public float? SensorAduboP3 { get; set; } = 0;
        public float? SensorProfundidade { get; set; } = 0;
        public float? VelocidadeRadarH { get; set; } = 0;
        public SolucaoGps? SolucaoGps { get; set; }
        public bool? PortaHardwareAlarmes { get; set; }
        public bool[]? Fusivel { get; set; }
        public bool[]? Bobinas { get; set; }

        public override void IniciarSecoes(int secoes) => (Fusivel, Bobinas) = (new bool[secoes], new bool[secoes]);
    }

    /// <summary> Medias correntes dos sensores fertil. </summary>
    public sealed class MediaSensorFertil : ConjuntoMediaSensor
    {
        public MediaSensor Velocidade { get; } = new();
        public MediaSensor DoseTeoricaP1 { get; } = new();
        public MediaSensor DoseTeoricaP2 { get; } = new();
        public MediaSensor DoseTeoricaP3 { get; } = new();
        public MediaSensor DoseRealP1 { get; } = new();
        public MediaSensor DoseRealP2 { get; } = new();
        public MediaSensor DoseRealP3 { get; } = new();
        public MediaSensor ErroDaDoseP1 { get; } = new();
        public MediaSensor ErroDaDoseP2 { get; } = new();
        public MediaSensor ErroDaDoseP3 { get; } = new();
        public MediaSensor RpmRealP1 { get; } = new();
        public MediaSensor RpmRealP2 { get; } = new();
        public MediaSensor RpmRealP3 { get; } = new();
        public MediaSensor RpmTeoricoP1 { get; } = new();
        public MediaSensor RpmTeoricoP2 { get; } = new();
        public MediaSensor RpmTeoricoP3 { get; } = new();
        public MediaSensor SensorAduboP1 { get; } = new();
        public MediaSensor SensorAduboP2 { get; } = new();
        public MediaSensor SensorAduboP3 { get; } = new();
        public MediaSensor SensorProfundidade { get; } = new();
    }

    public sealed class MetasSensorFertil
    {
        public MetaSensor? DoseTeoricaP1 { get; set; }
        public MetaSensor? DoseTeoricaP2 { get; set; }
        public MetaSensor? DoseTeoricaP3 { get; set; }
        public MetaSensor? ErroDaDoseP1 { get; set; }
        public MetaSensor? ErroDaDoseP2 { get; set; }
        public MetaSensor? ErroDaDoseP3 { get; set; }
        public MetaSensor RpmRealP1 { get; set; } = new();
        public MetaSensor RpmRealP2 { get; set; } = new();
        public MetaSensor RpmRealP3 { get; set; } = new();
    }

    public sealed record IdentidadeSensor(IdentidadeTipoAplicacao IdentidadeTipoAplicacao, string Nome);

    public static class FabricaIdentidadeSensorFertil
    {
        public static IdentidadeSensor ErroDaDoseP1 { get; } = new(FabricaIdentidadeTipoAplicacao.Fertil, nameof(ErroDaDoseP1));
    }
}

namespace Solribex.Maquina.Cadastro.ServicoAplicacao.DominioControlador.ModuloFertil.Indicadores
{
    public sealed class IndicadoresFertil
    {
        public float NivelTanqueP1 { get; set; }
        public float NivelTanqueP2 { get; set; }
        public float NivelTanqueP3 { get; set; }
        public float TotalAplicadoP1 { get; set; }
        public float TotalAplicadoP2 { get; set; }
        public float TotalAplicadoP3 { get; set; }
        public float TotalEstimadoP1 { get; set; }
        public float TotalEstimadoP2 { get; set; }
        public float TotalEstimadoP3 { get; set; }
        public float AreaTrabalhada { get; set; }
        public float AreaEstimada { get; set; }
        public float PorcentagemQualidade { get; set; }
        public float TempoTrabalhado { get; set; }
        public float TempoTranslado { get; set; }
        public float TempoParado { get; set; }
        public float RendimentoQualidade { get; set; }
        public float RendimentoTrabalhado { get; set; }
        public float RendimentoTotal { get; set; }
    }

    public sealed class MetasIndicadorFertil;

    public sealed class MediaIndicadorFertil;
}

namespace Solribex.Maquina.Cadastro.ServicoAplicacao.DominioControlador.ModuloFertil.Alarmes
{
    public sealed class MetasAlarmeFertil;

    public sealed class MediaAlarmeFertil;

    public enum IdentidadeAlarmeFertil
    {
        CapacidadeTanque1, RpmMaximo, RpmMinimo, MotorParado, ValvulaNaoFecha, MotorSemComunicacao, BobinaDesconectada, DoseRealErro,
        SistemaCalibrado, TanqueAbastecido, PerdaSinalGps, MudarSolucaoGPS, AduboNaoAtivo, ErroSensorRPM, ProfundidadeMinima, ErroBancoDados,
    }

    /// <summary> Identidades dos alarmes fertil; Valor e o membro de IdentidadeAlarmeFertil do mesmo alarme. </summary>
    public static class FabricaIdentidadeAlarmeFertil
    {
        private static IdentidadeAlarme Criar(IdentidadeAlarmeFertil alarme) => new(FabricaIdentidadeTipoAplicacao.Fertil, (int)alarme);

        public static IdentidadeAlarme RpmMaximo { get; } = Criar(IdentidadeAlarmeFertil.RpmMaximo);
        public static IdentidadeAlarme RpmMinimo { get; } = Criar(IdentidadeAlarmeFertil.RpmMinimo);
        public static IdentidadeAlarme MotorParado { get; } = Criar(IdentidadeAlarmeFertil.MotorParado);
        public static IdentidadeAlarme ValvulaNaoFecha { get; } = Criar(IdentidadeAlarmeFertil.ValvulaNaoFecha);
        public static IdentidadeAlarme MotorSemComunicacao { get; } = Criar(IdentidadeAlarmeFertil.MotorSemComunicacao);
        public static IdentidadeAlarme Bobina { get; } = Criar(IdentidadeAlarmeFertil.BobinaDesconectada);
        public static IdentidadeAlarme DoseForaDaMeta { get; } = Criar(IdentidadeAlarmeFertil.DoseRealErro);
        public static IdentidadeAlarme SistemaCalibrado { get; } = Criar(IdentidadeAlarmeFertil.SistemaCalibrado);
        public static IdentidadeAlarme SistemaAbastecido { get; } = Criar(IdentidadeAlarmeFertil.TanqueAbastecido);
        public static IdentidadeAlarme PerdaSinalGps { get; } = Criar(IdentidadeAlarmeFertil.PerdaSinalGps);
        public static IdentidadeAlarme MudouSolucaoGps { get; } = Criar(IdentidadeAlarmeFertil.MudarSolucaoGPS);
        public static IdentidadeAlarme ProfundidadeForaDaMeta { get; } = Criar(IdentidadeAlarmeFertil.ProfundidadeMinima);
        public static IdentidadeAlarme ErroBancoDados { get; } = Criar(IdentidadeAlarmeFertil.ErroBancoDados);
    }
}

namespace Solribex.Maquina.Mensagens.ModuloControlador.Alarmes.Dados
{
    public sealed record IdentidadeAlarme(IdentidadeTipoAplicacao? IdentidadeTipoAplicacao = null, int Valor = 0);
}

namespace Solribex.Dominio.Mensagens.ModuloValores
{
    public sealed record TraducoesNome(string NomePortugues, string NomeEspanhol, string NomeIngles);
}
