// Plain stand-in: o servidor de cadastro (ver ServidorCadastro.cs) guarda tambem o dispositivo que aplica, com a
// sua colecao de parametros, e devolve uma copia dele; o que nunca foi guardado responde com aviso de falha.
using System.Collections.Concurrent;
using Solribex.Framework.Aplicacao.Messaging;
using Solribex.Maquina.Mensagens.ModuloControlador.DispositivosAplicando;
using Solribex.Maquina.Mensagens.ModuloControlador.DispositivosAplicando.Dados;
using Solribex.Maquina.Mensagens.ModuloControlador.DispositivosControlando;
using Solribex.Maquina.Mensagens.ModuloControlador.DispositivosControlando.Dados;

namespace Solribex.StandIns;

public sealed partial class ServidorCadastro
{
    private readonly ConcurrentDictionary<IdentidadeDispositivo, DispositivoAplicando> aplicando = new();

    private IEnumerable<IDisposable> TratadoresAplicando(Bus bus) =>
    [
        bus.RegisterHandler<ObterDispositivoAplicando, Result<DispositivoAplicando, AvisosCadastro>>((m, _) => Task.FromResult(Obter(aplicando, m.Dispositivo))),
        bus.RegisterHandler<AlterarDispositivoAplicando, AvisosCadastro>((m, _) =>
        {
            aplicando[m.DispositivoAplicando.Identidade.IdentidadeDispositivo] = Copia(m.DispositivoAplicando);
            return Task.FromResult(AvisosCadastro.Nenhum);
        }),
    ];
}
