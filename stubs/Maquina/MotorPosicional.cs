// Substituto da biblioteca do fabricante (Solribex.Maquina.Embarcado): controladores de motor posicional
// (eletrico), os seus pedidos e eventos, o modelo teorico guardado no cadastro e o Servico que os envia
// pelo barramento.
using Solribex.Framework.Aplicacao.Messaging;
using Solribex.Maquina.Embarcado.Componentes.Mensagens;
using Solribex.Maquina.Embarcado.Componentes.Mensagens.ModuloFrequencia.ControladoresMotorPosicional;
using Solribex.Maquina.Embarcado.Componentes.Mensagens.ModuloFrequencia.ControladoresMotorPosicional.Dados;
using Solribex.Maquina.Embarcado.ComponentesTeorico.Mensagens.ModuloFrequencia.ControladoresMotorPosicional;
using Solribex.Maquina.Embarcado.ComponentesTeorico.Mensagens.ModuloFrequencia.ControladoresMotorPosicional.Dados;
using Solribex.Maquina.Mensagens.ModuloControlador.DispositivosControlando.Dados;
using Solribex.Maquina.Mensagens.ModuloEmbarcado.Componentes.Dados;
using Solribex.Maquina.Mensagens.ModuloEmbarcado.ComponentesTeorico.Dados;
using Solribex.Maquina.Mensagens.ModuloEmbarcado.Microcontroladores.Dados;

namespace Solribex.Maquina.Embarcado.Componentes.Mensagens.ModuloFrequencia.ControladoresMotorPosicional.Dados
{
    public enum AvisosControladorMotorPosicional { Nenhum, Generico, MotorPosicionalNaoConectado }

    /// <summary> Rotacao e, se Voltas &gt; 0, o numero de voltas ao fim das quais o motor para; () para o motor. </summary>
    public sealed record ComandoControladorMotorPosicional(float Rotacao = 0, uint Voltas = 0);

    /// <summary> Rotacao lida e a filtrada, total de voltas (cumulativo) e potencia de saida (%). </summary>
    public sealed record StatusControladorMotorPosicional(float RotacoesPorMinuto, float RotacoesPorMinutoFiltrado, uint TotalDeVoltas, float OutputPower);

    public sealed class ConfiguracaoControladorMotorPosicional
    {
        /// <summary> Rotacao maxima do motor; 0: sem limite proprio. </summary>
        public float RpmSetPointMax { get; set; }
    }

    public sealed class ControladorMotorPosicional(IdentidadeComponente identidade)
    {
        public IdentidadeComponente Identidade { get; } = identidade;
        public StatusControladorMotorPosicional Status { get; set; } = new(0, 0, 0, 0);
        public ComandoControladorMotorPosicional Comando { get; set; } = new();
        public ConfiguracaoControladorMotorPosicional? Configuracao { get; set; }
    }

    public sealed record AlterarComandoControladorMotorPosicional(IdentidadeDispositivo Solicitante, IdentidadeComponente Componente, ComandoControladorMotorPosicional Comando)
        : IMensagem<AvisosControladorMotorPosicional>;
}

namespace Solribex.Maquina.Embarcado.Componentes.Mensagens.ModuloFrequencia.ControladoresMotorPosicional
{
    public sealed record ObterControladorMotorPosicional(IdentidadeDispositivo Solicitante, IdentidadeComponente? Componente, bool anexarDados, bool lerSensor)
        : IMensagem<Result<ControladorMotorPosicional, AvisosControladorMotorPosicional>>;

    public sealed record ObterTodosControladoresMotorPosicional(IdentidadeDispositivo Solicitante, IdentidadeMicrocontrolador? Microcontrolador)
        : IMensagem<Result<ControladorMotorPosicional[], AvisosControladorMotorPosicional>>;

    public sealed record ConfigurarControladorMotorPosicional(IdentidadeDispositivo Solicitante, IdentidadeComponente Componente, ConfiguracaoControladorMotorPosicional Configuracao)
        : IMensagem<AvisosControladorMotorPosicional>;
}

namespace Solribex.Maquina.Embarcado.Componentes.Mensagens.ModuloFrequencia.ControladoresMotorPosicional.Eventos
{
    public sealed class StatusControladorMotorPosicionalAlterado(IdentidadeComponente id, StatusControladorMotorPosicional status) : EventoComponente(id)
    {
        public StatusControladorMotorPosicional StatusControladorMotorPosicional { get; } = status;
    }

    public sealed class ComandoControladorMotorPosicionalAlterado(IdentidadeComponente id, ComandoControladorMotorPosicional comando) : EventoComponente(id)
    {
        public ComandoControladorMotorPosicional ComandoControladorMotorPosicional { get; } = comando;
    }

    public sealed class ConfiguracaoControladorMotorPosicionalAlterado(IdentidadeComponente id, ConfiguracaoControladorMotorPosicional configuracao) : EventoComponente(id)
    {
        public ConfiguracaoControladorMotorPosicional ConfiguracaoControladorMotorPosicional { get; } = configuracao;
    }

    public sealed class ControladorMotorPosicionalDescadastrado(IdentidadeComponente id) : EventoComponente(id);

    public sealed class ControladorMotorPosicionalCadastrado(IdentidadeComponente id) : EventoComponente(id);
}

namespace Solribex.Maquina.Embarcado.ComponentesTeorico.Mensagens.ModuloFrequencia.ControladoresMotorPosicional.Dados
{
    public enum AvisosControladorMotorPosicionalTeorico { Nenhum, NaoEncontrado }

