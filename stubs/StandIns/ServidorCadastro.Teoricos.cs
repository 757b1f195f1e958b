// Plain stand-in: o servidor de cadastro (ver ServidorCadastro.cs) guarda tambem as configuracoes teoricas
// dos motores posicionais (tambem as que lhe mandam configurar) e das saidas transistor e devolve copias delas;
// a que nunca foi guardada responde com aviso de falha.
using System.Collections.Concurrent;
using Solribex.Framework.Aplicacao.Messaging;
using Solribex.Maquina.Embarcado.ComponentesTeorico.Mensagens.ModuloBasico.SaidasTransistor;
using Solribex.Maquina.Embarcado.ComponentesTeorico.Mensagens.ModuloBasico.SaidasTransistor.Dados;
using Solribex.Maquina.Embarcado.ComponentesTeorico.Mensagens.ModuloFrequencia.ControladoresMotorPosicional;
using Solribex.Maquina.Embarcado.ComponentesTeorico.Mensagens.ModuloFrequencia.ControladoresMotorPosicional.Dados;
using Solribex.Maquina.Mensagens.ModuloEmbarcado.ComponentesTeorico.Dados;

namespace Solribex.StandIns;

public sealed partial class ServidorCadastro
{
    private readonly ConcurrentDictionary<IdentidadeComponenteTeorico, ControladorMotorPosicionalTeorico> teoricosPosicionais = new();
    private readonly ConcurrentDictionary<IdentidadeComponenteTeorico, SaidaTransistorTeorica> saidasTeoricas = new();

    public void GuardarTeorico(ControladorMotorPosicionalTeorico teorico) => teoricosPosicionais[teorico.Identidade] = Copia(teorico);

    public void GuardarTeorico(SaidaTransistorTeorica teorica) => saidasTeoricas[teorica.Identidade] = Copia(teorica);

    private IEnumerable<IDisposable> TratadoresTeoricos(Bus bus) =>
    [
        bus.RegisterHandler<ObterControladorMotorPosicionalTeorico, Result<ControladorMotorPosicionalTeorico, AvisosControladorMotorPosicionalTeorico>>((m, _) =>
            Task.FromResult(Teorico(teoricosPosicionais, m.Componente, AvisosControladorMotorPosicionalTeorico.NaoEncontrado))),
        bus.RegisterHandler<ObterSaidaTransistorTeorica, Result<SaidaTransistorTeorica, AvisosSaidaTransistorTeorica>>((m, _) =>
            Task.FromResult(Teorico(saidasTeoricas, m.Componente, AvisosSaidaTransistorTeorica.NaoEncontrada))),
    ];

    private static Result<T, TAviso> Teorico<T, TAviso>(ConcurrentDictionary<IdentidadeComponenteTeorico, T> armazem, IdentidadeComponenteTeorico identidade, TAviso falha)
        where T : class => armazem.TryGetValue(identidade, out var t) ? Result<T, TAviso>.Ok(Copia(t)) : Result<T, TAviso>.Falha(falha);
}
