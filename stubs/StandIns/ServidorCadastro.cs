// Plain stand-in: o servidor de cadastro, um armazem em memoria da sessao do dispositivo, do dispositivo
// registado, dos parametros de cada tipo de controlador, das configuracoes teoricas dos componentes, dos
// apontamentos de alarme, das sessoes de trabalho e das prescricoes (poligonos) de taxa variada. Devolve
// copias do que guardou; o que nunca foi guardado responde com aviso de falha.
using System.Collections.Concurrent;
using System.Text.Json;
using Solribex.Framework.Aplicacao.Messaging;
using Solribex.Maquina.Cadastro.ServicoAplicacao.DominioControlador.ModuloBase.TiposControlador;
using Solribex.Maquina.Embarcado.ComponentesTeorico.Mensagens.ModuloFrequencia.ControladoresMotor;
using Solribex.Maquina.Embarcado.ComponentesTeorico.Mensagens.ModuloFrequencia.ControladoresMotor.Dados;
using Solribex.Maquina.Mensagens.ModuloCapacidade.Trabalhos;
using Solribex.Maquina.Mensagens.ModuloControlador.DispositivosControlando;
using Solribex.Maquina.Mensagens.ModuloControlador.DispositivosControlando.Dados;
using Solribex.Maquina.Mensagens.ModuloEmbarcado.ComponentesTeorico.Dados;
using Solribex.Maquina.Mensagens.ModuloOperacao.ApontamentosAlarmeResumido;
using Solribex.Maquina.Mensagens.ModuloOperacao.ApontamentosAlarmeResumido.Dados;
using Solribex.Maquina.Mensagens.ModuloOperacao.SessoesDeTrabalho;
using Solribex.Maquina.Mensagens.ModuloOperacao.SessoesDeTrabalho.Dados;
using Solribex.Maquina.Mensagens.ModuloOperacao.SessoesDoDispositivo;
using Solribex.Maquina.Mensagens.ModuloOperacao.SessoesDoDispositivo.Dados;

namespace Solribex.StandIns;

/// <summary> Apontamento guardado; Aberto ate ser encerrado. </summary>
public sealed record RegistroAlarme(ApontamentoAlarmeResumido Apontamento, bool Aberto);

public sealed partial class ServidorCadastro : IDisposable
{
    private readonly ConcurrentDictionary<IdentidadeDispositivo, DispositivoControlando> dispositivos = new();
    private readonly ConcurrentDictionary<(IdentidadeDispositivo, IdentidadeTipoControlador), ParametrosControlador> parametros = new();
    private readonly ConcurrentDictionary<IdentidadeComponenteTeorico, ControladorMotorTeorico> teoricos = new();
    private readonly ConcurrentDictionary<int, InformacaoTaxaVariada> prescricoes = new();
    private readonly ConcurrentDictionary<IdentidadeSessaoDeTrabalho, SessaoDeTrabalho> sessoes = new();
    private readonly List<RegistroAlarme> alarmes = [];
    private readonly List<IDisposable> tratadores;
    private SessaoDoDispositivo? sessaoDoDispositivo;

