// Substituto da biblioteca do fabricante (Solribex.Maquina.Cadastro.ModeloAplicacao.DominioControlador.Controladores):
// o tempo de execucao dos controladores. Le e grava a configuracao no cadastro, segue o sensor de posicao
// (tempos, area, TrocouPosicao) e corre a passagem periodica Controlando -> ChecandoAlarmes; os ganchos
// nunca correm ao mesmo tempo.
using System.Diagnostics;
using System.Text.Json;
using CommunityToolkit.Mvvm.ComponentModel;
using Solribex.Framework.Aplicacao.Messaging;
using Solribex.Mapa.Mensagens.LayersImutaveis;
using Solribex.Mapa.Mensagens.Mapas.Dados;
using Solribex.Maquina.Cadastro.ServicoAplicacao.DominioControlador.ModuloBase;
using Solribex.Maquina.Cadastro.ServicoAplicacao.DominioControlador.ModuloBase.TiposControlador;
using Solribex.Maquina.Cadastro.ServicoAplicacao.DominioControlador.ModuloFertil.Sensores;
using Solribex.Maquina.Cadastro.ServicoAplicacao.DominioOperacao.ApontamentosAlarmeResumido;
using Solribex.Maquina.Embarcado.Componentes.Mensagens.ModuloBasico.SensoresPosicao.Eventos;
using Solribex.Maquina.Mensagens.ModuloControlador.Alarmes.Dados;
using Solribex.Maquina.Mensagens.ModuloControlador.DispositivosAplicando;
using Solribex.Maquina.Mensagens.ModuloControlador.DispositivosAplicando.Dados;
using Solribex.Maquina.Mensagens.ModuloControlador.DispositivosControlando;
using Solribex.Maquina.Mensagens.ModuloControlador.DispositivosControlando.Dados;
using Solribex.Maquina.Mensagens.ModuloOperacao.ApontamentosAlarmeResumido.Dados;
using Solribex.Maquina.Mensagens.ModuloOperacao.SessoesDeTrabalho;
using Solribex.Maquina.Mensagens.ModuloOperacao.SessoesDeTrabalho.Dados;
using Solribex.Maquina.Mensagens.ModuloOperacao.SessoesDoDispositivo.Dados;
using Solribex.Mathematics.Model.Dimensions.Area;
using Solribex.Mathematics.Model.Dimensions.Time;
using Solribex.Mathematics.Model.Geographic;
using Solribex.Mathematics.Model.Geometry.DoublePrecision;
using Solribex.Mathematics.Model.TimeDate;
using Solribex.Validation;

namespace Solribex.Maquina.Cadastro.ModeloAplicacao.DominioControlador.Controladores;

/// <summary> Media corrente: Valor e o ultimo valor dado; Media a dos valores contados desde Resetar (0 sem nenhum). </summary>
public sealed class MediaSensor
{
    private double soma;
    private int contagem;

    public float Valor { get; private set; }

    public float Media => contagem == 0 ? 0 : (float)(soma / contagem);

    public void Atualizar(float valor, bool contabilizar = true)
    {
        Valor = valor;
        if (contabilizar)
            (soma, contagem) = (soma + valor, contagem + 1);
    }

    public void Resetar() => (soma, contagem) = (0, 0);
}

/// <summary> Conjunto de medias correntes (uma propriedade MediaSensor por sensor). </summary>
public abstract class ConjuntoMediaSensor
{
    private IEnumerable<(string Nome, MediaSensor Media)> Medias() =>
        GetType().GetProperties().Where(p => p.PropertyType == typeof(MediaSensor)).Select(p => (p.Name, (MediaSensor)p.GetValue(this)!));

    public void Resetar()
    {
        foreach (var (_, media) in Medias())
            media.Resetar();
    }

    /// <summary> Copia dos valores atuais, por nome do sensor. </summary>
    public IReadOnlyDictionary<string, float> Valores() => Medias().ToDictionary(m => m.Nome, m => m.Media.Valor);
}

/// <summary> Historico dos valores de um conjunto de medias, uma copia por passagem. </summary>
public sealed class LinhaSensores<T> where T : ConjuntoMediaSensor
{
    public List<IReadOnlyDictionary<string, float>> Linha { get; } = [];

    public void AdicionarValor(T valores) => Linha.Add(valores.Valores());
}

public sealed class MetaSensor
{
    public MetaSensor()
    {
    }

    public MetaSensor(float media, float desvio, float minimo, float maximo) => (Media, Desvio, Minimo, Maximo) = (media, desvio, minimo, maximo);

