// Substituto da biblioteca do fabricante (Solribex.Maquina.Embarcado): componentes da eletronica
// (controladores de motor hidraulico, sensores de posicao), os seus pedidos e eventos, e os Servico*
// que os enviam pelo barramento.
using Solribex.Framework.Aplicacao.Messaging;
using Solribex.Maquina.Embarcado.Componentes.Mensagens;
using Solribex.Maquina.Embarcado.Componentes.Mensagens.ModuloBasico.SaidasTransistor.Dados;
using Solribex.Maquina.Embarcado.Componentes.Mensagens.ModuloBasico.SensoresPosicao;
using Solribex.Maquina.Embarcado.Componentes.Mensagens.ModuloBasico.SensoresPosicao.Dados;
using Solribex.Maquina.Embarcado.Componentes.Mensagens.ModuloBasico.SensoresPosicaoPreciso;
using Solribex.Maquina.Embarcado.Componentes.Mensagens.ModuloFrequencia.ControladoresMotor;
using Solribex.Maquina.Embarcado.Componentes.Mensagens.ModuloFrequencia.ControladoresMotor.Dados;
using Solribex.Maquina.Embarcado.ComponentesTeorico.Mensagens.ModuloFrequencia.ControladoresMotor;
using Solribex.Maquina.Embarcado.ComponentesTeorico.Mensagens.ModuloFrequencia.ControladoresMotor.Dados;
using Solribex.Maquina.Mensagens.ModuloControlador.DispositivosControlando.Dados;
using Solribex.Maquina.Mensagens.ModuloEmbarcado.Componentes.Dados;
using Solribex.Maquina.Mensagens.ModuloEmbarcado.ComponentesTeorico.Dados;
using Solribex.Maquina.Mensagens.ModuloEmbarcado.Microcontroladores.Dados;
using Solribex.Mathematics.Model.Geographic;
using Solribex.Mathematics.Model.TimeDate;

namespace Solribex.Maquina.Embarcado.Componentes.Mensagens
{
    /// <summary> Evento de um componente da eletronica. </summary>
    public abstract class EventoComponente(IdentidadeComponente identidadeComponente)
    {
        public IdentidadeComponente IdentidadeComponente { get; } = identidadeComponente;
    }
}

namespace Solribex.Maquina.Embarcado.Componentes.Mensagens.ModuloBasico.SaidasTransistor.Dados
{
    public sealed record StatusSaidaTransistor(float Ampere = 0, float Potencia = 0);
}

namespace Solribex.Maquina.Embarcado.Componentes.Mensagens.ModuloFrequencia.ControladoresMotor.Dados
{
    public enum AvisosControladorMotor { Nenhum, Generico, MotorHidraulicoNaoConectado }

    public sealed record ComandoControladorMotor(float Rotacao = 0, uint Voltas = 0);

    public sealed record StatusControladorMotor(float RotacoesPorMinuto, uint TotalDeVoltas, StatusSaidaTransistor StatusSaidaTransistor)
    {
        public float RotacoesPorMinutoFiltrado { get; init; }
    }

    public sealed class ControladorMotor(IdentidadeComponente identidade)
    {
        public IdentidadeComponente Identidade { get; } = identidade;
        public StatusControladorMotor Status { get; set; } = new(0, 0, new());
        public ComandoControladorMotor Comando { get; set; } = new();
        public ConfiguracaoControladorMotor Configuracao { get; set; } = new();
    }

    /// <summary> Comanda o motor: rotacao e, se Voltas &gt; 0, para ao fim dessas voltas. </summary>
    public sealed record AlterarComandoControladorMotor(IdentidadeDispositivo Solicitante, IdentidadeComponente Componente, ComandoControladorMotor Comando)
        : IMensagem<AvisosControladorMotor>;
}

namespace Solribex.Maquina.Embarcado.Componentes.Mensagens.ModuloFrequencia.ControladoresMotor
{
    public sealed record ObterControladorMotor(IdentidadeDispositivo Solicitante, IdentidadeComponente? Componente, bool anexarDados, bool lerSensor)
        : IMensagem<Result<ControladorMotor, AvisosControladorMotor>>;

    public sealed record ObterTodosControladoresMotor(IdentidadeDispositivo Solicitante, IdentidadeMicrocontrolador? Microcontrolador)
        : IMensagem<Result<ControladorMotor[], AvisosControladorMotor>>;

    public sealed record ConfigurarControladorMotor(IdentidadeDispositivo Solicitante, IdentidadeComponente Componente, ConfiguracaoControladorMotor Configuracao)
        : IMensagem<AvisosControladorMotor>;
}

namespace Solribex.Maquina.Embarcado.Componentes.Mensagens.ModuloFrequencia.ControladoresMotor.Eventos
{
    public sealed class StatusControladorMotorAlterado(IdentidadeComponente id, StatusControladorMotor status) : EventoComponente(id)
    {
        public StatusControladorMotor StatusControladorMotor { get; } = status;
    }

    public sealed class ComandoControladorMotorAlterado(IdentidadeComponente id, ComandoControladorMotor comando) : EventoComponente(id)
    {
        public ComandoControladorMotor ComandoControladorMotor { get; } = comando;
    }

