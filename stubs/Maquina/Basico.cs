// Substituto da biblioteca do fabricante (Solribex.Maquina.Embarcado, ModuloBasico): saidas transistor (com o
// modelo teorico guardado no cadastro e o Servico que as envia pelo barramento), saidas ponte H, entradas
// digitais e sensores de posicao precisos.
using Solribex.Framework.Aplicacao.Messaging;
using Solribex.Maquina.Embarcado.Componentes.Mensagens;
using Solribex.Maquina.Embarcado.Componentes.Mensagens.ModuloBasico.SaidasTransistor;
using Solribex.Maquina.Embarcado.Componentes.Mensagens.ModuloBasico.SaidasTransistor.Dados;
using Solribex.Maquina.Embarcado.ComponentesTeorico.Mensagens.ModuloBasico.SaidasTransistor;
using Solribex.Maquina.Embarcado.ComponentesTeorico.Mensagens.ModuloBasico.SaidasTransistor.Dados;
using Solribex.Maquina.Mensagens.ModuloControlador.DispositivosControlando.Dados;
using Solribex.Maquina.Mensagens.ModuloEmbarcado.Componentes.Dados;
using Solribex.Maquina.Mensagens.ModuloEmbarcado.ComponentesTeorico.Dados;
using Solribex.Maquina.Mensagens.ModuloEmbarcado.Microcontroladores.Dados;

namespace Solribex.Maquina.Embarcado.Componentes.Mensagens.ModuloBasico.SaidasTransistor.Dados
{
    public enum AvisosSaidaTransistor { Nenhum, NaoEncontrada }

    public sealed class ConfiguracaoSaidaTransistor;

    public sealed class SaidaTransistor(IdentidadeComponente identidade)
    {
        public IdentidadeComponente Identidade { get; } = identidade;
        public ConfiguracaoSaidaTransistor? Configuracao { get; set; }
    }
}

namespace Solribex.Maquina.Embarcado.Componentes.Mensagens.ModuloBasico.SaidasTransistor
{
    public sealed record ObterSaidaTransistor(IdentidadeDispositivo Solicitante, IdentidadeComponente? Componente, bool anexarDados, bool lerSensor)
        : IMensagem<Result<SaidaTransistor, AvisosSaidaTransistor>>;

    public sealed record ObterTodasSaidasTransistor(IdentidadeDispositivo Solicitante, IdentidadeMicrocontrolador? Microcontrolador)
        : IMensagem<Result<SaidaTransistor[], AvisosSaidaTransistor>>;

    public sealed record ConfigurarSaidaTransistor(IdentidadeDispositivo Solicitante, IdentidadeComponente Componente, ConfiguracaoSaidaTransistor Configuracao)
        : IMensagem<AvisosSaidaTransistor>;
}

namespace Solribex.Maquina.Embarcado.Componentes.Mensagens.ModuloBasico.SaidasTransistor.Eventos
{
    public sealed class ComandoSaidaTransistorAlterado(IdentidadeComponente id) : EventoComponente(id);

    public sealed class ConfiguracaoSaidaTransistorAlterada(IdentidadeComponente id) : EventoComponente(id);

    public sealed class StatusSaidaTransistorAlterado(IdentidadeComponente id) : EventoComponente(id);

    public sealed class SaidaTransistorDescadastrada(IdentidadeComponente id) : EventoComponente(id);

    public sealed class SaidaTransistorCadastrada(IdentidadeComponente id) : EventoComponente(id);
}

namespace Solribex.Maquina.Embarcado.ComponentesTeorico.Mensagens.ModuloBasico.SaidasTransistor.Dados
{
    public enum AvisosSaidaTransistorTeorica { Nenhum, NaoEncontrada }

    /// <summary> Configuracao guardada no cadastro para o lugar de uma saida transistor. </summary>
    public sealed class SaidaTransistorTeorica
    {
        public required IdentidadeComponenteTeorico Identidade { get; init; }
        public ConfiguracaoSaidaTransistor? Configuracao { get; set; }
    }
}

namespace Solribex.Maquina.Embarcado.ComponentesTeorico.Mensagens.ModuloBasico.SaidasTransistor
{
    public sealed record ObterSaidaTransistorTeorica(IdentidadeDispositivo Solicitante, IdentidadeComponenteTeorico Componente)
        : IMensagem<Result<SaidaTransistorTeorica, AvisosSaidaTransistorTeorica>>;
}

namespace Solribex.Maquina.Embarcado.Componentes.Mensagens.ModuloBasico.SaidasPonteH.Dados
{
    public enum AvisosSaidaPonteH { Nenhum, NaoEncontrada }

    public sealed record SaidaPonteH(IdentidadeComponente Identidade);
}

namespace Solribex.Maquina.Embarcado.Componentes.Mensagens.ModuloBasico.SaidasPonteH
{
    using Solribex.Maquina.Embarcado.Componentes.Mensagens.ModuloBasico.SaidasPonteH.Dados;