    public ServidorCadastro(Bus bus) => tratadores =
    [
        bus.RegisterHandler<ObterSessaoDoDispositivo, Result<SessaoDoDispositivo, AvisosSessaoDoDispositivo>>((_, _) => Task.FromResult(sessaoDoDispositivo is null
            ? Result<SessaoDoDispositivo, AvisosSessaoDoDispositivo>.Falha(AvisosSessaoDoDispositivo.SessaoNaoIniciada) : Result<SessaoDoDispositivo, AvisosSessaoDoDispositivo>.Ok(Copia(sessaoDoDispositivo)))),
        bus.RegisterHandler<ObterDispositivoControlando, Result<DispositivoControlando, AvisosCadastro>>((m, _) => Task.FromResult(Obter(dispositivos, m.Dispositivo))),
        bus.RegisterHandler<ObterParametrosControlador, Result<ParametrosControlador, AvisosCadastro>>((m, _) => Task.FromResult(Obter(parametros, (m.Dispositivo, m.Tipo)))),
        bus.RegisterHandler<AlterarParametrosControlador, AvisosCadastro>((m, _) =>
        {
            parametros[(m.Dispositivo, m.Tipo)] = Copia(m.Parametros);
            return Task.FromResult(AvisosCadastro.Nenhum);
        }),
        bus.RegisterHandler<ObterControladorMotorTeorico, Result<ControladorMotorTeorico, AvisosControladorMotorTeorico>>((m, _) =>
            Task.FromResult(Teorico(teoricos, m.Componente, AvisosControladorMotorTeorico.NaoEncontrado))),
        bus.RegisterHandler<CadastrarApontamentoAlarmeResumido, bool>((m, _) => Apontar(m.Apontamento, true)),
        bus.RegisterHandler<DescadastrarApontamentoAlarmeResumido, bool>((m, _) => Apontar(m.Apontamento, false)),
        bus.RegisterHandler<CriarSessaoDeTrabalho, SessaoDeTrabalho>((m, _) =>
        {
            var sessao = new SessaoDeTrabalho { Identidade = new(sessoes.Count + 1), IdentidadeDispositivo = m.Dispositivo };
            sessoes[sessao.Identidade] = Copia(sessao);
            return Task.FromResult(sessao);
        }),
        bus.RegisterHandler<AlterarSessaoDeTrabalho, bool>((m, _) => Task.FromResult(sessoes.TryUpdate(m.Sessao.Identidade, Copia(m.Sessao), sessoes.GetValueOrDefault(m.Sessao.Identidade)!))),
        bus.RegisterHandler<ObterInformacaoTaxaVariadaP1, Result<InformacaoTaxaVariada, AvisosTaxaVariada>>((_, _) => Task.FromResult(Prescricao(1))),
        bus.RegisterHandler<ObterInformacaoTaxaVariadaP2, Result<InformacaoTaxaVariada, AvisosTaxaVariada>>((_, _) => Task.FromResult(Prescricao(2))),
        bus.RegisterHandler<ObterInformacaoTaxaVariadaP3, Result<InformacaoTaxaVariada, AvisosTaxaVariada>>((_, _) => Task.FromResult(Prescricao(3))),
        .. TratadoresTeoricos(bus),
        .. TratadoresAplicando(bus),
        .. TratadoresConfiguracao(bus),
    ];

    /// <summary> Copia dos apontamentos guardados, pela ordem de registo. </summary>
    public IReadOnlyList<RegistroAlarme> Alarmes
    {
        get
        {
            lock (alarmes)
                return [.. alarmes.Select(a => a with { Apontamento = Copia(a.Apontamento) })];
        }
    }

    public SessaoDeTrabalho? Sessao(IdentidadeSessaoDeTrabalho identidade) => sessoes.TryGetValue(identidade, out var s) ? Copia(s) : null;

    /// <summary> Inicia a sessao do dispositivo e regista a maquina dele. </summary>
    public void RegistarDispositivo(DispositivoControlando dispositivo)
    {
        var id = dispositivo.Identidade.IdentidadeDispositivo;
        sessaoDoDispositivo = new() { Identidade = new(id) };
        dispositivos[id] = Copia(dispositivo);
    }

    public void GuardarTeorico(ControladorMotorTeorico teorico) => teoricos[teorico.Identidade] = Copia(teorico);

    /// <summary> Guarda a prescricao do produto (1 a 3). </summary>
    public void GuardarPrescricao(int produto, InformacaoTaxaVariada prescricao) => prescricoes[produto] = prescricao;

    public void Dispose() => tratadores.ForEach(t => t.Dispose());

    private static T Copia<T>(T valor) where T : class => (T)JsonSerializer.Deserialize(JsonSerializer.Serialize(valor, valor.GetType()), valor.GetType())!;

    private static ParametrosControlador Copia(ParametrosControlador p) => new(Copia(p.Geral), [.. p.Secoes.Select(Copia)]);

    private static Result<T, AvisosCadastro> Obter<TChave, T>(ConcurrentDictionary<TChave, T> armazem, TChave chave) where TChave : notnull where T : class =>
        armazem.TryGetValue(chave, out var valor) ? Result<T, AvisosCadastro>.Ok(valor is ParametrosControlador p ? (T)(object)Copia(p) : Copia(valor))
        : Result<T, AvisosCadastro>.Falha(AvisosCadastro.NaoEncontrado);

    private Result<InformacaoTaxaVariada, AvisosTaxaVariada> Prescricao(int produto) => prescricoes.TryGetValue(produto, out var p)
        ? Result<InformacaoTaxaVariada, AvisosTaxaVariada>.Ok(p) : Result<InformacaoTaxaVariada, AvisosTaxaVariada>.Falha(AvisosTaxaVariada.SemPrescricao);

    /// <summary> Abre a entrada, ou encerra-a (guardando-a encerrada se nunca foi aberta). </summary>
    private Task<bool> Apontar(ApontamentoAlarmeResumido apontamento, bool aberto)
    {
        lock (alarmes)
        {
            alarmes.RemoveAll(a => !aberto && a.Aberto && a.Apontamento.Identidade == apontamento.Identidade);
            alarmes.Add(new(Copia(apontamento), aberto));
        }

        return Task.FromResult(true);
    }
}