    public sealed class ConfiguracaoControladorMotorAlterado(IdentidadeComponente id, ConfiguracaoControladorMotor configuracao) : EventoComponente(id)
    {
        public ConfiguracaoControladorMotor ConfiguracaoControladorMotor { get; } = configuracao;
    }

    public sealed class ControladorMotorDescadastrado(IdentidadeComponente id) : EventoComponente(id);

    public sealed class ControladorMotorCadastrado(IdentidadeComponente id) : EventoComponente(id);
}

namespace Solribex.Maquina.Embarcado.ComponentesTeorico.Mensagens.ModuloFrequencia.ControladoresMotor.Dados
{
    /// <summary> Pendente (gravado, motor sem resposta) vale o mesmo que AvisosControladorMotor.MotorHidraulicoNaoConectado. </summary>
    public enum AvisosControladorMotorTeorico { Nenhum, NaoEncontrado, Pendente = (int)AvisosControladorMotor.MotorHidraulicoNaoConectado }

    /// <summary> Configuracao guardada no cadastro para o lugar de um motor. </summary>
    public sealed class ControladorMotorTeorico
    {
        public required IdentidadeComponenteTeorico Identidade { get; init; }
        public ConfiguracaoControladorMotor? Configuracao { get; set; }
    }
}

namespace Solribex.Maquina.Embarcado.ComponentesTeorico.Mensagens.ModuloFrequencia.ControladoresMotor
{
    public sealed record ObterControladorMotorTeorico(IdentidadeDispositivo Solicitante, IdentidadeComponenteTeorico Componente)
        : IMensagem<Result<ControladorMotorTeorico, AvisosControladorMotorTeorico>>;
}

namespace Solribex.Maquina.Embarcado.Componentes.Mensagens.ModuloBasico.SensoresPosicao.Dados
{
    public enum AvisosSensorPosicao { Nenhum, NaoEncontrado }

    public sealed record SensorPosicao(IdentidadeComponente Identidade);

    /// <summary> Leitura do sensor: posicao, velocidade (km/h) e a hora GPS. </summary>
    public sealed record StatusSensorPosicao(Position2D? Posicao, float Velocidade, CoarseSolribexEpochDateTime DataHora);
}

namespace Solribex.Maquina.Embarcado.Componentes.Mensagens.ModuloBasico.SensoresPosicao
{
    public sealed record ObterSensorPosicao(IdentidadeDispositivo Solicitante, IdentidadeComponente? Componente, bool anexarDados, bool lerSensor)
        : IMensagem<Result<SensorPosicao, AvisosSensorPosicao>>;

    public sealed record ObterTodosSensoresPosicao(IdentidadeDispositivo Solicitante, IdentidadeMicrocontrolador? Microcontrolador)
        : IMensagem<Result<SensorPosicao[], AvisosSensorPosicao>>;
}

namespace Solribex.Maquina.Embarcado.Componentes.Mensagens.ModuloBasico.SensoresPosicao.Eventos
{
    public sealed class StatusSensorPosicaoAlterado(IdentidadeComponente id, StatusSensorPosicao status) : EventoComponente(id)
    {
        public StatusSensorPosicao StatusSensorPosicao { get; } = status;
    }
}

namespace Solribex.Maquina.Mensagens.ModuloEmbarcado.Microcontroladores
{
    public sealed record ObterMicrocontrolador(IdentidadeDispositivo Solicitante, IdentidadeEletronica Eletronica)
        : IMensagem<Result<IdentidadeMicrocontrolador, AvisosSensorPosicao>>;
}

namespace Solribex.Maquina.Cadastro.ServicoAplicacao.DominioOperacao.SessoesDeTrabalho
{
    using Solribex.Maquina.Mensagens.ModuloEmbarcado.Microcontroladores;

    public static class ServicoSessaoDeTrabalho
    {
        /// <summary> O microcontrolador da eletronica; null se ela nao responde. </summary>
        public static async Task<IdentidadeMicrocontrolador> ObterMicrocontrolador(Bus bus, IdentidadeDispositivo solicitante, IdentidadeEletronica identidadeEletronica,
            CancellationToken cancellationToken = default) =>
            (await bus.Send(new ObterMicrocontrolador(solicitante, identidadeEletronica), cancellationToken).ConfigureAwait(false)).Value;
    }
}

namespace Solribex.Maquina.Cadastro.ServicoAplicacao.DominioEmbarcado.Componentes
{
    public static class ServicoComponenteSensorPosicao
    {
        /// <summary> O sensor (simples ou preciso) do lugar responde. </summary>
        public static async Task<bool> ChecarComPreciso(Bus bus, IdentidadeDispositivo solicitante, ComponenteTeorico sensor, CancellationToken cancellationToken = default) =>
            sensor.IdentidadeComponente is { } id && ((await bus.Send(new ObterSensorPosicao(solicitante, id, true, true), cancellationToken).ConfigureAwait(false)).Success
                || (await bus.Send(new ObterSensorPosicaoPreciso(solicitante, id, true, true), cancellationToken).ConfigureAwait(false)).Success);

