// Substituto da biblioteca do fabricante (Solribex.Maquina.Cadastro / Mensagens): a colecao de parametros do
// dispositivo que aplica, lida e gravada no cadastro, e a sua leitura como parametros fertil.
using System.Text.Json;
using Solribex.Framework.Aplicacao.Messaging;
using Solribex.Maquina.Mensagens.ModuloControlador.DispositivosAplicando;
using Solribex.Maquina.Mensagens.ModuloControlador.DispositivosAplicando.Dados;
using Solribex.Maquina.Mensagens.ModuloControlador.DispositivosControlando;
using Solribex.Maquina.Mensagens.ModuloControlador.DispositivosControlando.Dados;

namespace Solribex.Maquina.Mensagens.ModuloControlador.DispositivosAplicando
{
    public sealed record ObterDispositivoAplicando(IdentidadeDispositivo Dispositivo) : IMensagem<Result<DispositivoAplicando, AvisosCadastro>>;

    public sealed record AlterarDispositivoAplicando(IdentidadeDispositivo Solicitante, DispositivoAplicando DispositivoAplicando) : IMensagem<AvisosCadastro>;
}

namespace Solribex.Maquina.Cadastro.ServicoAplicacao.DominioControlador.ModuloBase.DispositivosAplicando
{
    public static class ServicoDispositivoAplicando
    {
        /// <summary> Grava o dispositivo que aplica (com a sua colecao de parametros) no cadastro. </summary>
        public static Task<AvisosCadastro> Alterar(Bus bus, IdentidadeDispositivo solicitante, DispositivoAplicando dispositivoAplicando) =>
            bus.Send(new AlterarDispositivoAplicando(solicitante, dispositivoAplicando));
    }
}

namespace Solribex.Maquina.Cadastro.ServicoAplicacao.DominioControlador.ModuloFertil.TiposAplicacao
{
    /// <summary> Colecao de parametros (nome da propriedade -> valor) lida e escrita como parametros fertil. </summary>
    public static class ServicoTipoAplicacaoFertil
    {
        public static ParametroTipoAplicacaoFertil ObterFertil(Dictionary<string, JsonElement> colecao) =>
            JsonSerializer.SerializeToElement(colecao).Deserialize<ParametroTipoAplicacaoFertil>()!;

        public static Dictionary<string, JsonElement> ObterColecao(ParametroTipoAplicacaoFertil fertil) =>
            JsonSerializer.SerializeToElement(fertil).EnumerateObject().ToDictionary(p => p.Name, p => p.Value);
    }
}
