// Substituto da biblioteca do fabricante (Solribex.Maquina.Mensagens / Cadastro): identidades, dispositivos,
// sessoes, apontamentos de alarme e os pedidos ao cadastro, com os Servico* que os enviam pelo barramento.
using Solribex.Framework.Aplicacao.Messaging;
using Solribex.Maquina.Cadastro.ServicoAplicacao.DominioControlador.ModuloBase.DispositivosControlando;
using Solribex.Maquina.Cadastro.ServicoAplicacao.DominioControlador.ModuloBase.TiposControlador;
using Solribex.Maquina.Mensagens.ModuloControlador.Alarmes.Dados;
using Solribex.Maquina.Mensagens.ModuloControlador.DispositivosAplicando.Dados;
using Solribex.Maquina.Mensagens.ModuloControlador.DispositivosControlando.Dados;
using Solribex.Maquina.Mensagens.ModuloEmbarcado.Componentes.Dados;
using Solribex.Maquina.Mensagens.ModuloEmbarcado.ComponentesTeorico.Dados;
using Solribex.Maquina.Mensagens.ModuloOperacao.ApontamentosAlarmeResumido.Dados;
using Solribex.Maquina.Mensagens.ModuloOperacao.SessoesDeTrabalho.Dados;
using Solribex.Mathematics.Model.Dimensions.Time;
using Solribex.Mathematics.Model.Geographic;
using Solribex.Mathematics.Model.TimeDate;

namespace Solribex.Maquina.Mensagens.ModuloEmbarcado.Componentes.Dados
{
    public sealed record IdentidadeComponente(int Valor = 0);
}

namespace Solribex.Maquina.Mensagens.ModuloEmbarcado.ComponentesTeorico.Dados
{
    public sealed record IdentidadeComponenteTeorico(int Valor = 0);

    /// <summary> Lugar de um componente na maquina e o componente real atribuido a ele. </summary>
    public sealed class ComponenteTeorico(IdentidadeComponenteTeorico identidade, IdentidadeComponente? identidadeComponente = null)
    {
        public IdentidadeComponenteTeorico Identidade { get; } = identidade;

        public IdentidadeComponente? IdentidadeComponente { get; set; } = identidadeComponente;
    }
}

namespace Solribex.Maquina.Mensagens.ModuloEmbarcado.Microcontroladores.Dados
{
    public sealed record IdentidadeMicrocontrolador(int Valor = 0);
}

namespace Solribex.Maquina.Mensagens.ModuloControlador.DispositivosControlando.Dados
{
    public sealed record IdentidadeDispositivo(int Valor = 0);

    public sealed record IdentidadeEletronica(int Valor = 0);

    public sealed record IdentidadeDispositivoControlando(IdentidadeDispositivo IdentidadeDispositivo);

    public sealed record Secao(double? Largura);

    /// <summary> A maquina registada: secoes (com os seus componentes, na mesma ordem) e componentes gerais. </summary>
    public sealed class DispositivoControlando
    {
        public required IdentidadeDispositivoControlando Identidade { get; init; }
        public IdentidadeEletronica IdentidadeEletronica { get; init; } = new();
        public List<Secao> Secoes { get; init; } = [];
        public List<DispositivoControlandoComponenteSecao> SecoesComponente { get; init; } = [];
        public ComponenteTeorico ComponenteTeoricoSensorPosicao { get; init; } = new(new());
        public ComponenteTeorico ComponenteTeorico1 { get; init; } = new(new());
        public ComponenteTeorico ComponenteTeorico2 { get; init; } = new(new());
    }
}

namespace Solribex.Maquina.Cadastro.ServicoAplicacao.DominioControlador.ModuloBase.DispositivosControlando
{
    /// <summary> Componentes de uma secao: 0/2/4 motores dos produtos 1/2/3, 1/3/5 os seus sensores. </summary>
    public sealed class DispositivoControlandoComponenteSecao
    {
        public ComponenteTeorico ComponenteTeorico0 { get; init; } = new(new());
        public ComponenteTeorico ComponenteTeorico1 { get; init; } = new(new());
        public ComponenteTeorico ComponenteTeorico2 { get; init; } = new(new());
        public ComponenteTeorico ComponenteTeorico3 { get; init; } = new(new());
        public ComponenteTeorico ComponenteTeorico4 { get; init; } = new(new());
        public ComponenteTeorico ComponenteTeorico5 { get; init; } = new(new());
    }
}

namespace Solribex.Maquina.Mensagens.ModuloControlador.DispositivosAplicando.Dados
{
    public sealed record IdentidadeDispositivoAplicando(IdentidadeDispositivo IdentidadeDispositivo);

    /// <summary> O dispositivo que aplica; ColecaoParametros guarda os parametros da aplicacao (nome -> valor). </summary>
    public sealed record DispositivoAplicando(IdentidadeDispositivoAplicando Identidade)
    {
        public Dictionary<string, System.Text.Json.JsonElement> ColecaoParametros { get; set; } = [];
    }
}

namespace Solribex.Maquina.Mensagens.ModuloOperacao.SessoesDoDispositivo.Dados
{
    public sealed record IdentidadeSessaoDoDispositivo(IdentidadeDispositivo IdentidadeDispositivo);

    public sealed class SessaoDoDispositivo
    {
        public IdentidadeSessaoDoDispositivo Identidade { get; set; } = new(new IdentidadeDispositivo());
    }

