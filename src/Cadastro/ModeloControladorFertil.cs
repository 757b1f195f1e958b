/*
 * Runs a rate controller for up to three products, P1 to P3, on top of the generic controller
 * base. Each Controlando tick turns per-section target doses into theoretical motor rpm and turns
 * measured rpm back into real dose and percent error. It then averages the enabled sections into
 * the aggregate sensors. Targets come from TrocarComando or, by position, from prescription
 * polygons that CarregarMapaTaxaVariada indexes into one kd-tree per product; the
 * ChecarTaxaVariada methods read these before the dose math. ChecandoAlarmes opens and closes
 * summary alarm records against Parametros, and TrocouPosicao books consumption, tank levels, area
 * and yields into Indicadores.
 */
using Solribex.Framework.Aplicacao.Messaging;
using Solribex.Maquina.Cadastro.ModeloAplicacao.DominioControlador.Controladores;
using Solribex.Maquina.Cadastro.ModeloAplicacao.DominioControlador.CriacaoGeometria;
using Solribex.Maquina.Cadastro.ServicoAplicacao.DominioCapacidade.ModuloBase.Trabalhos.Dados;
using Solribex.Maquina.Cadastro.ServicoAplicacao.DominioControlador.ModuloBase;
using Solribex.Maquina.Cadastro.ServicoAplicacao.DominioControlador.ModuloFertil.Alarmes;
using Solribex.Maquina.Cadastro.ServicoAplicacao.DominioControlador.ModuloFertil.Indicadores;
using Solribex.Maquina.Cadastro.ServicoAplicacao.DominioControlador.ModuloFertil.Sensores;
using Solribex.Maquina.Cadastro.ServicoAplicacao.DominioControlador.ModuloFertil.TiposAplicacao;
using Solribex.Maquina.Cadastro.ServicoAplicacao.DominioControlador.ModuloFertil.TiposControlador;
using Solribex.Maquina.Mensagens.ModuloCapacidade.Trabalhos;
using Solribex.Maquina.Mensagens.ModuloControlador.Alarmes.Dados;
using Solribex.Maquina.Mensagens.ModuloOperacao.ApontamentosAlarmeResumido.Dados;
using Solribex.Maquina.Mensagens.ModuloOperacao.SessoesDeTrabalho.Dados;
using Solribex.Mapa.Mensagens;
using Solribex.Mapa.Mensagens.LayersImutaveis;
using Solribex.Mapa.Mensagens.LayersMutaveis.Dados;
using Solribex.Mapa.Mensagens.Mapas.Dados;
using Solribex.Mathematics.Infraestrutura.KDTree.Constrained.DoublePrecision;
using Solribex.Mathematics.Model.Drawing;
using Solribex.Mathematics.Model.Dimensions;
using Solribex.Mathematics.Model.Dimensions.Area;
using Solribex.Mathematics.Model.Dimensions.Length;
using Solribex.Mathematics.Model.Dimensions.Speed;
using Solribex.Mathematics.Model.Dimensions.Time;
using Solribex.Mathematics.Model.Geographic;
using Solribex.Mathematics.Model.TimeDate;
using Solribex.Maquina.Controladores.ControladorFertil.ModeloApresentacao.Extensions;
using Solribex.Validation;

namespace Solribex.Maquina.Controladores.ControladorFertil.ModeloApresentacao.Cadastro;