    /// <summary> Configuracao guardada no cadastro para o lugar de um motor posicional. </summary>
    public sealed class ControladorMotorPosicionalTeorico
    {
        public required IdentidadeComponenteTeorico Identidade { get; init; }
        public ConfiguracaoControladorMotorPosicional? Configuracao { get; set; }
    }
}

namespace Solribex.Maquina.Embarcado.ComponentesTeorico.Mensagens.ModuloFrequencia.ControladoresMotorPosicional
{
    public sealed record ObterControladorMotorPosicionalTeorico(IdentidadeDispositivo Solicitante, IdentidadeComponenteTeorico Componente)
        : IMensagem<Result<ControladorMotorPosicionalTeorico, AvisosControladorMotorPosicionalTeorico>>;
}

namespace Solribex.Maquina.Cadastro.ServicoAplicacao.DominioEmbarcado.Componentes
{
    public static class ServicoComponenteControladorMotorPosicional
    {
        public static async Task<bool> Checar(Bus bus, IdentidadeDispositivo solicitante, IEnumerable<ComponenteTeorico> motores, CancellationToken cancellationToken = default) =>
            await Obter(bus, solicitante, motores, cancellationToken).ConfigureAwait(false) is not null;

        public static Task<bool> Checar(Bus bus, IdentidadeDispositivo solicitante, ComponenteTeorico motor, CancellationToken cancellationToken = default) =>
            Checar(bus, solicitante, [motor], cancellationToken);

        /// <summary> Atribui aos lugares os motores do microcontrolador, por ordem (os adicionais depois dos motores). </summary>
        public static async Task<bool> ConfigurarTeorico(Bus bus, IdentidadeDispositivo solicitante, IdentidadeMicrocontrolador microcontrolador,
            IEnumerable<ComponenteTeorico> motores, IEnumerable<ComponenteTeorico> adicionais, CancellationToken cancellationToken = default)
        {
            var todos = await bus.Send(new ObterTodosControladoresMotorPosicional(solicitante, microcontrolador), cancellationToken).ConfigureAwait(false);
            return todos.Success && Lugares.Atribuir(motores, adicionais, todos.Value.Select(m => m.Identidade));
        }

        public static Task<ControladorMotorPosicionalTeorico[]?> ObterTeorico(Bus bus, IdentidadeDispositivo solicitante, IEnumerable<ComponenteTeorico> motores,
            CancellationToken cancellationToken = default) =>
            Lugares.Obter(motores, m => bus.Send(new ObterControladorMotorPosicionalTeorico(solicitante, m.Identidade), cancellationToken));

        public static Task<ControladorMotorPosicional[]?> Obter(Bus bus, IdentidadeDispositivo solicitante, IEnumerable<ComponenteTeorico> motores,
            CancellationToken cancellationToken = default) =>
            Lugares.Obter(motores, m => bus.Send(new ObterControladorMotorPosicional(solicitante, m.IdentidadeComponente, true, true), cancellationToken));

        public static async Task<ControladorMotorPosicional?> Obter(Bus bus, IdentidadeDispositivo solicitante, ComponenteTeorico motor, CancellationToken cancellationToken = default) =>
            (await Obter(bus, solicitante, [motor], cancellationToken).ConfigureAwait(false))?[0];

        /// <summary> Envia a cada motor a configuracao guardada do seu lugar (teoricos[i] com motores[i]). </summary>
        public static async Task<bool> Configurar(Bus bus, IdentidadeDispositivo solicitante, ControladorMotorPosicionalTeorico[] teoricos, ControladorMotorPosicional[] motores,
            CancellationToken cancellationToken = default)
        {
            for (int i = 0; i < motores.Length; i++)
                if (teoricos[i].Configuracao is { } configuracao
                    && await bus.Send(new ConfigurarControladorMotorPosicional(solicitante, motores[i].Identidade, configuracao), cancellationToken).ConfigureAwait(false) != AvisosControladorMotorPosicional.Nenhum)
                    return false;
            return true;
        }
    }

    /// <summary> Pedidos feitos lugar a lugar (um componente teorico de cada vez). </summary>
    internal static class Lugares
    {
        /// <summary> Uma resposta por lugar, pela ordem pedida; null se alguma falha. </summary>
        public static async Task<T[]?> Obter<T, TAviso>(IEnumerable<ComponenteTeorico> lugares, Func<ComponenteTeorico, Task<Result<T, TAviso>>> pedido)
        {
            var lista = new List<T>();
            foreach (var lugar in lugares)
            {
                var r = await pedido(lugar).ConfigureAwait(false);
                if (!r.Success)
                    return null;
                lista.Add(r.Value);
            }

            return [.. lista];
        }

        /// <summary> Atribui aos lugares (e depois aos adicionais) os componentes oferecidos, por ordem; false se nao chegam para os lugares. </summary>
        public static bool Atribuir(IEnumerable<ComponenteTeorico> lugares, IEnumerable<ComponenteTeorico> adicionais, IEnumerable<IdentidadeComponente> oferecidos)
        {
            var lista = lugares.ToList();
            var componentes = oferecidos.ToList();
            if (componentes.Count < lista.Count)
                return false;
            foreach (var (lugar, componente) in lista.Concat(adicionais).Zip(componentes))
                lugar.IdentidadeComponente = componente;
            return true;
        }
    }
}