    public enum AvisosSessaoDoDispositivo { Nenhum, SessaoNaoIniciada }
}

namespace Solribex.Maquina.Mensagens.ModuloOperacao.SessoesDoDispositivo
{
    using Solribex.Maquina.Mensagens.ModuloOperacao.SessoesDoDispositivo.Dados;

    public sealed record ObterSessaoDoDispositivo : IMensagem<Result<SessaoDoDispositivo, AvisosSessaoDoDispositivo>>;
}

namespace Solribex.Maquina.Mensagens.ModuloControlador.DispositivosControlando
{
    /// <summary> Avisos do cadastro. </summary>
    public enum AvisosCadastro { Nenhum, NaoEncontrado }

    public sealed record ObterDispositivoControlando(IdentidadeDispositivo Dispositivo) : IMensagem<Result<DispositivoControlando, AvisosCadastro>>;

    /// <summary> Parametros de um tipo de controlador: os gerais e um por secao. </summary>
    public sealed record ParametrosControlador(object Geral, object[] Secoes);

    public sealed record ObterParametrosControlador(IdentidadeDispositivo Dispositivo, IdentidadeTipoControlador Tipo)
        : IMensagem<Result<ParametrosControlador, AvisosCadastro>>;

    public sealed record AlterarParametrosControlador(IdentidadeDispositivo Dispositivo, IdentidadeTipoControlador Tipo, ParametrosControlador Parametros)
        : IMensagem<AvisosCadastro>;
}

namespace Solribex.Maquina.Mensagens.ModuloOperacao.SessoesDeTrabalho.Dados
{
    public sealed record IdentidadeSessaoDeTrabalho(int Valor = 0);

    /// <summary> Sessao de trabalho e os tempos que o controlador lhe soma a cada posicao. </summary>
    public sealed class SessaoDeTrabalho
    {
        public required IdentidadeSessaoDeTrabalho Identidade { get; init; }
        public required IdentidadeDispositivo IdentidadeDispositivo { get; init; }
        public Second TempoTrabalhado { get; set; }
        public Second TempoTransladoAntesTrabalho { get; set; }
        public Second TempoTransladoDuranteTrabalho { get; set; }
        public Second TempoTransladoDepoisTrabalho { get; set; }
        public Second TempoParadoAntesTrabalho { get; set; }
        public Second TempoParadoDuranteTrabalho { get; set; }
        public Second TempoParadoDepoisTrabalho { get; set; }
    }
}

namespace Solribex.Maquina.Mensagens.ModuloOperacao.SessoesDeTrabalho
{
    public sealed record CriarSessaoDeTrabalho(IdentidadeDispositivo Dispositivo) : IMensagem<SessaoDeTrabalho>;

    public sealed record AlterarSessaoDeTrabalho(SessaoDeTrabalho Sessao) : IMensagem<bool>;
}

namespace Solribex.Maquina.Mensagens.ModuloOperacao.ApontamentosAlarmeResumido.Dados
{
    public sealed record IdentidadeApontamentoAlarmeResumido(IdentidadeDispositivoAplicando IdentidadeDispositivoAplicando, IdentidadeAlarme IdentidadeAlarme,
        CoarseSolribexEpochDateTime DataHora);

    /// <summary> Entrada do registo de alarmes (e de acontecimentos como o abastecimento). </summary>
    public sealed class ApontamentoAlarmeResumido(IdentidadeApontamentoAlarmeResumido identidade, IdentidadeSessaoDeTrabalho identidadeSessaoDeTrabalho,
        Position2D? posicao, Second? duracao, float valor)
    {
        public IdentidadeApontamentoAlarmeResumido Identidade { get; } = identidade;
        public IdentidadeSessaoDeTrabalho IdentidadeSessaoDeTrabalho { get; } = identidadeSessaoDeTrabalho;
        public Position2D? Posicao { get; } = posicao;
        public Second? Duracao { get; set; } = duracao;
        public float Valor { get; set; } = valor;
        public string? Texto { get; set; }
    }
}

namespace Solribex.Maquina.Mensagens.ModuloOperacao.ApontamentosAlarmeResumido
{
    /// <summary> Regista uma entrada aberta. </summary>
    public sealed record CadastrarApontamentoAlarmeResumido(IdentidadeDispositivo Solicitante, ApontamentoAlarmeResumido Apontamento) : IMensagem<bool>;

    /// <summary> Encerra a entrada com a sua duracao (regista-a encerrada se nunca foi registada). </summary>
    public sealed record DescadastrarApontamentoAlarmeResumido(IdentidadeDispositivo Solicitante, ApontamentoAlarmeResumido Apontamento) : IMensagem<bool>;
}

namespace Solribex.Maquina.Cadastro.ServicoAplicacao.DominioOperacao.ApontamentosAlarmeResumido
{
    using Solribex.Maquina.Mensagens.ModuloOperacao.ApontamentosAlarmeResumido;

    public static class ServicoApontamentoAlarmeResumido
    {
        public static Task<bool> Cadastrar(Bus bus, IdentidadeDispositivo solicitante, ApontamentoAlarmeResumido apontamento) =>
            bus.Send(new CadastrarApontamentoAlarmeResumido(solicitante, apontamento));

        public static Task<bool> Descadastrar(Bus bus, IdentidadeDispositivo solicitante, ApontamentoAlarmeResumido apontamento) =>
            bus.Send(new DescadastrarApontamentoAlarmeResumido(solicitante, apontamento));
    }
}
