// Plain stand-in: o servidor de cadastro (ver ServidorCadastro.cs) grava uma copia da configuracao que lhe
// mandam no lugar (componente teorico) de um motor; um lugar que nunca foi guardado responde com aviso de falha.
// Gravada a configuracao, pergunta a eletronica pelo motor atribuido ao lugar: se nao responde, o aviso diz
// "gravada, mas o motor nao foi alcancado" (Pendente / EletronicaDesconectada). Nao envia nada ao motor.
using Solribex.Framework.Aplicacao.Messaging;
using Solribex.Maquina.Embarcado.Componentes.Mensagens.ModuloFrequencia.ControladoresMotor;
using Solribex.Maquina.Embarcado.Componentes.Mensagens.ModuloFrequencia.ControladoresMotorPosicional;
using Solribex.Maquina.Embarcado.ComponentesTeorico.Mensagens.ModuloFrequencia.ControladoresMotor;
using Solribex.Maquina.Embarcado.ComponentesTeorico.Mensagens.ModuloFrequencia.ControladoresMotor.Dados;
using Solribex.Maquina.Embarcado.ComponentesTeorico.Mensagens.ModuloFrequencia.ControladoresMotorPosicional;
using Solribex.Maquina.Embarcado.ComponentesTeorico.Mensagens.ModuloFrequencia.ControladoresMotorPosicional.Dados;
using Solribex.Maquina.Mensagens.ModuloEmbarcado.Componentes.Dados;
using Solribex.Maquina.Mensagens.ModuloEmbarcado.ComponentesTeorico.Dados;

namespace Solribex.StandIns;

public sealed partial class ServidorCadastro
{
    private IEnumerable<IDisposable> TratadoresConfiguracao(Bus bus) =>
    [
        bus.RegisterHandler<ConfigurarControladorMotorTeorico, AvisosControladorMotorTeorico>(async (m, ct) =>
        {
            if (!teoricos.TryGetValue(m.Componente, out var teorico))
                return AvisosControladorMotorTeorico.NaoEncontrado;
            teoricos[m.Componente] = new() { Identidade = teorico.Identidade, Configuracao = m.Configuracao.Clone() };
            return (await bus.Send(new ObterControladorMotor(m.Solicitante, Atribuido(m.Componente), false, false), ct).ConfigureAwait(false)).Success
                ? AvisosControladorMotorTeorico.Nenhum : AvisosControladorMotorTeorico.Pendente;
        }),
        bus.RegisterHandler<ConfigurarControladorMotorPosicionalTeorico, AvisosControladorMotorPosicionalTeorico>(async (m, ct) =>
        {
            if (!teoricosPosicionais.TryGetValue(m.Componente, out var teorico))
                return AvisosControladorMotorPosicionalTeorico.NaoEncontrado;
            teoricosPosicionais[m.Componente] = new() { Identidade = teorico.Identidade, Configuracao = m.Configuracao.Clone() };
            return (await bus.Send(new ObterControladorMotorPosicional(m.Solicitante, Atribuido(m.Componente), false, false), ct).ConfigureAwait(false)).Success
                ? AvisosControladorMotorPosicionalTeorico.Nenhum : AvisosControladorMotorPosicionalTeorico.EletronicaDesconectada;
        }),
    ];

    /// <summary> O componente real atribuido ao lugar nos dispositivos registados (null se nenhum). </summary>
    private IdentidadeComponente? Atribuido(IdentidadeComponenteTeorico lugar) => dispositivos.Values
        .SelectMany(d => d.SecoesComponente.SelectMany(s => new[] { s.ComponenteTeorico0, s.ComponenteTeorico1, s.ComponenteTeorico2, s.ComponenteTeorico3,
            s.ComponenteTeorico4, s.ComponenteTeorico5 }).Append(d.ComponenteTeorico1).Append(d.ComponenteTeorico2))
        .FirstOrDefault(c => c.Identidade == lugar)?.IdentidadeComponente;
}