public abstract partial class ModeloControladorFertil : ModeloControladorGenerico<MetasSensorFertil, MetasAlarmeFertil, MetasIndicadorFertil,
    MediaSensorFertil, MediaAlarmeFertil, MediaIndicadorFertil, ParametroTipoAplicacaoFertil, IndicadoresFertil, SensoresFertil>
{
    static readonly Second BuscarUltimaSessao = new(604800);
    /// <summary>
    /// Debounce window, compared in milliseconds, for the delayed alarms in ChecandoAlarmes: a
    /// condition must hold longer than this before its alarm is registered, and a clear is measured
    /// against it before the alarm is closed.
    /// </summary>
    static readonly Second AlarmTimer = new(3);
    private IdentidadeMapaLayerMutavel? layerP1, layerP2, layerP3;
    private LegendWithPaint? legendaP1Natural3;
    private LegendWithPaint? legendaP1Natural6;
    private LegendWithPaint? legendaP1Quantil;
    private LegendWithPaint? legendaP1MesmoIntervalo;
    private LegendWithPaint? legendaP1DesvioPadrao;
    private LegendWithPaint? legendaP2Natural3;
    private LegendWithPaint? legendaP2Natural6;
    private LegendWithPaint? legendaP2Quantil;
    private LegendWithPaint? legendaP2MesmoIntervalo;
    private LegendWithPaint? legendaP2DesvioPadrao;
    private LegendWithPaint? legendaP3Natural3;
    private LegendWithPaint? legendaP3Natural6;
    private LegendWithPaint? legendaP3Quantil;
    private LegendWithPaint? legendaP3MesmoIntervalo;
    private LegendWithPaint? legendaP3DesvioPadrao;
    /// <summary>
    /// Set by TrocarComando. While true, Controlando skips the variable-rate lookups and each
    /// ChecarTaxaVariada method returns at once, so manually commanded targets are not replaced by
    /// prescription polygons.
    /// </summary>
    private bool taxaVariadaDesligar;
    /// <summary>
    /// Last theoretical rpm per section for each product, sized by ControladorInicializado.
    /// RpmTeorico methods write them, and TrocouPosicao zeroes them while the controller is off and
    /// publishes entry 0 as the rpm goal.
    /// </summary>
    private float[] rpmTeoricoP1, rpmTeoricoP2, rpmTeoricoP3;
    /// <summary>
    /// Backing value for Atualizando, kept as a long that holds only 0 or 1 so Interlocked can read
    /// and swap it atomically across threads.
    /// </summary>
    private long atualizando;
    /// <summary>
    /// Only the configuration is fixed here. No per-section state exists until
    /// ControladorInicializado allocates the rpm caches, so none of the rpm helpers may run before
    /// that hook.
    /// </summary>
    protected ModeloControladorFertil(Bus bus, SynchronizationContext synchronizationContext) : base(bus, synchronizationContext)
    {
        Configuracao = new ConfiguracaoControlador(new Minute(10), new Second(5), false, new Percent(99), new Metre(0), new Millisecond(100), new KilometrePerHour(0.5f), true, true, false, false, false, 3f, null, null);
    }

    /// <summary>
    /// Casts the base identity value to the product-specific type. A controller whose
    /// IdentidadeTipoControlador holds a different type throws InvalidCastException on access.
    /// </summary>
    public IdentidadeTipoControladorFertil Identidade => (IdentidadeTipoControladorFertil)IdentidadeTipoControlador.Valor;

    /// <summary>
    /// Consumption accumulators are drained by TrocouPosicao, which adds them to the applied
    /// totals, subtracts them from the tanks and then resets them to zero.
    /// </summary>
    float consumidoP1, consumidoP2, consumidoP3, amperP1, amperP2, amperP3;

    /// <summary>
    /// Each setter raises PropertyChanged only when the value changes by exact float equality.
    /// Because NaN never equals itself, assigning NaN notifies on every assignment.
    /// </summary>
    protected float ConsumidoP1 { get => consumidoP1; set { if (consumidoP1 == value) return; consumidoP1 = value; OnPropertyChanged(); } }
    protected float ConsumidoP2 { get => consumidoP2; set { if (consumidoP2 == value) return; consumidoP2 = value; OnPropertyChanged(); } }
    protected float ConsumidoP3 { get => consumidoP3; set { if (consumidoP3 == value) return; consumidoP3 = value; OnPropertyChanged(); } }

    protected float AmperP1 { get => amperP1; set { if (amperP1 == value) return; amperP1 = value; OnPropertyChanged(); } }
    protected float AmperP2 { get => amperP2; set { if (amperP2 == value) return; amperP2 = value; OnPropertyChanged(); } }
    protected float AmperP3 { get => amperP3; set { if (amperP3 == value) return; amperP3 = value; OnPropertyChanged(); } }

    TreeNode2D<ShapePoligono>? kdTreeP1;
    TreeNode2D<ShapePoligono>? kdTreeP2;
    TreeNode2D<ShapePoligono>? kdTreeP3;

    /// <summary>
    /// The setters are private, so only CarregarMapaTaxaVariada replaces a tree. A null tree means
    /// no prescription for that product: its lookup is skipped, and TrocouPosicao estimates the
    /// total from the fixed target instead.
    /// </summary>
    protected TreeNode2D<ShapePoligono>? KdTreeP1 { get => kdTreeP1; private set { if (Equals(kdTreeP1, value)) return; kdTreeP1 = value; OnPropertyChanged(); } }
    protected TreeNode2D<ShapePoligono>? KdTreeP2 { get => kdTreeP2; private set { if (Equals(kdTreeP2, value)) return; kdTreeP2 = value; OnPropertyChanged(); } }
    protected TreeNode2D<ShapePoligono>? KdTreeP3 { get => kdTreeP3; private set { if (Equals(kdTreeP3, value)) return; kdTreeP3 = value; OnPropertyChanged(); } }

    private bool Atualizando
    {
        // Interlocked.Read gives an atomic 64-bit read even on 32-bit runtimes, where a plain long
        // read could be torn.
        get => Interlocked.Read(in atualizando) == 1;
        set
        {
            // The early return keeps notifications to real transitions. Convert.ToInt64 maps true
            // to 1 and false to 0, which is the encoding the getter compares against.
            if (Atualizando == value) return;
            Interlocked.Exchange(ref atualizando, Convert.ToInt64(value));
            OnPropertyChanged();
        }
    }

    /// <summary>
    /// A raised alarm is the record returned by CadastarAlarmeResumido and stays non-null while
    /// open. Each Temp partner is a local timer record: it measures how long a condition has held
    /// before raising, or how long it has been clear before closing.
    /// </summary>
    private ApontamentoAlarmeResumido? alarmeTanque, alarmeRpmMaximo, alarmeRpmMinimo, alarmeMotorParado,
        alarmeValvulaNaoFecha, alarmeMotorSemComunicacao, alarmeBobinaDesconectada, alarmeDoseForaDaMeta,
        alarmeProfundidadeForaDaMeta, alarmePerdaSinalGps, alarmeMudaSolucaoGps, alarmeBancoDados,
        alarmeRpmMaximoTemp, alarmeRpmMinimoTemp, alarmeValvulaNaoFechaTemp, alarmeDoseForaDaMetaTemp, alarmeProfundidadeForaDaMetaTemp;

    /// <summary>
    /// Troca os sensores teoricos
    /// </summary>
    public void TrocarComando(float dose1, float dose2 = 0, float dose3 = 0, bool desligarTaxaVariada = false)
    {
        // The flag is stored first. Any call that omits it turns variable rate back on, and on the
        // next Controlando tick the polygon lookups may overwrite the doses set below wherever a
        // kd-tree exists.
        taxaVariadaDesligar = desligarTaxaVariada;

        // Targets are written to the raw, aggregate-editable and per-section sensor sets so every
        // consumer sees the same command. dose2 and dose3 default to 0, so a one-product call
        // zeroes P2 and P3.
        Sensores.DoseTeoricaP1 = dose1;
        Sensores.DoseTeoricaP2 = dose2;
        Sensores.DoseTeoricaP3 = dose3;
        SensoresEditavel.DoseTeoricaP1.Atualizar(dose1);
        SensoresEditavel.DoseTeoricaP2.Atualizar(dose2);
        SensoresEditavel.DoseTeoricaP3.Atualizar(dose3);

        // The loop is bounded by the device section count, so both section sensor lists must hold
        // at least that many entries. Switched-off sections get the dose too; RpmTeorico methods
        // return 0 for them anyway.
        for (var i = 0; i < DispositivoControlando.Secoes.Count; i++)
        {
            SensoresSecao[i].DoseTeoricaP1 = dose1;
            SensoresSecao[i].DoseTeoricaP2 = dose2;
            SensoresSecao[i].DoseTeoricaP3 = dose3;

            SensoresSecaoEditavel[i].DoseTeoricaP1 = dose1;
            SensoresSecaoEditavel[i].DoseTeoricaP2 = dose2;
            SensoresSecaoEditavel[i].DoseTeoricaP3 = dose3;
        }
    }

    /// <summary>
    /// Sets tank levels, logs the refill as a summary alarm event and then changes the work
    /// session, in that order.
    /// </summary>
    public async Task AbastecerTanque(float? nivelTanque1, float? nivelTanque2 = 0, float? nivelTanque3 = 0)
    {
        // A null level leaves that tank as it is. nivelTanque2 and nivelTanque3 default to 0
        // rather than null, so a call with one argument sets tanks 2 and 3 to 0; pass null
        // explicitly to keep them.
        if (nivelTanque1.HasValue)
        {
            Indicadores.NivelTanqueP1 = nivelTanque1.Value;
        }
        if (nivelTanque2.HasValue)
        {
            Indicadores.NivelTanqueP2 = nivelTanque2.Value;
        }
        if (nivelTanque3.HasValue)
        {
            Indicadores.NivelTanqueP3 = nivelTanque3.Value;
        }

        // The refill event is stamped with the controller's current time, position and session
        // identity, with zero duration and value 0.
        ApontamentoAlarmeResumido alarme = new(new(DispositivoAplicando.Identidade, FabricaIdentidadeAlarmeFertil.SistemaAbastecido, StatusControlador.DataHora), SessaoDeTrabalho.Identidade, StatusControlador.SensorPosicao.Posicao, new Second(0), 0f);
        // The record already holds the session identity captured above, so it is registered under
        // the session that was active before AlterarSessaoDeTrabalho runs.
        await Solribex.Maquina.Cadastro.ServicoAplicacao.DominioOperacao.ApontamentosAlarmeResumido.ServicoApontamentoAlarmeResumido.Cadastrar(Bus, DispositivoAplicando.Identidade.IdentidadeDispositivo, alarme).WithSync();
        AlterarSessaoDeTrabalho(true);
    }

    /// <summary>
    /// Prepares the map for this controller type: the P1 dose-error layers first, then the
    /// prescription layers and kd-trees.
    /// </summary>
    protected override async Task InicializarMapaEspecifico(IdentidadeMapa mapaIdentidade, CancellationToken cancellationToken)
    {
        // The continuous layer must be switched first, because the next send dereferences
        // LayerContinua with the null-forgiving operator.
        await TrocarLayerContinua(mapaIdentidade, FabricaIdentidadeSensorFertil.ErroDaDoseP1, cancellationToken).WithSync();

        // One standard-deviation legend saturated between 0 and 5 is sent to both the full and the
        // summarised dose-error layers, so both colour equal values alike.
        LegendaDesvioPadrao legendaDesvioPadrao = new(minSat: 0f, maxSat: 5F);
        await Bus.Send(new AlterarLegendaImutavel(LayerContinua!, legendaDesvioPadrao), cancellationToken).WithSync();

        await TrocarLayerContinuaResumida(mapaIdentidade, FabricaIdentidadeSensorFertil.ErroDaDoseP1, cancellationToken).WithSync();
        await Bus.Send(new AlterarLegendaImutavel(LayerContinuaResumida!, legendaDesvioPadrao), cancellationToken).WithSync();

        // carrega o mapa de taxa variada na janela do mapa
        await CarregarMapaTaxaVariada(mapaIdentidade, cancellationToken).WithSync();
    }

    /// <summary>
    /// Nothing map-specific is torn down here. The kd-trees and layer fields stay until the next
    /// CarregarMapaTaxaVariada replaces them.
    /// </summary>
    protected override Task FinalizarMapaEspecifico(CancellationToken cancellationToken)
    {
        return Task.CompletedTask;
    }

    protected override async Task ControladorInicializado(CancellationToken cancellationToken)
    {
        // The arrays are sized to the current section count before the base hook runs. RpmTeorico
        // methods index them by section and TrocouPosicao reads entry 0, so a section index at or
        // past this count would throw.
        rpmTeoricoP1 = new float[DispositivoControlando.Secoes.Count];
        rpmTeoricoP2 = new float[DispositivoControlando.Secoes.Count];
        rpmTeoricoP3 = new float[DispositivoControlando.Secoes.Count];
        await base.ControladorInicializado(cancellationToken);
    }

    protected override Task ControladorFinalizado(CancellationToken cancellationToken)
    {
        return base.ControladorFinalizado(cancellationToken);
    }

    /// <summary>
    /// Returns the section's theoretical P1 rpm and caches it for TrocouPosicao; Controlando calls
    /// it only for enabled sections.
    /// </summary>
    protected float RpmTeoricoP1(byte secao)
    {
        // Returns 0 for a switched-off controller or section without touching the cache, so the
        // entry keeps its last value until TrocouPosicao zeroes it. The nullable dose, width and
        // calibration are force-unwrapped and throw if unset.
        if (!StatusControladorEditavel.Status || !StatusControladorEditavel.Secoes[secao].Status) return 0;
        // Example: target 200, width 5 and calibration 0.5 at a filtered speed of 7.2 give 24 rpm
        // through RpmTeoricoInterno.
        rpmTeoricoP1[secao] = RpmTeoricoInterno(SensoresSecaoEditavel[secao].DoseTeoricaP1!.Value, DispositivoControlando.Secoes[secao].Largura!.Value, ParametrosSecaoEditavel[secao].CalibracaoP1!.Value);
        return rpmTeoricoP1[secao];
    }

    protected float RpmTeoricoP2(byte secao)
    {
        if (!StatusControladorEditavel.Status || !StatusControladorEditavel.Secoes[secao].Status) return 0;
        // Same rule as P1, using the P2 target and the section's P2 calibration.
        rpmTeoricoP2[secao] = RpmTeoricoInterno(SensoresSecaoEditavel[secao].DoseTeoricaP2!.Value, DispositivoControlando.Secoes[secao].Largura!.Value, ParametrosSecaoEditavel[secao].CalibracaoP2!.Value);
        return rpmTeoricoP2[secao];
    }

    protected float RpmTeoricoP3(byte secao)
    {
        if (!StatusControladorEditavel.Status || !StatusControladorEditavel.Secoes[secao].Status) return 0;
        // Same rule as P1, using the P3 target and the section's P3 calibration.
        rpmTeoricoP3[secao] = RpmTeoricoInterno(SensoresSecaoEditavel[secao].DoseTeoricaP3!.Value, DispositivoControlando.Secoes[secao].Largura!.Value, ParametrosSecaoEditavel[secao].CalibracaoP3!.Value);
        return rpmTeoricoP3[secao];
    }

    /// <summary>
    /// Per-tick control pass: refresh targets from the prescription, derive section doses and
    /// errors, then fold the sections into the aggregate sensors and the history line.
    /// </summary>
    protected override Task Controlando()
    {
        // The variable-rate lookups run first, so the per-section targets used in the dose and
        // error math below already reflect the current position.
        if (!taxaVariadaDesligar)
        {
            ChecarTaxaVariadaP1();
            ChecarTaxaVariadaP2();
            ChecarTaxaVariadaP3();
        }

        // Verifica a média das seções (antes de otimizar)
        SensoresMediaSecoes.Resetar();
        // The accumulators were just reset, so each tick averages only this pass. Velocity is
        // averaged over every section, while dose, rpm, error and depth are averaged only over
        // sections that are on while the controller is on.
        for (var i = 0; i < DispositivoControlando.Secoes.Count; i++)
        {
            // Every section takes the controller's single position speed. Real doses come from
            // measured rpm through CalculoDose, which returns 0 at near-zero speed or zero width.
            SensoresSecaoEditavel[i].Velocidade = StatusControladorEditavel.SensorPosicao.Velocidade.Value;
            SensoresSecaoEditavel[i].DoseRealP1 = CalculoDose(SensoresSecaoEditavel[i].RpmRealP1!.Value, DispositivoControlando.Secoes[i].Largura!.Value, ParametrosSecaoEditavel[i].CalibracaoP1!.Value);
            SensoresSecaoEditavel[i].DoseRealP2 = CalculoDose(SensoresSecaoEditavel[i].RpmRealP2!.Value, DispositivoControlando.Secoes[i].Largura!.Value, ParametrosSecaoEditavel[i].CalibracaoP2!.Value);
            SensoresSecaoEditavel[i].DoseRealP3 = CalculoDose(SensoresSecaoEditavel[i].RpmRealP3!.Value, DispositivoControlando.Secoes[i].Largura!.Value, ParametrosSecaoEditavel[i].CalibracaoP3!.Value);

            // Percent error against the section target. Example: target 200, real 180 gives -10.
            // It is forced to 0 when the aggregate or the section target is 0.
            SensoresSecaoEditavel[i].ErroDaDoseP1 = SensoresEditavel.DoseTeoricaP1.Valor != 0 && SensoresSecaoEditavel[i].DoseTeoricaP1 != 0 ? ((SensoresSecaoEditavel[i].DoseRealP1 - SensoresSecaoEditavel[i].DoseTeoricaP1) / SensoresSecaoEditavel[i].DoseTeoricaP1) * 100f : 0;
            SensoresSecaoEditavel[i].ErroDaDoseP2 = SensoresEditavel.DoseTeoricaP2.Valor != 0 && SensoresSecaoEditavel[i].DoseTeoricaP2 != 0 ? ((SensoresSecaoEditavel[i].DoseRealP2 - SensoresSecaoEditavel[i].DoseTeoricaP2) / SensoresSecaoEditavel[i].DoseTeoricaP2) * 100f : 0;
            SensoresSecaoEditavel[i].ErroDaDoseP3 = SensoresEditavel.DoseTeoricaP3.Valor != 0 && SensoresSecaoEditavel[i].DoseTeoricaP3 != 0 ? ((SensoresSecaoEditavel[i].DoseRealP3 - SensoresSecaoEditavel[i].DoseTeoricaP3) / SensoresSecaoEditavel[i].DoseTeoricaP3) * 100f : 0;

            // Depth is copied from the aggregate value, so every section reports the same depth.
            SensoresSecaoEditavel[i].SensorProfundidade = SensoresEditavel.SensorProfundidade.Valor;
            SensoresSecaoEditavel[i].SensorAduboP1 = Sensores.Velocidade.Value;
            SensoresSecaoEditavel[i].SensorAduboP2 = SensoresFiltrado.Velocidade.Value;
            SensoresSecaoEditavel[i].SensorAduboP3 = SensoresTela.Velocidade.Value;

            SensoresMediaSecoes.Velocidade.Atualizar(SensoresSecaoEditavel[i].Velocidade!.Value);

            if (StatusControladorEditavel.Secoes[i].Status && StatusControladorEditavel.Status)
            {
                SensoresMediaSecoes.DoseTeoricaP1.Atualizar(SensoresSecaoEditavel[i].DoseTeoricaP1!.Value);
                SensoresMediaSecoes.DoseRealP1.Atualizar(SensoresSecaoEditavel[i].DoseRealP1!.Value);
                SensoresMediaSecoes.ErroDaDoseP1.Atualizar(SensoresSecaoEditavel[i].ErroDaDoseP1!.Value);
                SensoresMediaSecoes.RpmRealP1.Atualizar(SensoresSecaoEditavel[i].RpmRealP1!.Value);
                // This call is what refreshes the rpmTeoricoP1 cache each tick; the same holds for
                // P2 and P3 below.
                SensoresMediaSecoes.RpmTeoricoP1.Atualizar(RpmTeoricoP1((byte)i));
                SensoresMediaSecoes.SensorAduboP1.Atualizar(SensoresSecaoEditavel[i].SensorAduboP1!.Value);

                SensoresMediaSecoes.DoseTeoricaP2.Atualizar(SensoresSecaoEditavel[i].DoseTeoricaP2!.Value);
                SensoresMediaSecoes.DoseRealP2.Atualizar(SensoresSecaoEditavel[i].DoseRealP2!.Value);
                SensoresMediaSecoes.ErroDaDoseP2.Atualizar(SensoresSecaoEditavel[i].ErroDaDoseP2!.Value);
                SensoresMediaSecoes.RpmRealP2.Atualizar(SensoresSecaoEditavel[i].RpmRealP2!.Value);
                SensoresMediaSecoes.RpmTeoricoP2.Atualizar(RpmTeoricoP2((byte)i));
                SensoresMediaSecoes.SensorAduboP2.Atualizar(SensoresSecaoEditavel[i].SensorAduboP2!.Value);

                SensoresMediaSecoes.DoseTeoricaP3.Atualizar(SensoresSecaoEditavel[i].DoseTeoricaP3!.Value);
                SensoresMediaSecoes.DoseRealP3.Atualizar(SensoresSecaoEditavel[i].DoseRealP3!.Value);
                SensoresMediaSecoes.ErroDaDoseP3.Atualizar(SensoresSecaoEditavel[i].ErroDaDoseP3!.Value);
                SensoresMediaSecoes.RpmRealP3.Atualizar(SensoresSecaoEditavel[i].RpmRealP3!.Value);
                SensoresMediaSecoes.RpmTeoricoP3.Atualizar(RpmTeoricoP3((byte)i));
                SensoresMediaSecoes.SensorAduboP3.Atualizar(SensoresSecaoEditavel[i].SensorAduboP3!.Value);

                SensoresMediaSecoes.SensorProfundidade.Atualizar(SensoresSecaoEditavel[i].SensorProfundidade!.Value);
            }
        }

        // The aggregate targets written here replace the values the ChecarTaxaVariada methods set
        // earlier in the tick with the mean of the enabled sections' targets.
        SensoresEditavel.Velocidade.Atualizar(SensoresMediaSecoes.Velocidade.Media);

        SensoresEditavel.DoseTeoricaP1.Atualizar(SensoresMediaSecoes.DoseTeoricaP1.Media, StatusControladorEditavel.Status);
        SensoresEditavel.DoseRealP1.Atualizar(SensoresMediaSecoes.DoseRealP1.Media, StatusControladorEditavel.Status);
        SensoresEditavel.ErroDaDoseP1.Atualizar(SensoresMediaSecoes.ErroDaDoseP1.Media, StatusControladorEditavel.Status);
        SensoresEditavel.RpmRealP1.Atualizar(SensoresMediaSecoes.RpmRealP1.Media, StatusControladorEditavel.Status);
        SensoresEditavel.RpmTeoricoP1.Atualizar(SensoresMediaSecoes.RpmTeoricoP1.Media, StatusControladorEditavel.Status);
        SensoresEditavel.SensorAduboP1.Atualizar(SensoresMediaSecoes.SensorAduboP1.Media, StatusControladorEditavel.Status);

        SensoresEditavel.DoseTeoricaP2.Atualizar(SensoresMediaSecoes.DoseTeoricaP2.Media, StatusControladorEditavel.Status);
        SensoresEditavel.DoseRealP2.Atualizar(SensoresMediaSecoes.DoseRealP2.Media, StatusControladorEditavel.Status);
        SensoresEditavel.ErroDaDoseP2.Atualizar(SensoresMediaSecoes.ErroDaDoseP2.Media, StatusControladorEditavel.Status);
        SensoresEditavel.RpmRealP2.Atualizar(SensoresMediaSecoes.RpmRealP2.Media, StatusControladorEditavel.Status);
        SensoresEditavel.RpmTeoricoP2.Atualizar(SensoresMediaSecoes.RpmTeoricoP2.Media, StatusControladorEditavel.Status);
        SensoresEditavel.SensorAduboP2.Atualizar(SensoresMediaSecoes.SensorAduboP2.Media, StatusControladorEditavel.Status);

        SensoresEditavel.DoseTeoricaP3.Atualizar(SensoresMediaSecoes.DoseTeoricaP3.Media, StatusControladorEditavel.Status);
        SensoresEditavel.DoseRealP3.Atualizar(SensoresMediaSecoes.DoseRealP3.Media, StatusControladorEditavel.Status);
        SensoresEditavel.ErroDaDoseP3.Atualizar(SensoresMediaSecoes.ErroDaDoseP3.Media, StatusControladorEditavel.Status);
        SensoresEditavel.RpmRealP3.Atualizar(SensoresMediaSecoes.RpmRealP3.Media, StatusControladorEditavel.Status);
        SensoresEditavel.RpmTeoricoP3.Atualizar(SensoresMediaSecoes.RpmTeoricoP3.Media, StatusControladorEditavel.Status);
        SensoresEditavel.SensorAduboP3.Atualizar(SensoresMediaSecoes.SensorAduboP3.Media, StatusControladorEditavel.Status);

        SensoresEditavel.SensorProfundidade.Atualizar(SensoresMediaSecoes.SensorProfundidade.Media, StatusControladorEditavel.Status);

        // One history row is added per tick, and only while the controller is on.
        if (StatusControladorEditavel.Status) SensoresEditavelLinha.AdicionarValor(SensoresEditavel);

        return Task.CompletedTask;
    }

    /// <summary>
    /// Evaluates every alarm condition against the aggregates and Parametros, opening or closing
    /// summary records. Nothing here runs while the controller is off, so open alarms stay open and
    /// their durations are not refreshed then.
    /// </summary>
    protected override async Task ChecandoAlarmes()
    {
        if (StatusControladorEditavel.Status)
        {
            // perda do sinal do gps
            if (Sensores.SolucaoGps.HasValue)
            {
                // GPS counts as lost when the last reception is older than TempoPerdaGps seconds
                // or the message is flagged corrupt. A null TempoPerdaGps gives a 0 ms limit, so
                // any delay counts. Example: a 2 s limit with the last fix 2.5 s ago raises the
                // alarm on this tick, with no debounce.
                if (DateTime.UtcNow.Subtract(Sensores.SolucaoGps.Value.DataHoraUltimoRecebimento).TotalMilliseconds > (Parametros.TempoPerdaGps ?? 0) * 1000f || Sensores.SolucaoGps.Value.MensagemCorrompida)
                {
                    if (alarmePerdaSinalGps == null) alarmePerdaSinalGps = await CadastarAlarmeResumido(FabricaIdentidadeAlarmeFertil.PerdaSinalGps);
                }
                else
                {
                    if (alarmePerdaSinalGps != null)
                    {
                        // The final duration is stamped before the record leaves the field; after
                        // the close nothing updates it.
                        alarmePerdaSinalGps.Duracao = StatusControlador.DataHora - alarmePerdaSinalGps.Identidade.DataHora;
                        var temp = alarmePerdaSinalGps;
                        alarmePerdaSinalGps = null;
                        await DescadastarAlarmeResumido(temp);
                    }
                }
            }

            // mudança da solucao do gps
            if (Sensores.SolucaoGps.HasValue)
            {
                // The alarm holds while the reported solution differs from the reference and is
                // not 5. Texto is rewritten every tick with the enum name of the current solution,
                // and Enum.GetName returns null for a value outside TipoSolucaoGps.
                if (Sensores.SolucaoGps.Value.Solucao != (int)Sensores.SolucaoGps.Value.SolucaoReferencia && Sensores.SolucaoGps.Value.Solucao != 5)
                {
                    if (alarmeMudaSolucaoGps == null) alarmeMudaSolucaoGps = await CadastarAlarmeResumido(FabricaIdentidadeAlarmeFertil.MudouSolucaoGps);
                    if (alarmeMudaSolucaoGps != null) alarmeMudaSolucaoGps.Texto = Enum.GetName(typeof(TipoSolucaoGps), Sensores.SolucaoGps.Value.Solucao);
                }
                else
                {
                    if (alarmeMudaSolucaoGps != null)
                    {
                        alarmeMudaSolucaoGps.Duracao = StatusControlador.DataHora - alarmeMudaSolucaoGps.Identidade.DataHora;
                        var temp = alarmeMudaSolucaoGps;
                        alarmeMudaSolucaoGps = null;
                        await DescadastarAlarmeResumido(temp);
                    }
                }
            }

            // A null PortaHardwareAlarmes counts as false, so these checks run. When it is true
            // they are skipped, and any rpm, motor or coil alarm already open stays open while its
            // duration keeps being refreshed at the end.
            if (!(Sensores.PortaHardwareAlarmes ?? false))
            {
                // alarme de rpm maxima
                if ((Parametros.RpmMotorMaximo != null && Parametros.RpmMotorMaximo != 0) && ((SensoresEditavel.RpmRealP1.Valor > (Parametros.RpmMotorMaximo ?? 0) || SensoresEditavel.RpmRealP2.Valor > (Parametros.RpmMotorMaximo ?? 0) || SensoresEditavel.RpmRealP3.Valor > (Parametros.RpmMotorMaximo ?? 0)) && SensoresEditavel.RpmRealP1.Valor >= (Parametros.RpmMotorTrabalhando ?? 0)))
                {
                    // Reached when a non-zero maximum is set, some product turns above it, and P1
                    // is at least at RpmMotorTrabalhando (null counts as 0). Example: with a
                    // maximum of 150 and a working rpm of 20, P2 at 160 qualifies when P1 is at
                    // 30, but not when P1 is at 10, since the gate looks only at P1.
                    if (alarmeRpmMaximo == null)
                    {
                        // The pending timer is created once with zero duration (DataHora minus
                        // itself) and keeps its start stamp across ticks. The alarm is registered
                        // only after that start is more than 3 000 ms old. Example: first seen at
                        // 10.0 s, the timer reads 2 000 ms at 12.0 s and 3 500 ms at 13.5 s, when
                        // the alarm is raised.
                        alarmeRpmMaximoTemp ??= new(new(DispositivoAplicando.Identidade, FabricaIdentidadeAlarmeFertil.RpmMaximo, StatusControlador.DataHora), SessaoDeTrabalho.Identidade, StatusControlador.SensorPosicao.Posicao, StatusControlador.DataHora - StatusControlador.DataHora, 0f);
                        alarmeRpmMaximoTemp.Duracao = StatusControlador.DataHora - alarmeRpmMaximoTemp.Identidade.DataHora;
                        if (alarmeRpmMaximoTemp.Duracao.GetValueOrDefault().InMilliseconds > AlarmTimer.InMilliseconds)
                        {
                            alarmeRpmMaximo = await CadastarAlarmeResumido(FabricaIdentidadeAlarmeFertil.RpmMaximo);
                            alarmeRpmMaximoTemp = null;
                        }
                    }
                }
                else
                {
                    if (alarmeRpmMaximo != null)
                    {
                        // Clearing is delayed too. A pending record stamped at the first clear
                        // tick accumulates, and the alarm closes once the clear time plus the open
                        // alarm's own elapsed time exceeds 3 000 ms in absolute value. Once that
                        // elapsed time alone passes 3 000 ms, the first clear tick closes it.
                        alarmeRpmMaximo.Duracao = StatusControlador.DataHora - alarmeRpmMaximo.Identidade.DataHora;

                        alarmeRpmMaximoTemp ??= CriarAlarmeResumido(FabricaIdentidadeAlarmeFertil.RpmMaximo);
                        alarmeRpmMaximoTemp.Duracao = StatusControlador.DataHora - alarmeRpmMaximoTemp.Identidade.DataHora;

                        if (Math.Abs((alarmeRpmMaximoTemp.Duracao.GetValueOrDefault() + alarmeRpmMaximo.Duracao.GetValueOrDefault()).InMilliseconds) > AlarmTimer.InMilliseconds)
                        {
                            var temp = alarmeRpmMaximo;
                            alarmeRpmMaximo = null;
                            alarmeRpmMaximoTemp = null;
                            await DescadastarAlarmeResumido(temp);
                        }
                    }
                    else
                    {
                        // The condition cleared before the alarm was raised, so the pending start
                        // is dropped and the next occurrence must again hold a full 3 000 ms.
                        alarmeRpmMaximoTemp = null;
                    }
                }

                // alarme de rpm minima
                if ((Parametros.RpmMotorMinimo != null && Parametros.RpmMotorMinimo != 0) && (((SensoresEditavel.RpmRealP1.Valor > 0 && SensoresEditavel.RpmRealP1.Valor < (Parametros.RpmMotorMinimo ?? 0)) || (SensoresEditavel.RpmRealP2.Valor > 0 && SensoresEditavel.RpmRealP2.Valor < (Parametros.RpmMotorMinimo ?? 0)) || (SensoresEditavel.RpmRealP3.Valor > 0 && SensoresEditavel.RpmRealP3.Valor < (Parametros.RpmMotorMinimo ?? 0))) && SensoresEditavel.RpmRealP1.Valor >= (Parametros.RpmMotorTrabalhando ?? 0)))
                {
                    // Reached when a minimum is configured and some product turns above 0 but
                    // below it while P1 is at least at working rpm. A product at exactly 0 rpm
                    // never counts here. Example: with a minimum of 40 and a working rpm of 20, P1
                    // at 35 raises it and P3 at 0 does not.
                    if (alarmeRpmMinimo == null)
                    {
                        alarmeRpmMinimoTemp ??= new(new(DispositivoAplicando.Identidade, FabricaIdentidadeAlarmeFertil.RpmMinimo, StatusControlador.DataHora), SessaoDeTrabalho.Identidade, StatusControlador.SensorPosicao.Posicao, StatusControlador.DataHora - StatusControlador.DataHora, 0f);
                        alarmeRpmMinimoTemp.Duracao = StatusControlador.DataHora - alarmeRpmMinimoTemp.Identidade.DataHora;
                        if (alarmeRpmMinimoTemp.Duracao.GetValueOrDefault().InMilliseconds > AlarmTimer.InMilliseconds)
                        {
                            alarmeRpmMinimo = await CadastarAlarmeResumido(FabricaIdentidadeAlarmeFertil.RpmMinimo);
                            alarmeRpmMinimoTemp = null;
                        }
                    }
                }
                else
                {
                    if (alarmeRpmMinimo != null)
                    {
                        alarmeRpmMinimo.Duracao = StatusControlador.DataHora - alarmeRpmMinimo.Identidade.DataHora;

                        alarmeRpmMinimoTemp ??= CriarAlarmeResumido(FabricaIdentidadeAlarmeFertil.RpmMinimo);
                        alarmeRpmMinimoTemp.Duracao = StatusControlador.DataHora - alarmeRpmMinimoTemp.Identidade.DataHora;
                        if (Math.Abs((alarmeRpmMinimoTemp.Duracao.GetValueOrDefault() + alarmeRpmMinimo.Duracao.GetValueOrDefault()).InMilliseconds) > AlarmTimer.InMilliseconds)
                        {
                            var temp = alarmeRpmMinimo;
                            alarmeRpmMinimo = null;
                            alarmeRpmMinimoTemp = null;
                            await DescadastarAlarmeResumido(temp);
                        }
                    }
                    else
                    {
                        alarmeRpmMinimoTemp = null;
                    }
                }
                // alarme motor parado
                if ((SensoresEditavel.RpmRealP1.Valor == 0 && SensoresEditavel.RpmRealP2.Valor == 0 && SensoresEditavel.RpmRealP3.Valor == 0) && SensoresEditavel.RpmTeoricoP1.Valor >= (Parametros.RpmMotorTrabalhando ?? 0))
                {
                    // Raised at once, with no debounce, when all three measured rpm are exactly 0
                    // while P1's theoretical rpm is at least the working rpm. With
                    // RpmMotorTrabalhando null the limit is 0, so any full stop qualifies.
                    if (alarmeMotorParado == null)
                    {
                        alarmeMotorParado = await CadastarAlarmeResumido(FabricaIdentidadeAlarmeFertil.MotorParado);
                    }
                }
                else
                {
                    if (alarmeMotorParado != null)
                    {
                        alarmeMotorParado.Duracao = StatusControlador.DataHora - alarmeMotorParado.Identidade.DataHora;
                        var temp = alarmeMotorParado;
                        alarmeMotorParado = null;
                        await DescadastarAlarmeResumido(temp);
                    }
                }
                // alarme de bobina desconectada
                if ((DispositivoControlando.Secoes.Any() && (Sensores.Fusivel![0] || Sensores.Bobinas![0])) ||
                    (DispositivoControlando.Secoes.Count >= 2 && (Sensores.Fusivel![1] || Sensores.Bobinas![1])) ||
                    (DispositivoControlando.Secoes.Count >= 3 && (Sensores.Fusivel![2] || Sensores.Bobinas![2])))
                {
                    // Fuse and coil flags are checked for at most the first three sections, each
                    // only if the device has that many. Any set flag raises the alarm at once, and
                    // it closes on the first tick with none set. Both arrays are force-unwrapped
                    // and need an entry for each checked section.
                    if (alarmeBobinaDesconectada == null)
                    {
                        alarmeBobinaDesconectada = await CadastarAlarmeResumido(FabricaIdentidadeAlarmeFertil.Bobina);
                    }
                }
                else
                {
                    if (alarmeBobinaDesconectada != null)
                    {
                        alarmeBobinaDesconectada.Duracao = StatusControlador.DataHora - alarmeBobinaDesconectada.Identidade.DataHora;
                        var temp = alarmeBobinaDesconectada;
                        alarmeBobinaDesconectada = null;
                        await DescadastarAlarmeResumido(temp);
                    }
                }
            }

            // alarme de valvula nao fecha
            if ((SensoresEditavel.DoseTeoricaP1.Valor == 0 && SensoresEditavel.DoseRealP1.Valor > (Parametros.DoseVariacaoMaxima / 1000) * 2)
                || (SensoresEditavel.DoseTeoricaP2.Valor == 0 && SensoresEditavel.DoseRealP2.Valor > (Parametros.DoseVariacaoMaxima / 1000) * 2)
                || (SensoresEditavel.DoseTeoricaP3.Valor == 0 && SensoresEditavel.DoseRealP3.Valor > (Parametros.DoseVariacaoMaxima / 1000) * 2))
            {
                // Raised when a product's aggregate target is 0 but its real dose exceeds twice
                // DoseVariacaoMaxima divided by 1000. Example: DoseVariacaoMaxima 50 gives a limit
                // of 0.1, so a real dose of 0.3 against target 0 starts the 3 000 ms pending
                // timer.
                if (alarmeValvulaNaoFecha == null)
                {
                    alarmeValvulaNaoFechaTemp ??= new(new(DispositivoAplicando.Identidade, FabricaIdentidadeAlarmeFertil.ValvulaNaoFecha, StatusControlador.DataHora), SessaoDeTrabalho.Identidade, StatusControlador.SensorPosicao.Posicao, StatusControlador.DataHora - StatusControlador.DataHora, 0f);
                    alarmeValvulaNaoFechaTemp.Duracao = StatusControlador.DataHora - alarmeValvulaNaoFechaTemp.Identidade.DataHora;
                    if (alarmeValvulaNaoFechaTemp.Duracao.GetValueOrDefault().InMilliseconds > AlarmTimer.InMilliseconds)
                    {
                        alarmeValvulaNaoFecha = await CadastarAlarmeResumido(FabricaIdentidadeAlarmeFertil.ValvulaNaoFecha);
                        alarmeValvulaNaoFechaTemp = null;
                    }
                }
            }
            else
            {
                if (alarmeValvulaNaoFecha != null)
                {
                    alarmeValvulaNaoFecha.Duracao = StatusControlador.DataHora - alarmeValvulaNaoFecha.Identidade.DataHora;

                    alarmeValvulaNaoFechaTemp ??= CriarAlarmeResumido(FabricaIdentidadeAlarmeFertil.ValvulaNaoFecha);
                    alarmeValvulaNaoFechaTemp.Duracao = StatusControlador.DataHora - alarmeValvulaNaoFechaTemp.Identidade.DataHora;
                    if (Math.Abs((alarmeValvulaNaoFechaTemp.Duracao.GetValueOrDefault() + alarmeValvulaNaoFecha.Duracao.GetValueOrDefault()).InMilliseconds) > AlarmTimer.InMilliseconds)
                    {
                        var temp = alarmeValvulaNaoFecha;
                        alarmeValvulaNaoFecha = null;
                        alarmeValvulaNaoFechaTemp = null;
                        await DescadastarAlarmeResumido(temp);
                    }
                }
                else
                {
                    alarmeValvulaNaoFechaTemp = null;
                }
            }

            // alarme de dose fora da meta
            if (SensoresEditavel.ErroDaDoseP1.Valor > Parametros.PorcentagemErroDose || SensoresEditavel.ErroDaDoseP1.Valor < Parametros.PorcentagemErroDose * -1
                || SensoresEditavel.ErroDaDoseP2.Valor > Parametros.PorcentagemErroDose || SensoresEditavel.ErroDaDoseP2.Valor < Parametros.PorcentagemErroDose * -1
                || SensoresEditavel.ErroDaDoseP3.Valor > Parametros.PorcentagemErroDose || SensoresEditavel.ErroDaDoseP3.Valor < Parametros.PorcentagemErroDose * -1
                )
            {
                // Each product's averaged percent error is tested against plus or minus
                // PorcentagemErroDose. Example: with a limit of 10, a P2 error of -12 starts the
                // pending timer, while errors within -10 to 10 on all products count as clear.
                if (alarmeDoseForaDaMeta == null)
                {
                    alarmeDoseForaDaMetaTemp ??= new(new(DispositivoAplicando.Identidade, FabricaIdentidadeAlarmeFertil.DoseForaDaMeta, StatusControlador.DataHora), SessaoDeTrabalho.Identidade, StatusControlador.SensorPosicao.Posicao, StatusControlador.DataHora - StatusControlador.DataHora, 0f);
                    alarmeDoseForaDaMetaTemp.Duracao = StatusControlador.DataHora - alarmeDoseForaDaMetaTemp.Identidade.DataHora;
                    if (alarmeDoseForaDaMetaTemp.Duracao.GetValueOrDefault().InMilliseconds > AlarmTimer.InMilliseconds)
                    {
                        alarmeDoseForaDaMeta = await CadastarAlarmeResumido(FabricaIdentidadeAlarmeFertil.DoseForaDaMeta);
                        alarmeDoseForaDaMetaTemp = null;
                    }
                }
            }
            else
            {
                if (alarmeDoseForaDaMeta != null)
                {
                    alarmeDoseForaDaMeta.Duracao = StatusControlador.DataHora - alarmeDoseForaDaMeta.Identidade.DataHora;

                    alarmeDoseForaDaMetaTemp ??= CriarAlarmeResumido(FabricaIdentidadeAlarmeFertil.DoseForaDaMeta);
                    alarmeDoseForaDaMetaTemp.Duracao = StatusControlador.DataHora - alarmeDoseForaDaMetaTemp.Identidade.DataHora;
                    if (Math.Abs((alarmeDoseForaDaMetaTemp.Duracao.GetValueOrDefault() + alarmeDoseForaDaMeta.Duracao.GetValueOrDefault()).InMilliseconds) > AlarmTimer.InMilliseconds)
                    {
                        var temp = alarmeDoseForaDaMeta;
                        alarmeDoseForaDaMeta = null;
                        alarmeDoseForaDaMetaTemp = null;
                        await DescadastarAlarmeResumido(temp);
                    }
                }
                else
                {
                    alarmeDoseForaDaMetaTemp = null;
                }
            }

            // alarme de profundidade fora da meta
            if ((SensoresEditavel.SensorProfundidade.Valor > Parametros.ProfundidadeMaxima ||
                SensoresEditavel.SensorProfundidade.Valor < Parametros.ProfundidadeMinima)
                    && SensoresEditavel.RpmRealP1.Valor > 0)
            {
                // A depth outside the range from ProfundidadeMinima to ProfundidadeMaxima counts
                // only while P1's measured rpm is above 0.
                if (alarmeProfundidadeForaDaMeta == null)
                {
                    alarmeProfundidadeForaDaMetaTemp ??= new(new(DispositivoAplicando.Identidade, FabricaIdentidadeAlarmeFertil.ProfundidadeForaDaMeta, StatusControlador.DataHora), SessaoDeTrabalho.Identidade, StatusControlador.SensorPosicao.Posicao, StatusControlador.DataHora - StatusControlador.DataHora, 0f);
                    alarmeProfundidadeForaDaMetaTemp.Duracao = StatusControlador.DataHora - alarmeProfundidadeForaDaMetaTemp.Identidade.DataHora;
                    if (alarmeProfundidadeForaDaMetaTemp.Duracao.GetValueOrDefault().InMilliseconds > AlarmTimer.InMilliseconds)
                    {
                        alarmeProfundidadeForaDaMeta = await CadastarAlarmeResumido(FabricaIdentidadeAlarmeFertil.ProfundidadeForaDaMeta);
                        alarmeProfundidadeForaDaMetaTemp = null;
                    }
                }
            }
            else
            {
                // The same delayed close as the other timed alarms: it closes once clear time plus
                // the alarm's own elapsed time passes 3 000 ms.
                if (alarmeProfundidadeForaDaMeta != null)
                {
                    alarmeProfundidadeForaDaMeta.Duracao = StatusControlador.DataHora - alarmeProfundidadeForaDaMeta.Identidade.DataHora;

                    alarmeProfundidadeForaDaMetaTemp ??= CriarAlarmeResumido(FabricaIdentidadeAlarmeFertil.ProfundidadeForaDaMeta);
                    alarmeProfundidadeForaDaMetaTemp.Duracao = StatusControlador.DataHora - alarmeProfundidadeForaDaMetaTemp.Identidade.DataHora;
                    if (Math.Abs((alarmeProfundidadeForaDaMetaTemp.Duracao.GetValueOrDefault() + alarmeProfundidadeForaDaMeta.Duracao.GetValueOrDefault()).InMilliseconds) > AlarmTimer.InMilliseconds)
                    {
                        var temp = alarmeProfundidadeForaDaMeta;
                        alarmeProfundidadeForaDaMeta = null;
                        alarmeProfundidadeForaDaMetaTemp = null;
                        await DescadastarAlarmeResumido(temp);
                    }
                }
                else
                {
                    alarmeProfundidadeForaDaMetaTemp = null;
                }
            }

            // atualiza a duração de todos os alarmes resumidos
            AtualizarDuracaoAlarme();
        }
    }

    /// <summary>
    /// Books one position step: drains the consumption into tanks and totals, publishes rpm goals,
    /// and recomputes time, yield and estimate indicators from the session.
    /// </summary>
    protected override async Task TrocouPosicao(CancellationToken cancellationToken)
    {
        // The session is checked before any work, since its times are read in the indicator math
        // below.
        Requires.NotNull(SessaoDeTrabalho, nameof(SessaoDeTrabalho));

        // Base position handling completes before the bookkeeping below reads StatusControlador.
        await base.TrocouPosicao(cancellationToken);

        if (StatusControlador.Status)
        {
            // Tanks are clamped at 0 while the applied total still grows by the full amount.
            // Example: tank 100 with 130 consumed leaves the tank at 0 and adds 130 to
            // TotalAplicadoP1.
            Indicadores.NivelTanqueP1 = Indicadores.NivelTanqueP1 - ConsumidoP1 < 0 ? 0 : Indicadores.NivelTanqueP1 - ConsumidoP1;
            Indicadores.NivelTanqueP2 = Indicadores.NivelTanqueP2 - ConsumidoP2 < 0 ? 0 : Indicadores.NivelTanqueP2 - ConsumidoP2;
            Indicadores.NivelTanqueP3 = Indicadores.NivelTanqueP3 - ConsumidoP3 < 0 ? 0 : Indicadores.NivelTanqueP3 - ConsumidoP3;
            Indicadores.TotalAplicadoP1 += ConsumidoP1;
            Indicadores.TotalAplicadoP2 += ConsumidoP2;
            Indicadores.TotalAplicadoP3 += ConsumidoP3;
            // The area of this step is converted to hectares and added; the consumption fields are
            // then reset so the next step starts from zero.
            Indicadores.AreaTrabalhada += (float)StatusControlador.Area.ToHectare().Value;

            ConsumidoP1 = 0;
            ConsumidoP2 = 0;
            ConsumidoP3 = 0;
        }
        else
        {
            // With the controller off, the rpm caches are zeroed so the goals published below read
            // 0.
            for (var x = 0; x < rpmTeoricoP1.Length; x++)
            {
                rpmTeoricoP1[x] = 0;
                rpmTeoricoP2[x] = 0;
                rpmTeoricoP3[x] = 0;
            }
        }

        // Only section 0's theoretical rpm becomes each product's rpm goal; a device with no
        // sections publishes 0.
        MetasSensor.RpmRealP1.Media = rpmTeoricoP1.Length > 0 ? rpmTeoricoP1[0] : 0;
        MetasSensor.RpmRealP2.Media = rpmTeoricoP2.Length > 0 ? rpmTeoricoP2[0] : 0;
        MetasSensor.RpmRealP3.Media = rpmTeoricoP3.Length > 0 ? rpmTeoricoP3[0] : 0;

        Indicadores.PorcentagemQualidade = PorcentagemQualidade;
        Indicadores.TempoTrabalhado = SessaoDeTrabalho.TempoTrabalhado.Value;
        Indicadores.TempoTranslado = (SessaoDeTrabalho.TempoTransladoAntesTrabalho + SessaoDeTrabalho.TempoTransladoDuranteTrabalho + SessaoDeTrabalho.TempoTransladoDepoisTrabalho).Value;
        Indicadores.TempoParado = (SessaoDeTrabalho.TempoParadoAntesTrabalho + SessaoDeTrabalho.TempoParadoDuranteTrabalho + SessaoDeTrabalho.TempoParadoDepoisTrabalho).Value;
        // Each yield is area times 3600 over a time, which with hectares and seconds gives
        // hectares per hour. Example: 12 ha over 7 200 s gives 6. Each yield falls back to 0 when
        // its time is 0.
        Indicadores.RendimentoQualidade = TempoTrabalhadoMetaOk.Value > 0 ? (Indicadores.AreaTrabalhada * 3600) / TempoTrabalhadoMetaOk.Value : 0;
        Indicadores.RendimentoTrabalhado = Indicadores.TempoTrabalhado > 0 ? (Indicadores.AreaTrabalhada * 3600) / Indicadores.TempoTrabalhado : 0;
        Indicadores.RendimentoTotal = (Indicadores.TempoTrabalhado + Indicadores.TempoTranslado + Indicadores.TempoParado) > 0 ? (Indicadores.AreaTrabalhada * 3600) / (Indicadores.TempoTrabalhado + Indicadores.TempoTranslado + Indicadores.TempoParado) : 0;

        // Without a prescription tree, the estimated total is the current aggregate target times
        // the estimated area; with a tree it is not set here.
        if (KdTreeP1 == null) Indicadores.TotalEstimadoP1 = SensoresEditavel.DoseTeoricaP1.Valor * Indicadores.AreaEstimada;
        if (KdTreeP2 == null) Indicadores.TotalEstimadoP2 = SensoresEditavel.DoseTeoricaP2.Valor * Indicadores.AreaEstimada;
        if (KdTreeP3 == null) Indicadores.TotalEstimadoP3 = SensoresEditavel.DoseTeoricaP3.Valor * Indicadores.AreaEstimada;

        // Status is set to on again while the controller is on, no update is marked, and a
        // motor-stopped, coil or motor-communication alarm is open.
        if (StatusControladorEditavel.Status && !Atualizando && (alarmeMotorParado is not null || alarmeBobinaDesconectada is not null || alarmeMotorSemComunicacao is not null))
        {
            await AlterarStatus(true, cancellationToken);
        }
    }

    /// <summary>
    /// Opens or closes the motor-communication alarm from Configurado whenever the electronic
    /// configuration changes.
    /// </summary>
    protected override async Task ConfiguracaoEletronicaControladorAlterada()
    {
        // The duration is refreshed first, so a record closed below carries its final length.
        if (alarmeMotorSemComunicacao != null) alarmeMotorSemComunicacao.Duracao = StatusControlador.DataHora - alarmeMotorSemComunicacao.Identidade.DataHora;

        if (!Configurado)
        {
            // The ??= registers at most once while the electronics stay unconfigured. A failed
            // registration returns null, triggers ErroBancoDado and leaves the field null, so the
            // next change tries again.
            alarmeMotorSemComunicacao ??= await CadastarAlarmeResumidoComErro(FabricaIdentidadeAlarmeFertil.MotorSemComunicacao).NoSync();
        }
        else if (alarmeMotorSemComunicacao != null)
        {
            // Once configured, the open alarm is closed. The field is cleared before the await,
            // and a failed close is routed to ErroBancoDado.
            var temp = alarmeMotorSemComunicacao;
            alarmeMotorSemComunicacao = null;
            await DescadastarAlarmeResumidoComErroBanco(temp).NoSync();
        }
    }

    /// <summary>
    /// Bookkeeping for storage failures reported by the ComErro helpers.
    /// </summary>
    protected async Task ErroBancoDado()
    {
        // Calls alternate. With no database alarm held, a call only builds a local record through
        // CriarAlarmeResumido. The next call increments that record's Valor, stamps its duration,
        // clears the field and passes it to DescadastarAlarmeResumido directly, so this close
        // never calls back into ErroBancoDado.
        if (alarmeBancoDados is not null)
        {
            alarmeBancoDados.Valor++;
            alarmeBancoDados.Duracao = StatusControlador.DataHora - alarmeBancoDados.Identidade.DataHora;
            var temp = alarmeBancoDados;
            alarmeBancoDados = null;
            await DescadastarAlarmeResumido(temp).NoSync();
        }
        else
        {
            alarmeBancoDados = CriarAlarmeResumido(FabricaIdentidadeAlarmeFertil.ErroBancoDados);
        }
    }

    /// <summary>
    /// Called at the end of ChecandoAlarmes so every open and pending record carries its elapsed
    /// time as of this tick.
    /// </summary>
    private void AtualizarDuracaoAlarme()
    {
        if (alarmeTanque != null) alarmeTanque.Duracao = StatusControlador.DataHora - alarmeTanque.Identidade.DataHora;
        if (alarmeRpmMaximo != null) alarmeRpmMaximo.Duracao = StatusControlador.DataHora - alarmeRpmMaximo.Identidade.DataHora;
        if (alarmeRpmMinimo != null) alarmeRpmMinimo.Duracao = StatusControlador.DataHora - alarmeRpmMinimo.Identidade.DataHora;
        if (alarmeMotorParado != null) alarmeMotorParado.Duracao = StatusControlador.DataHora - alarmeMotorParado.Identidade.DataHora;
        if (alarmeValvulaNaoFecha != null) alarmeValvulaNaoFecha.Duracao = StatusControlador.DataHora - alarmeValvulaNaoFecha.Identidade.DataHora;
        if (alarmeMotorSemComunicacao != null) alarmeMotorSemComunicacao.Duracao = StatusControlador.DataHora - alarmeMotorSemComunicacao.Identidade.DataHora;
        if (alarmeBobinaDesconectada != null) alarmeBobinaDesconectada.Duracao = StatusControlador.DataHora - alarmeBobinaDesconectada.Identidade.DataHora;
        if (alarmeDoseForaDaMeta != null) alarmeDoseForaDaMeta.Duracao = StatusControlador.DataHora - alarmeDoseForaDaMeta.Identidade.DataHora;
        if (alarmeProfundidadeForaDaMeta != null) alarmeProfundidadeForaDaMeta.Duracao = StatusControlador.DataHora - alarmeProfundidadeForaDaMeta.Identidade.DataHora;
        if (alarmePerdaSinalGps != null) alarmePerdaSinalGps.Duracao = StatusControlador.DataHora - alarmePerdaSinalGps.Identidade.DataHora;
        if (alarmeMudaSolucaoGps != null) alarmeMudaSolucaoGps.Duracao = StatusControlador.DataHora - alarmeMudaSolucaoGps.Identidade.DataHora;

        // Pending timers are refreshed too, so their next comparison against AlarmTimer uses this
        // tick's time.
        if (alarmeRpmMaximoTemp != null) alarmeRpmMaximoTemp.Duracao = StatusControlador.DataHora - alarmeRpmMaximoTemp.Identidade.DataHora;
        if (alarmeRpmMinimoTemp != null) alarmeRpmMinimoTemp.Duracao = StatusControlador.DataHora - alarmeRpmMinimoTemp.Identidade.DataHora;
        if (alarmeValvulaNaoFechaTemp != null) alarmeValvulaNaoFechaTemp.Duracao = StatusControlador.DataHora - alarmeValvulaNaoFechaTemp.Identidade.DataHora;
        if (alarmeDoseForaDaMetaTemp != null) alarmeDoseForaDaMetaTemp.Duracao = StatusControlador.DataHora - alarmeDoseForaDaMetaTemp.Identidade.DataHora;
        if (alarmeProfundidadeForaDaMetaTemp != null) alarmeProfundidadeForaDaMetaTemp.Duracao = StatusControlador.DataHora - alarmeProfundidadeForaDaMetaTemp.Identidade.DataHora;
    }

    /// <summary>
    /// Wraps registration so a storage failure is recorded instead of being lost.
    /// </summary>
    private async Task<ApontamentoAlarmeResumido?> CadastarAlarmeResumidoComErro(IdentidadeAlarme identidadeAlarme)
    {
        // A null result counts as a storage failure and goes to ErroBancoDado. The null is still
        // returned, so callers that use ??= try again later.
        var alarmeResumido = await CadastarAlarmeResumido(identidadeAlarme).NoSync();
        if (alarmeResumido == null)
        {
            await ErroBancoDado().NoSync();
        }
        return alarmeResumido;
    }

    /// <summary>
    /// Wraps the close so a false result counts as a storage failure.
    /// </summary>
    private async Task<bool> DescadastarAlarmeResumidoComErroBanco(ApontamentoAlarmeResumido alarmeResumido)
    {
        var result = await DescadastarAlarmeResumido(alarmeResumido).NoSync();
        if (!result)
        {
            await ErroBancoDado().NoSync();
        }
        return result;
    }

    /// <summary>
    /// Converts a target dose into motor rpm for one section.
    /// </summary>
    private float RpmTeoricoInterno(float dose, double largura, float calibracao)
    {
        // A calibration below 1e-6, including 0 and negative values, yields 0 rpm instead of
        // dividing by it.
        if (calibracao < 0.000001f) return 0;
        // The result is dose * speed / 3.6 * 60 * width / (calibration * 10 000); dividing by 3.6
        // turns km/h into m/s and 60 makes it per minute. Example: dose 200, speed 7.2, width 5,
        // calibration 0.5: 200 * 7.2 / 3.6 = 400, times 60 is 24 000, times 5 is 120 000, over 5
        // 000 is 24.
        calibracao *= 10000;
        return (float)(dose * SensoresFiltrado.Velocidade!.Value / 3.6f * 60 * largura / calibracao);
    }

    /// <summary>
    /// Converts measured rpm back into a dose; it is the inverse of RpmTeoricoInterno.
    /// </summary>
    private float CalculoDose(float rpm, double largura, float calibracao)
    {
        // Returns 0 for zero width or a filtered speed under 0.0001 rather than divide by them.
        // Example: rpm 24, calibration 0.5, width 5, speed 7.2: 24 * 0.5 * 10 000 = 120 000, over
        // 5 * 2 * 60 = 600, gives 200, the dose that produced 24 rpm.
        if (largura == 0 || SensoresFiltrado.Velocidade!.Value < 0.0001f) return 0;
        return (float)(rpm * calibracao * 10000 / (largura * SensoresFiltrado.Velocidade.Value / 3.6f * 60));
    }

    /// <summary>
    /// For each product in turn, fetches its prescription, draws it as a map layer with a quantile
    /// legend and indexes its polygons for position lookups.
    /// </summary>
    private async Task CarregarMapaTaxaVariada(IdentidadeMapa mapaIdentidade, CancellationToken cancellationToken)
    {
        #region p1

        // Each product asks the bus for its prescription in the current UTM zone. A failed reply
        // leaves that product's tree and layer field as they were.
        var shapepoligono = await Bus.Send(new ObterInformacaoTaxaVariadaP1(DispositivoAplicando.Identidade, mapaIdentidade.Identidade, ZonaUtm()), cancellationToken).WithSync();

        if (shapepoligono.Success)
        {
            IdentidadeMapaLayerMutavel? layer = null;

            // A layer is built only when at least one of the three current targets is non-zero.
            // When all are 0 or null, nothing is drawn or indexed for any product.
            if (!((Sensores.DoseTeoricaP1 ?? 0) == 0 &&
                (Sensores.DoseTeoricaP2 ?? 0) == 0 &&
                (Sensores.DoseTeoricaP3 ?? 0) == 0))
            {
                // The item and its legends are built on the thread pool. The await must finish
                // before LegendaP1, which reads the quantile legend this step caches.
                var item = await CriarItemShapeP1(shapepoligono.Value, cancellationToken).WithSync();
                LegendWithPaint legenda = LegendaP1();
                // The mutable layer named P1 carries the polygons with the Coluna1 dose attribute
                // and is drawn with the quantile legend.
                layer = await Bus.Send(new CriarGeometriaLayerMutavelGeoData(mapaIdentidade,
                    ZonaUtm(),
                    "P1",
                    true,
                    true,
                    null,
                    item.AttributesNames(),
                    item,
                    legenda), cancellationToken).WithSync();

                // P1's tree is rebuilt from all polygons, and the P2 and P3 trees are cleared so a
                // previous map's prescriptions stop applying. The P2 and P3 blocks below rebuild
                // them when their data arrives.
                KdTreeP1 = ConstruirKdtreeShape(shapepoligono.Value.ListaPoligonos.SelectMany(x => x.Poligonos));
                KdTreeP2 = null;
                KdTreeP3 = null;

                // Visibility follows TaxaVariadaMostrarLegenda, with null meaning hidden.
                if (Parametros.TaxaVariadaMostrarLegenda ?? false)
                {
                    await Bus.Send(new AtualizarVisibilidadeImutavel(layer, true), cancellationToken).WithSync();
                }
                else
                {
                    await Bus.Send(new AtualizarVisibilidadeImutavel(layer, false), cancellationToken).WithSync();
                }

                layerP1 = layer;
            }
        }

        #endregion

        #region p2

        // The same steps as P1, except that this block leaves the other products' trees alone.
        var shapepoligonoP2 = (await Bus.Send(new ObterInformacaoTaxaVariadaP2(DispositivoAplicando.Identidade,
            mapaIdentidade.Identidade,
            ZonaUtm()), cancellationToken).WithSync());

        if (shapepoligonoP2.Success)
        {
            IdentidadeMapaLayerMutavel? layer = null;

            if (!((Sensores.DoseTeoricaP1 ?? 0) == 0 &&
                (Sensores.DoseTeoricaP2 ?? 0) == 0 &&
                (Sensores.DoseTeoricaP3 ?? 0) == 0))
            {
                var item = await CriarItemShapeP2(shapepoligonoP2.Value, cancellationToken).WithSync();
                LegendWithPaint legenda = LegendaP2();
                layer = await Bus.Send(new CriarGeometriaLayerMutavelGeoData(mapaIdentidade,
                    ZonaUtm(),
                    "P2",
                    true,
                    true,
                    null,
                    item.AttributesNames(),
                    item,
                    legenda), cancellationToken).WithSync();

                KdTreeP2 = ConstruirKdtreeShape(shapepoligonoP2.Value.ListaPoligonos.SelectMany(x => x.Poligonos));

                if (Parametros.TaxaVariadaMostrarLegenda ?? false)
                {
                    await Bus.Send(new AtualizarVisibilidadeImutavel(layer, true), cancellationToken).WithSync();
                }
                else
                {
                    await Bus.Send(new AtualizarVisibilidadeImutavel(layer, false), cancellationToken).WithSync();
                }
                layerP2 = layer;
            }
        }

        #endregion

        #region p3

        // The same steps as P2 for the third product.
        var shapepoligonoP3 = (await Bus.Send(new ObterInformacaoTaxaVariadaP3(DispositivoAplicando.Identidade,
            mapaIdentidade.Identidade,
            ZonaUtm()), cancellationToken).WithSync());

        if (shapepoligonoP3.Success)
        {
            IdentidadeMapaLayerMutavel? layer = null;

            if (!((Sensores.DoseTeoricaP1 ?? 0) == 0 &&
                (Sensores.DoseTeoricaP2 ?? 0) == 0 &&
                (Sensores.DoseTeoricaP3 ?? 0) == 0))
            {
                var item = await CriarItemShapeP3(shapepoligonoP3.Value, cancellationToken).WithSync();
                LegendWithPaint legenda = LegendaP3();
                layer = await Bus.Send(new CriarGeometriaLayerMutavelGeoData(mapaIdentidade,
                    ZonaUtm(),
                    "P3",
                    true,
                    true,
                    null,
                    item.AttributesNames(),
                    item,
                    legenda), cancellationToken).WithSync();

                KdTreeP3 = ConstruirKdtreeShape(shapepoligonoP3.Value.ListaPoligonos.SelectMany(x => x.Poligonos));

                if (Parametros.TaxaVariadaMostrarLegenda ?? false)
                {
                    await Bus.Send(new AtualizarVisibilidadeImutavel(layer, true), cancellationToken).WithSync();
                }
                else
                {
                    await Bus.Send(new AtualizarVisibilidadeImutavel(layer, false), cancellationToken).WithSync();
                }
                layerP3 = layer;
            }
        }

        #endregion
    }

    /// <summary>
    /// Builds a prescription layer item: one geometry per polygon, with its dose as the Coluna1
    /// attribute, and caches the five legends of those doses for the product.
    /// </summary>
    private static ItemGeometria CriarItemShape(InformacaoTaxaVariada informacao, out LegendWithPaint[] legendas)
    {
        // Doses stay index-aligned with the geometries because both come from the same flattened
        // list. An empty prescription gives empty arrays to the legend builders.
        var poligonos = informacao.ListaPoligonos.SelectMany(x => x.Poligonos).ToList();
        var doses = poligonos.Select(x => x.Coluna1).ToArray();
        // The legend order is fixed: natural breaks in 3 and 6 classes, 5 quantiles, 5 equal
        // intervals and standard deviation. The CriarItemShape P methods unpack by these indexes.
        legendas = [LegendWithPaint.QuebrasNaturais(doses, 3), LegendWithPaint.QuebrasNaturais(doses, 6), LegendWithPaint.Quantil(doses, 5), LegendWithPaint.MesmoIntervalo(doses, 5), LegendWithPaint.DesvioPadrao(doses)];
        return new ItemGeometria(poligonos.Select(x => x.Poligono).ToList(), new Dictionary<string, float[]> { ["Coluna1"] = doses });
    }

    private Task<ItemGeometria> CriarItemShapeP1(InformacaoTaxaVariada informacao, CancellationToken cancellationToken) => Task.Run(() =>
    {
        // Runs on the thread pool and writes the product's five legend fields there; the caller
        // awaits the task before reading them. The token only stops the task from starting.
        var item = CriarItemShape(informacao, out var legendas);
        (legendaP1Natural3, legendaP1Natural6, legendaP1Quantil, legendaP1MesmoIntervalo, legendaP1DesvioPadrao) = (legendas[0], legendas[1], legendas[2], legendas[3], legendas[4]);
        return item;
    }, cancellationToken);

    private Task<ItemGeometria> CriarItemShapeP2(InformacaoTaxaVariada informacao, CancellationToken cancellationToken) => Task.Run(() =>
    {
        var item = CriarItemShape(informacao, out var legendas);
        (legendaP2Natural3, legendaP2Natural6, legendaP2Quantil, legendaP2MesmoIntervalo, legendaP2DesvioPadrao) = (legendas[0], legendas[1], legendas[2], legendas[3], legendas[4]);
        return item;
    }, cancellationToken);

    private Task<ItemGeometria> CriarItemShapeP3(InformacaoTaxaVariada informacao, CancellationToken cancellationToken) => Task.Run(() =>
    {
        var item = CriarItemShape(informacao, out var legendas);
        (legendaP3Natural3, legendaP3Natural6, legendaP3Quantil, legendaP3MesmoIntervalo, legendaP3DesvioPadrao) = (legendas[0], legendas[1], legendas[2], legendas[3], legendas[4]);
        return item;
    }, cancellationToken);

    // The layer is drawn with the quantile legend; the other cached legends are alternatives for the view.
    private LegendWithPaint LegendaP1() => legendaP1Quantil!;

    private LegendWithPaint LegendaP2() => legendaP2Quantil!;

    private LegendWithPaint LegendaP3() => legendaP3Quantil!;

    /// <summary>
    /// The polygons are keyed by their centroid; the callers keep only a candidate whose polygon
    /// contains the position.
    /// </summary>
    private static TreeNode2D<ShapePoligono>? ConstruirKdtreeShape(IEnumerable<ShapePoligono> poligonos) =>
        TreeNode2D<ShapePoligono>.Construir(poligonos.Select(x => (x.Poligono.Centroide, x)));

    /// <summary>
    /// Sets P1 targets from the prescription at the current position, either position-wide or per
    /// section.
    /// </summary>
    private void ChecarTaxaVariadaP1(int maxReturn = 3, double distance = -1)
    {
        // Skips when there is no prescription or variable rate is off. TaxaVariadaPorSecao then
        // chooses the per-section lookup over one position-wide value.
        if (KdTreeP1 == null || taxaVariadaDesligar) return;

        if (Parametros.TaxaVariadaPorSecao ?? false)
        {
            ChecarTaxaVariadaSecaoP1();
        }
        else {
            // Outside every candidate polygon the target becomes 0, or the previous target when
            // ManterUltimaDose is true.
            float valorP1 = 0;
            if (Parametros.ManterUltimaDose ?? false) valorP1 = Sensores.DoseTeoricaP1 ?? 0;

            // Only the maxReturn polygons with the nearest centroids are tried, and the first that
            // contains the position wins, so the containing polygon must be among them. Example:
            // if the second candidate contains the point and has dose 180, valorP1 becomes 180.
            var nearest = KdTreeP1.NearestNeighbours(StatusControladorEditavel.SensorPosicao.Posicao.Value, maxReturn, distance);
            foreach (var nearestResult in nearest)
            {
                if (nearestResult.Value.Poligono.IsAt(StatusControladorEditavel.SensorPosicao.Posicao))
                {
                    valorP1 = nearestResult.Value.Coluna1;
                    break;
                }
            }

            SensoresEditavel.DoseTeoricaP1.Atualizar(valorP1);

            // Switched-off sections get a P1 target of 0.
            for (var i = 0; i < DispositivoControlando.Secoes.Count; i++)
            {
                if (StatusControladorEditavel.Secoes[i].Status) SensoresSecaoEditavel[i].DoseTeoricaP1 = valorP1;
                else SensoresSecaoEditavel[i].DoseTeoricaP1 = 0;
            }
        }
    }

    private void ChecarTaxaVariadaP2(int maxReturn = 3, double distance = -1)
    {
        if (KdTreeP2 == null || taxaVariadaDesligar) return;

        if (Parametros.TaxaVariadaPorSecao ?? false)
        {
            ChecarTaxaVariadaSecaoP2();
        }
        else
        {
            float valorP2 = 0;
            if (Parametros.ManterUltimaDose ?? false) valorP2 = Sensores.DoseTeoricaP2 ?? 0;

            var nearest = KdTreeP2.NearestNeighbours(StatusControladorEditavel.SensorPosicao.Posicao.Value, maxReturn, distance);
            foreach (var nearestResult in nearest)
            {
                if (nearestResult.Value.Poligono.IsAt(StatusControladorEditavel.SensorPosicao.Posicao))
                {
                    valorP2 = nearestResult.Value.Coluna1;
                    break;
                }
            }

            SensoresEditavel.DoseTeoricaP2.Atualizar(valorP2);

            // For P2, every section receives the value whatever its status.
            foreach (var sensor in SensoresSecaoEditavel) sensor.DoseTeoricaP2 = valorP2;
        }
    }

    private void ChecarTaxaVariadaP3(int maxReturn = 3, double distance = -1)
    {
        if (KdTreeP3 == null || taxaVariadaDesligar) return;

        if (Parametros.TaxaVariadaPorSecao ?? false)
        {
            ChecarTaxaVariadaSecaoP3();
        }
        else
        {

            float valorP3 = 0;
            if (Parametros.ManterUltimaDose ?? false) valorP3 = Sensores.DoseTeoricaP3 ?? 0;

            var nearest = KdTreeP3.NearestNeighbours(StatusControladorEditavel.SensorPosicao.Posicao.Value, maxReturn, distance);
            foreach (var nearestResult in nearest)
            {
                if (nearestResult.Value.Poligono.IsAt(StatusControladorEditavel.SensorPosicao.Posicao))
                {
                    valorP3 = nearestResult.Value.Coluna1;
                    break;
                }
            }

            SensoresEditavel.DoseTeoricaP3.Atualizar(valorP3);

            foreach (var sensor in SensoresSecaoEditavel) sensor.DoseTeoricaP3 = valorP3;
        }
    }

    /// <summary>
    /// Per-section lookup: each section's opening point picks its own polygon, and the machine
    /// position sets the aggregate target.
    /// </summary>
    private void ChecarTaxaVariadaSecaoP1(int maxReturn = 6, double distance = -1)
    {
        if (KdTreeP1 == null || taxaVariadaDesligar) return;

        // Only an explicit false clears the targets first. With null or true, sections outside
        // every candidate polygon keep their previous targets.
        if (Parametros.ManterUltimaDose == false)
        {
            SensoresEditavel.DoseTeoricaP1.Atualizar(0, false);
            foreach (var sensor in SensoresSecaoEditavel) sensor.DoseTeoricaP1 = 0;
        }

        // Six nearest centroids are tried. Each candidate that contains the position sets the
        // aggregate, and each that contains a section's opening point, converted from UTM with
        // ZonaUtm, sets that section; when candidates overlap, the later one in result order wins.
        var nearest = KdTreeP1.NearestNeighbours(StatusControladorEditavel.SensorPosicao.Posicao.Value, maxReturn, distance);
        foreach (var nearestResult in nearest)
        {
            var polygonGeo = nearestResult.Value.Poligono;
            if (polygonGeo.IsAt(StatusControladorEditavel.SensorPosicao.Posicao)) SensoresEditavel.DoseTeoricaP1.Atualizar(nearestResult.Value.Coluna1);

            for (var i = 0; i < DispositivoControlando.Secoes.Count; i++)
            {
                var section = StatusControladorEditavel.Secoes[i];
                if (polygonGeo.IsAt(section.PosicaoAbertura.ToGcs(ZonaUtm())))
                {
                    SensoresSecaoEditavel[i].DoseTeoricaP1 = nearestResult.Value.Coluna1;
                }
            }
        }
    }

    private void ChecarTaxaVariadaSecaoP2(int maxReturn = 6, double distance = -1)
    {
        // Same rules as the P1 per-section lookup, applied to the P2 tree and targets.
        if (KdTreeP2 == null || taxaVariadaDesligar) return;

        if (Parametros.ManterUltimaDose == false)
        {
            SensoresEditavel.DoseTeoricaP2.Atualizar(0, false);
            foreach (var sensor in SensoresSecaoEditavel) sensor.DoseTeoricaP2 = 0;
        }

        var nearest = KdTreeP2.NearestNeighbours(StatusControladorEditavel.SensorPosicao.Posicao.Value, maxReturn, distance);
        foreach (var nearestResult in nearest)
        {
            var polygonGeo = nearestResult.Value.Poligono;
            if (polygonGeo.IsAt(StatusControladorEditavel.SensorPosicao.Posicao)) SensoresEditavel.DoseTeoricaP2.Atualizar(nearestResult.Value.Coluna1);

            for (var i = 0; i < DispositivoControlando.Secoes.Count; i++)
            {
                var section = StatusControladorEditavel.Secoes[i];
                if (polygonGeo.IsAt(section.PosicaoAbertura.ToGcs(ZonaUtm())))
                {
                    SensoresSecaoEditavel[i].DoseTeoricaP2 = nearestResult.Value.Coluna1;
                }
            }
        }
    }

    private void ChecarTaxaVariadaSecaoP3(int maxReturn = 6, double distance = -1)
    {
        // Same rules as the P1 per-section lookup, applied to the P3 tree and targets.
        if (KdTreeP3 == null || taxaVariadaDesligar) return;

        if (Parametros.ManterUltimaDose == false)
        {
            SensoresEditavel.DoseTeoricaP3.Atualizar(0, false);
            foreach (var sensor in SensoresSecaoEditavel) sensor.DoseTeoricaP3 = 0;
        }

        var nearest = KdTreeP3.NearestNeighbours(StatusControladorEditavel.SensorPosicao.Posicao.Value, maxReturn, distance);
        foreach (var nearestResult in nearest)
        {
            var polygonGeo = nearestResult.Value.Poligono;
            if (polygonGeo.IsAt(StatusControladorEditavel.SensorPosicao.Posicao)) SensoresEditavel.DoseTeoricaP3.Atualizar(nearestResult.Value.Coluna1);

            for (var i = 0; i < DispositivoControlando.Secoes.Count; i++)
            {
                var section = StatusControladorEditavel.Secoes[i];
                if (polygonGeo.IsAt(section.PosicaoAbertura.ToGcs(ZonaUtm())))
                {
                    SensoresSecaoEditavel[i].DoseTeoricaP3 = nearestResult.Value.Coluna1;
                }
            }
        }
    }
}