    public float Media { get; set; }
    public float Desvio { get; set; }
    public float Minimo { get; set; }
    public float Maximo { get; set; }
}

/// <summary> Base das leituras de um controlador: a velocidade e os dados por secao. </summary>
public abstract class SensoresControlador
{
    public float? Velocidade { get; set; } = 0;

    public virtual void IniciarSecoes(int secoes)
    {
    }
}

public sealed class StatusSensorPosicaoControlador
{
    public Position2D? Posicao { get; set; }
    public float? Velocidade { get; set; } = 0;
}

/// <summary> Estado de uma secao; a troca de Status e notificada. </summary>
public sealed class StatusSecaoControlador : ObservableObject
{
    private bool status;

    public StatusSecaoControlador()
    {
    }

    /// <summary> A secao e a sua posicao na lista de quem a cria; status e o estado inicial. </summary>
    public StatusSecaoControlador(byte secao, bool status) => this.status = status;

    public bool Status { get => status; set => SetProperty(ref status, value); }
    public PositionUtm2D PosicaoAbertura { get; set; }
}

/// <summary> Estado do controlador; Area e a area coberta desde a posicao anterior. </summary>
public sealed class StatusControlador
{
    public CoarseSolribexEpochDateTime DataHora { get; set; }
    public bool Status { get; set; }
    public SquareMetre Area { get; set; }
    public StatusSensorPosicaoControlador SensorPosicao { get; } = new();
    public List<StatusSecaoControlador> Secoes { get; } = [];
}