        /// <summary> Atribui ao lugar o primeiro sensor do microcontrolador ou, sem nenhum, o primeiro sensor preciso do mesmo microcontrolador. </summary>
        public static async Task<bool> ConfigurarTeoricoComPreciso(Bus bus, IdentidadeDispositivo solicitante, IdentidadeMicrocontrolador microcontrolador,
            ComponenteTeorico sensor, CancellationToken cancellationToken = default)
        {
            var todos = await bus.Send(new ObterTodosSensoresPosicao(solicitante, microcontrolador), cancellationToken).ConfigureAwait(false);
            var precisos = todos.Success && todos.Value.Length > 0 ? null
                : await bus.Send(new ObterTodosSensoresPosicaoPreciso(solicitante, microcontrolador), cancellationToken).ConfigureAwait(false);
            if (precisos is not null && (!precisos.Success || precisos.Value.Length == 0))
                return false;
            sensor.IdentidadeComponente = precisos is null ? todos.Value[0].Identidade : precisos.Value[0].Identidade;
            return true;
        }

        /// <summary> O sensor nao tem configuracao propria a enviar: basta que responda. </summary>
        public static Task<bool> ConfigurarComPreciso(Bus bus, IdentidadeDispositivo solicitante, ComponenteTeorico sensor, CancellationToken cancellationToken = default) =>
            ChecarComPreciso(bus, solicitante, sensor, cancellationToken);
    }

    public static class ServicoComponenteControladorMotor
    {
        public static async Task<bool> Checar(Bus bus, IdentidadeDispositivo solicitante, IEnumerable<ComponenteTeorico> motores, CancellationToken cancellationToken = default) =>
            await Obter(bus, solicitante, motores, cancellationToken).ConfigureAwait(false) is not null;

        public static Task<bool> Checar(Bus bus, IdentidadeDispositivo solicitante, ComponenteTeorico motor, CancellationToken cancellationToken = default) =>
            Checar(bus, solicitante, [motor], cancellationToken);

        /// <summary> Atribui aos lugares os motores do microcontrolador, por ordem (os adicionais depois dos motores). </summary>
        public static async Task<bool> ConfigurarTeorico(Bus bus, IdentidadeDispositivo solicitante, IdentidadeMicrocontrolador microcontrolador,
            IEnumerable<ComponenteTeorico> motores, IEnumerable<ComponenteTeorico> adicionais, CancellationToken cancellationToken = default)
        {
            var todos = await bus.Send(new ObterTodosControladoresMotor(solicitante, microcontrolador), cancellationToken).ConfigureAwait(false);
            return todos.Success && Lugares.Atribuir(motores, adicionais, todos.Value.Select(m => m.Identidade));
        }

        /// <summary> Configuracoes guardadas, uma por lugar e pela ordem pedida; null se falta alguma. </summary>
        public static Task<ControladorMotorTeorico[]?> ObterTeorico(Bus bus, IdentidadeDispositivo solicitante, IEnumerable<ComponenteTeorico> motores,
            CancellationToken cancellationToken = default) =>
            Lugares.Obter(motores, m => bus.Send(new ObterControladorMotorTeorico(solicitante, m.Identidade), cancellationToken));

        /// <summary> Os motores reais, um por lugar e pela ordem pedida; null se algum nao responde. </summary>
        public static Task<ControladorMotor[]?> Obter(Bus bus, IdentidadeDispositivo solicitante, IEnumerable<ComponenteTeorico> motores,
            CancellationToken cancellationToken = default) =>
            Lugares.Obter(motores, m => bus.Send(new ObterControladorMotor(solicitante, m.IdentidadeComponente, true, true), cancellationToken));

        public static async Task<ControladorMotor?> Obter(Bus bus, IdentidadeDispositivo solicitante, ComponenteTeorico motor, CancellationToken cancellationToken = default) =>
            (await Obter(bus, solicitante, [motor], cancellationToken).ConfigureAwait(false))?[0];

        /// <summary> Envia a cada motor a configuracao guardada do seu lugar (teoricos[i] com motores[i]). </summary>
        public static async Task<bool> Configurar(Bus bus, IdentidadeDispositivo solicitante, ControladorMotorTeorico[] teoricos, ControladorMotor[] motores,
            CancellationToken cancellationToken = default)
        {
            for (int i = 0; i < motores.Length; i++)
                if (teoricos[i].Configuracao is { } configuracao
                    && await bus.Send(new ConfigurarControladorMotor(solicitante, motores[i].Identidade, configuracao), cancellationToken).ConfigureAwait(false) != AvisosControladorMotor.Nenhum)
                    return false;
            return true;
        }
    }

    public static class ServicoComponenteSensorAdubo
    {
        /// <summary> Esta eletronica nao tem sensores de adubo a atribuir. </summary>
        public static Task<bool> ConfigurarTeorico(Bus bus, IdentidadeDispositivo solicitante, IdentidadeMicrocontrolador microcontrolador,
            IEnumerable<ComponenteTeorico> sensores, CancellationToken cancellationToken = default) => Task.FromResult(false);
    }
}