    public sealed record ObterSaidaPonteH(IdentidadeDispositivo Solicitante, IdentidadeComponente? Componente, bool anexarDados, bool lerSensor)
        : IMensagem<Result<SaidaPonteH, AvisosSaidaPonteH>>;
}

namespace Solribex.Maquina.Embarcado.Componentes.Mensagens.ModuloBasico.SaidasPonteH.Eventos
{
    public sealed class StatusSaidaPonteHAlterado(IdentidadeComponente id) : EventoComponente(id);
}

namespace Solribex.Maquina.Embarcado.Componentes.Mensagens.ModuloBasico.EntradasDigital.Dados
{
    public enum AvisosEntradaDigital { Nenhum, NaoEncontrada }

    public sealed record EntradaDigital(IdentidadeComponente Identidade);
}

namespace Solribex.Maquina.Embarcado.Componentes.Mensagens.ModuloBasico.EntradasDigital
{
    using Solribex.Maquina.Embarcado.Componentes.Mensagens.ModuloBasico.EntradasDigital.Dados;

    public sealed record ObterEntradaDigital(IdentidadeDispositivo Solicitante, IdentidadeComponente? Componente, bool anexarDados, bool lerSensor)
        : IMensagem<Result<EntradaDigital, AvisosEntradaDigital>>;
}

namespace Solribex.Maquina.Embarcado.Componentes.Mensagens.ModuloBasico.SensoresPosicaoPreciso.Dados
{
    public enum AvisosSensorPosicaoPreciso { Nenhum, NaoEncontrado }

    public sealed record SensorPosicaoPreciso(IdentidadeComponente Identidade);
}

namespace Solribex.Maquina.Embarcado.Componentes.Mensagens.ModuloBasico.SensoresPosicaoPreciso
{
    using Solribex.Maquina.Embarcado.Componentes.Mensagens.ModuloBasico.SensoresPosicaoPreciso.Dados;

    public sealed record ObterSensorPosicaoPreciso(IdentidadeDispositivo Solicitante, IdentidadeComponente? Componente, bool anexarDados, bool lerSensor)
        : IMensagem<Result<SensorPosicaoPreciso, AvisosSensorPosicaoPreciso>>;

    public sealed record ObterTodosSensoresPosicaoPreciso(IdentidadeDispositivo Solicitante, IdentidadeMicrocontrolador? Microcontrolador)
        : IMensagem<Result<SensorPosicaoPreciso[], AvisosSensorPosicaoPreciso>>;
}

namespace Solribex.Maquina.Cadastro.ServicoAplicacao.DominioEmbarcado.Componentes
{
    public static class ServicoComponenteSaidaTransistor
    {
        public static async Task<bool> Checar(Bus bus, IdentidadeDispositivo solicitante, IEnumerable<ComponenteTeorico> saidas, CancellationToken cancellationToken = default) =>
            await Obter(bus, solicitante, saidas, cancellationToken).ConfigureAwait(false) is not null;

        /// <summary> Atribui aos lugares as saidas do microcontrolador, por ordem. </summary>
        public static async Task<bool> ConfigurarTeorico(Bus bus, IdentidadeDispositivo solicitante, IdentidadeMicrocontrolador microcontrolador,
            IEnumerable<ComponenteTeorico> saidas, CancellationToken cancellationToken = default)
        {
            var todas = await bus.Send(new ObterTodasSaidasTransistor(solicitante, microcontrolador), cancellationToken).ConfigureAwait(false);
            return todas.Success && Lugares.Atribuir(saidas, [], todas.Value.Select(s => s.Identidade));
        }

        public static Task<SaidaTransistorTeorica[]?> ObterTeorico(Bus bus, IdentidadeDispositivo solicitante, IEnumerable<ComponenteTeorico> saidas,
            CancellationToken cancellationToken = default) =>
            Lugares.Obter(saidas, s => bus.Send(new ObterSaidaTransistorTeorica(solicitante, s.Identidade), cancellationToken));

        public static Task<SaidaTransistor[]?> Obter(Bus bus, IdentidadeDispositivo solicitante, IEnumerable<ComponenteTeorico> saidas,
            CancellationToken cancellationToken = default) =>
            Lugares.Obter(saidas, s => bus.Send(new ObterSaidaTransistor(solicitante, s.IdentidadeComponente, true, true), cancellationToken));

        /// <summary> Envia a cada saida a configuracao guardada do seu lugar (teoricas[i] com saidas[i]). </summary>
        public static async Task<bool> Configurar(Bus bus, IdentidadeDispositivo solicitante, SaidaTransistorTeorica[] teoricas, SaidaTransistor[] saidas,
            CancellationToken cancellationToken = default)
        {
            for (int i = 0; i < saidas.Length; i++)
                if (teoricas[i].Configuracao is { } configuracao
                    && await bus.Send(new ConfigurarSaidaTransistor(solicitante, saidas[i].Identidade, configuracao), cancellationToken).ConfigureAwait(false) != AvisosSaidaTransistor.Nenhum)
                    return false;
            return true;
        }
    }
}