public abstract class ModeloControladorGenerico<TMetasSensor, TMetasAlarme, TMetasIndicador, TMediaSensor, TMediaAlarme, TMediaIndicador, TParametro, TIndicadores, TSensores>
    : ObservableObject, IDisposable
    where TMetasSensor : new()
    where TMediaSensor : ConjuntoMediaSensor, new()
    where TParametro : class, new()
    where TIndicadores : new()
    where TSensores : SensoresControlador, new()
{
    private readonly SemaphoreSlim vez = new(1, 1);
    private CancellationTokenSource? parar;
    private Task? laco;
    private IDisposable? assinaturaPosicao;
    private bool configurado, trabalhou;

    protected ModeloControladorGenerico(Bus bus, SynchronizationContext? synchronizationContext) =>
        (Bus, SynchronizationContext) = (bus, synchronizationContext!);

    public Bus Bus { get; }
    public SynchronizationContext SynchronizationContext { get; }
    public bool Mock { get; init; }
    public bool Pausado { get; set; }
    public IdentidadeTipoControlador IdentidadeTipoControlador { get; protected set; } = new(null);
    public ConfiguracaoControlador Configuracao { get; protected set; } = null!;
    public IdentidadeDispositivo Solicitante => SessaoDoDispositivo?.Identidade.IdentidadeDispositivo ?? new();
    public SessaoDoDispositivo? SessaoDoDispositivo { get; private set; }
    public DispositivoControlando? DispositivoControlando { get; private set; }
    public DispositivoAplicando DispositivoAplicando { get; private set; } = null!;
    public TParametro Parametros { get; private set; } = new();
    public TParametro ParametrosEditaveis { get; private set; } = new();
    public IList<TParametro> ParametrosSecaoEditavel { get; private set; } = [];
    public TMetasSensor MetasSensor { get; } = new();
    public TIndicadores Indicadores { get; } = new();
    public TSensores Sensores { get; } = new();
    public TSensores SensoresFiltrado { get; } = new();
    public TSensores SensoresTela { get; } = new();
    public IList<TSensores> SensoresSecao { get; private set; } = [];
    public IList<TSensores> SensoresSecaoEditavel { get; private set; } = [];
    public TMediaSensor SensoresEditavel { get; } = new();
    public TMediaSensor SensoresMediaSecoes { get; } = new();
    public LinhaSensores<TMediaSensor> SensoresEditavelLinha { get; } = new();

    /// <summary> O estado e um so objeto: o que o controlador trabalha e o que publica. </summary>
    public StatusControlador StatusControladorEditavel { get; } = new();
    public StatusControlador StatusControlador => StatusControladorEditavel;
    public SessaoDeTrabalho? SessaoDeTrabalho { get; private set; }

    /// <summary> Parte do tempo trabalhado com todos os sensores que tem meta dentro dela, em %. </summary>
    public float PorcentagemQualidade { get; private set; }
    public Second TempoTrabalhadoMetaOk { get; private set; }
    public IdentidadeMapaLayerImutavel? LayerContinua { get; private set; }
    public IdentidadeMapaLayerImutavel? LayerContinuaResumida { get; private set; }

    /// <summary> Estado da eletronica; cada atribuicao corre ConfiguracaoEletronicaControladorAlterada. </summary>
    public bool Configurado
    {
        get => configurado;
        set
        {
            SetProperty(ref configurado, value);
            Executar(ConfiguracaoEletronicaControladorAlterada).Forget();
        }
    }

    public abstract Task<bool> ChecarConfiguracao(CancellationToken cancellationToken = default);

    public abstract Task<bool> ConfigurarAutomaticamente(CancellationToken cancellationToken = default);

    /// <summary> Le do cadastro a maquina, o dispositivo que aplica e os parametros deste tipo de controlador; uma entrada por secao em cada lista. </summary>
    public async Task LerConfiguracao(SessaoDoDispositivo sessaoDoDispositivo)
    {
        SessaoDoDispositivo = sessaoDoDispositivo;
        var dispositivo = await Bus.Send(new ObterDispositivoControlando(Solicitante)).ConfigureAwait(false);
        Verify.Operation(dispositivo.Success, $"Dispositivo nao registado: {dispositivo.Aviso}");
        DispositivoControlando = dispositivo.Value;
        var aplicando = await Bus.Send(new ObterDispositivoAplicando(Solicitante)).ConfigureAwait(false);
        DispositivoAplicando = aplicando.Success ? aplicando.Value : new(new(Solicitante));
        var parametros = await Bus.Send(new ObterParametrosControlador(Solicitante, IdentidadeTipoControlador)).ConfigureAwait(false);
        int secoes = DispositivoControlando.Secoes.Count;
        Parametros = parametros.Success ? (TParametro)parametros.Value.Geral : new();
        ParametrosEditaveis = Copia(Parametros);
        ParametrosSecaoEditavel = [.. Enumerable.Range(0, secoes).Select(i => parametros.Success && i < parametros.Value.Secoes.Length ? (TParametro)parametros.Value.Secoes[i] : new())];
        SensoresSecao = [.. Enumerable.Range(0, secoes).Select(_ => new TSensores())];
        SensoresSecaoEditavel = [.. Enumerable.Range(0, secoes).Select(_ => new TSensores())];
        Sensores.IniciarSecoes(secoes);
        StatusControladorEditavel.Secoes.Clear();
        StatusControladorEditavel.Secoes.AddRange(Enumerable.Range(0, secoes).Select(_ => new StatusSecaoControlador()));
        OnPropertyChanged(string.Empty);
    }

    /// <summary> Grava ParametrosEditaveis e os parametros por secao; Parametros passa a ser o que foi gravado. </summary>
    public async Task<bool> SalvarConfiguracao()
    {
        var aviso = await Bus.Send(new AlterarParametrosControlador(Solicitante, IdentidadeTipoControlador,
            new(ParametrosEditaveis, [.. ParametrosSecaoEditavel]))).ConfigureAwait(false);
        if (aviso != AvisosCadastro.Nenhum)
            return false;
        Parametros = Copia(ParametrosEditaveis);
        OnPropertyChanged(nameof(Parametros));
        return true;
    }

    /// <summary> Checa a eletronica, abre a sessao de trabalho, segue o sensor de posicao e arranca a passagem periodica. </summary>
    public async Task Inicializar(CancellationToken cancellationToken = default)
    {
        Requires.NotNull(DispositivoControlando, nameof(DispositivoControlando));
        SessaoDeTrabalho = await Bus.Send(new CriarSessaoDeTrabalho(Solicitante), cancellationToken).ConfigureAwait(false);
        Configurado = await ChecarConfiguracao(cancellationToken).ConfigureAwait(false);
        await Executar(() => ControladorInicializado(cancellationToken)).ConfigureAwait(false);
        assinaturaPosicao = Bus.RegisterEventHandler<StatusSensorPosicaoAlterado>(NovaPosicao);
        parar = new();
        laco = Laco(TimeSpan.FromMilliseconds(Configuracao.IntervaloControle.Value), parar.Token);
    }

    /// <summary> Para a passagem periodica e o seguimento da posicao, e chama ControladorFinalizado. </summary>
    public async Task Finalizar(CancellationToken cancellationToken = default)
    {
        Parar();
        if (laco is not null)
            await laco.ConfigureAwait(false);
        await Executar(() => ControladorFinalizado(cancellationToken)).ConfigureAwait(false);
    }

    /// <summary> Liga (todas as secoes abertas) ou desliga a aplicacao. </summary>
    public Task AlterarStatus(bool status, CancellationToken cancellationToken = default)
    {
        StatusControladorEditavel.Status = status;
        foreach (var secao in StatusControladorEditavel.Secoes)
            secao.Status = status;
        OnPropertyChanged(nameof(StatusControlador));
        return Task.CompletedTask;
    }

    public Task InicializarMapa(IdentidadeMapa mapa, CancellationToken cancellationToken = default) => Executar(() => InicializarMapaEspecifico(mapa, cancellationToken));

    public Task FinalizarMapa(CancellationToken cancellationToken = default) => Executar(() => FinalizarMapaEspecifico(cancellationToken));

    public void Dispose()
    {
        Dispose(true);
        GC.SuppressFinalize(this);
    }

    protected virtual void Dispose(bool disposing) => Parar();

    protected virtual Task ControladorInicializado(CancellationToken cancellationToken) => Task.CompletedTask;

    protected virtual Task ControladorFinalizado(CancellationToken cancellationToken) => Task.CompletedTask;

    protected virtual Task Controlando() => Task.CompletedTask;

    protected virtual Task ChecandoAlarmes() => Task.CompletedTask;

    protected virtual Task TrocouPosicao(CancellationToken cancellationToken) => Task.CompletedTask;

    protected virtual Task ConfiguracaoEletronicaControladorAlterada() => Task.CompletedTask;

    protected abstract Task InicializarMapaEspecifico(IdentidadeMapa mapa, CancellationToken cancellationToken);

    protected abstract Task FinalizarMapaEspecifico(CancellationToken cancellationToken);

    protected UtmZoneRelative ZonaUtm() => new(StatusControladorEditavel.SensorPosicao.Posicao ?? default);

    protected async Task TrocarLayerContinua(IdentidadeMapa mapa, IdentidadeSensor sensor, CancellationToken cancellationToken) =>
        LayerContinua = await Bus.Send(new CriarLayerContinua(mapa, sensor, false), cancellationToken).ConfigureAwait(false);

    protected async Task TrocarLayerContinuaResumida(IdentidadeMapa mapa, IdentidadeSensor sensor, CancellationToken cancellationToken) =>
        LayerContinuaResumida = await Bus.Send(new CriarLayerContinua(mapa, sensor, true), cancellationToken).ConfigureAwait(false);

    /// <summary> Grava a sessao de trabalho no cadastro. </summary>
    protected Task AlterarSessaoDeTrabalho(bool forcar) => SessaoDeTrabalho is null ? Task.CompletedTask : Bus.Send(new AlterarSessaoDeTrabalho(SessaoDeTrabalho));

    protected ApontamentoAlarmeResumido CriarAlarmeResumido(IdentidadeAlarme identidadeAlarme) =>
        new(new(DispositivoAplicando.Identidade, identidadeAlarme, StatusControlador.DataHora), SessaoDeTrabalho!.Identidade, StatusControlador.SensorPosicao.Posicao, new Second(0), 0f);

    /// <summary> Regista no cadastro uma entrada aberta; null se o cadastro nao a guardou. </summary>
    protected async Task<ApontamentoAlarmeResumido?> CadastarAlarmeResumido(IdentidadeAlarme identidadeAlarme)
    {
        var alarme = CriarAlarmeResumido(identidadeAlarme);
        return await ServicoApontamentoAlarmeResumido.Cadastrar(Bus, Solicitante, alarme).ConfigureAwait(false) ? alarme : null;
    }

    /// <summary> Encerra no cadastro a entrada, com a sua duracao. </summary>
    protected Task<bool> DescadastarAlarmeResumido(ApontamentoAlarmeResumido alarme) => ServicoApontamentoAlarmeResumido.Descadastrar(Bus, Solicitante, alarme);

    private static T Copia<T>(T valor) where T : class => (T)JsonSerializer.Deserialize(JsonSerializer.Serialize(valor, valor.GetType()), valor.GetType())!;

    private void Parar()
    {
        parar?.Cancel();
        assinaturaPosicao?.Dispose();
    }

    private async Task Executar(Func<Task> gancho)
    {
        await vez.WaitAsync().ConfigureAwait(false);
        try
        {
            await gancho().ConfigureAwait(false);
        }
        finally
        {
            vez.Release();
        }
    }

    private async Task Laco(TimeSpan intervalo, CancellationToken cancellationToken)
    {
        using var relogio = new PeriodicTimer(intervalo);
        try
        {
            while (await relogio.WaitForNextTickAsync(cancellationToken).ConfigureAwait(false))
                await Executar(Passagem).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
        }
    }

    /// <summary> Uma passagem; uma falha fica no Trace e a seguinte corre na mesma. </summary>
    private async Task Passagem()
    {
        try
        {
            await Controlando().ConfigureAwait(false);
            await ChecandoAlarmes().ConfigureAwait(false);
        }
        catch (Exception erro)
        {
            Trace.TraceError(erro.ToString());
        }
    }

    private Task NovaPosicao(StatusSensorPosicaoAlterado evento, CancellationToken cancellationToken)
    {
        if (DispositivoControlando is null || evento.IdentidadeComponente != DispositivoControlando.ComponenteTeoricoSensorPosicao.IdentidadeComponente)
            return Task.CompletedTask;
        return Executar(() =>
        {
            var leitura = evento.StatusSensorPosicao;
            var status = StatusControladorEditavel;
            var zona = new UtmZoneRelative(leitura.Posicao ?? default);
            Point2D? anterior = status.SensorPosicao.Posicao?.ToUtm(zona).Value, atual = leitura.Posicao?.ToUtm(zona).Value;
            Second intervalo = status.SensorPosicao.Posicao is null ? new(0) : leitura.DataHora - status.DataHora;
            double percorrido = anterior is { } a && atual is { } b ? a.DistanceTo(b) : 0;
            var larguras = DispositivoControlando.Secoes.Select(s => s.Largura ?? 0).ToArray();
            status.Area = new(status.Status ? percorrido * larguras.Where((_, i) => status.Secoes[i].Status).Sum() : 0);
            status.DataHora = leitura.DataHora;
            status.SensorPosicao.Posicao = leitura.Posicao;
            status.SensorPosicao.Velocidade = leitura.Velocidade;
            Sensores.Velocidade = SensoresFiltrado.Velocidade = SensoresTela.Velocidade = leitura.Velocidade;

            // Abertura de cada secao: o seu centro na barra, perpendicular ao rumo e centrada na posicao.
            if (atual is { } p)
            {
                double rumo = anterior is { } q && percorrido > 0 ? Math.Atan2(p.Y - q.Y, p.X - q.X) : Math.PI / 2, inicio = -larguras.Sum() / 2;
                for (int i = 0; i < larguras.Length; i++, inicio += larguras[i - 1])
                {
                    double lateral = inicio + (larguras[i] / 2);
                    status.Secoes[i].PosicaoAbertura = new(new(p.X + (lateral * Math.Sin(rumo)), p.Y - (lateral * Math.Cos(rumo))));
                }
            }

            SomarTempos(intervalo, leitura.Velocidade);
            return TrocouPosicao(cancellationToken);
        });
    }

    private void SomarTempos(Second intervalo, float velocidade)
    {
        var sessao = SessaoDeTrabalho!;
        if (StatusControladorEditavel.Status)
        {
            trabalhou = true;
            sessao.TempoTrabalhado += intervalo;
            if (DentroDasMetas())
                TempoTrabalhadoMetaOk += intervalo;
        }
        else if (velocidade >= Configuracao.VelocidadeMinima.Value)
        {
            if (trabalhou) sessao.TempoTransladoDuranteTrabalho += intervalo;
            else sessao.TempoTransladoAntesTrabalho += intervalo;
        }
        else if (trabalhou)
            sessao.TempoParadoDuranteTrabalho += intervalo;
        else
            sessao.TempoParadoAntesTrabalho += intervalo;

        PorcentagemQualidade = sessao.TempoTrabalhado.Value > 0 ? TempoTrabalhadoMetaOk.Value / sessao.TempoTrabalhado.Value * 100 : 0;
    }

    /// <summary> Cada sensor com meta (Minimo &lt; Maximo) tem o valor atual entre Minimo e Maximo. </summary>
    private bool DentroDasMetas() => typeof(TMetasSensor).GetProperties().Where(p => p.PropertyType == typeof(MetaSensor)).All(p =>
        p.GetValue(MetasSensor) is not MetaSensor { Minimo: var min, Maximo: var max } || min >= max
        || typeof(TMediaSensor).GetProperty(p.Name)?.GetValue(SensoresEditavel) is not MediaSensor media || (media.Valor >= min && media.Valor <= max));
}
