/*
 * Aggregates the simulated readings of one product's sections into product-level dose, dose error,
 * RPM and warning values. AtualizarRpmTeorico stores the speed and passes it, with DoseTeorica, to
 * every section. AtualizarDosagemAplicada forwards one section's reading, then recomputes
 * width-weighted averages over the active sections. A lock object guards section updates and
 * reads, while the public results are assigned after it is released. Changing DoseTeorica repeats
 * the theoretical RPM calculation once a speed has been received.
 */
using Solribex.Mathematics.Model.Dimensions.Speed;
using System.ComponentModel;
using System.Collections.ObjectModel;
using Solribex.Mathematics.Model.Dimensions.Length;
using Solribex.Maquina.Cadastro.ModeloAplicacao.DominioControlador.Controladores;
using PropertyChanged;

namespace Solribex.Maquina.Controladores.ControladorFertil.ModeloApresentacao.Base;

public partial class SimulacaoProduto : INotifyPropertyChanged
{
    /// <summary>
    /// Serializes section updates and aggregate reads across AtualizarRpmTeorico,
    /// AtualizarDosagemAplicada and Limpar.
    /// </summary>
    private readonly object sync = new();
    
    /// <summary>
    /// Holds the last speed received; it stays default until AtualizarRpmTeorico runs, and
    /// OnDoseTeoricaChanged checks it.
    /// </summary>
    private KilometrePerHour velocidade;

    #region Propriedades

    public required int NumeroProduto { get; init; }
    
    public required string Nome { get; init; } = string.Empty;

    public required float PesoCalibracao { get; init; }

    /// <summary>
    /// Changing the target also raises a change notice for StatusDose, which is computed from it.
    /// </summary>
    [AlsoNotifyFor(nameof(StatusDose))]
    public required MetaSensor MetaErroDose { get; set; }

    public float DoseTeorica 
    { 
        get; 
        set 
        {
            // Only a real change of value triggers the RPM recalculation.
            if (field != value)
            {
                field = value;
                OnDoseTeoricaChanged();
            }
        } 
    }

    public float DoseReal { get; private set; }

    [AlsoNotifyFor(nameof(StatusDose))]
    public float ErroDaDose { get; private set; }

    public float RpmAtual { get; private set; }

    public bool AvisoRpmMaximo { get; private set; }
    public bool AvisoRpmMinimo { get; private set; }

    public CorStatus StatusDose => VerificarErroDose(ErroDaDose);

    public required ReadOnlyObservableCollection<SimulacaoStatusSecao> Secoes { get; init; }

    #endregion

    #region Métodos 

    public void AtualizarRpmTeorico(KilometrePerHour velocidade)
    {
        lock (sync)
        {
            this.velocidade = velocidade;

            foreach (SimulacaoStatusSecao secao in Secoes)
            {
                secao.CalcularRpmTeorico(DoseTeorica, velocidade);
            }
        }
    }

    /// <summary>
    /// Aggregates are gathered into locals under the lock and published afterwards. Only sections
    /// that are active and communicating count, so with none of them every value falls back to 0 or
    /// false.
    /// </summary>
    public void AtualizarDosagemAplicada(SimulacaoStatusSecao secao, int rpmAtual, uint totalVoltas)
    {
        float doseReal = 0f;
        float erroDose = 0f;
        float rpmSecaoAtiva = 0f;
        bool algumaSecaoRpmMaximoAtingido;
        bool algumaSecaoRpmMinimoAtingido;

        lock (sync)
        {
            secao.AtualizarDosagemAplicada(rpmAtual, totalVoltas, DoseTeorica);

            doseReal = CalcularDoseReal();
            erroDose = CalcularErroDaDose();
            // RpmAtual comes from the first active section in Secoes order, not from an average.
            rpmSecaoAtiva = ObterSecoesAtivas().FirstOrDefault()?.RpmAtual ?? 0;
            algumaSecaoRpmMaximoAtingido = ObterSecoesAtivas().Any(s => s.RpmMaximoAtingido);
            algumaSecaoRpmMinimoAtingido = ObterSecoesAtivas().Any(s => s.RpmMinimoAtingido);
        }

        DoseReal = doseReal;
        RpmAtual = rpmSecaoAtiva;
        ErroDaDose = erroDose;
        AvisoRpmMaximo = algumaSecaoRpmMaximoAtingido;
        AvisoRpmMinimo = algumaSecaoRpmMinimoAtingido;
    }

    /// <summary>
    /// Product values are reset first, then each section is cleared under the lock.
    /// </summary>
    public void Limpar()
    {
        RpmAtual = 0;
        DoseReal = 0;
        ErroDaDose = 0;
        AvisoRpmMaximo = false;
        AvisoRpmMinimo = false;

        lock (sync)
        {
            foreach (var secao in Secoes)
                secao.Limpar();
        }
    }

    /// <summary>
    /// A section is active when its Status is on and it is communicating; sections without
    /// communication appear in neither list.
    /// </summary>
    public IEnumerable<SimulacaoStatusSecao> ObterSecoesAtivas()
        => Secoes.Where(secao => secao.Status && !secao.SemComunicacao);

    public IEnumerable<SimulacaoStatusSecao> ObterSecoesInativas()
        => Secoes.Where(secao => !secao.Status && !secao.SemComunicacao);
    #endregion

    #region Métodos Auxiliares Privados

    /// <summary>
    /// Averages the sections' doses weighted by width, e.g. 2 m at 100 and 3 m at 120 give (200 +
    /// 360) / 5 = 112. A total width of zero returns 0 instead of dividing by zero.
    /// </summary>
    private float CalcularDoseReal()
    {
        var secoesAtivas = ObterSecoesAtivas();

        var somaPonderada = 0f;
        var larguraTotal = 0f;

        foreach (var secao in secoesAtivas)
        {
            somaPonderada += (secao.DoseReal * secao.Largura.Value);
            larguraTotal += secao.Largura.Value;                
        }

        return larguraTotal > 0 ? (somaPonderada / larguraTotal) : 0f;
    }

    /// <summary>
    /// Applies the same width weighting to the sections' error percentages.
    /// </summary>
    private float CalcularErroDaDose()
    {
        var secoesAtivas = ObterSecoesAtivas();

        var somaPonderada = 0f;
        var larguraTotal = 0f;

        foreach (var secao in secoesAtivas)
        {
            somaPonderada += (secao.ErroDaDose * secao.Largura.Value);
            larguraTotal += secao.Largura.Value;
        }

        return larguraTotal > 0 ? (somaPonderada / larguraTotal) : 0f;
    }

    /// <summary>
    /// Green inside ±Desvio, yellow inside Minimo..Maximo, red otherwise, e.g. with Desvio 5,
    /// Minimo -10 and Maximo 10: 3 is green, -8 yellow and 12 red.
    /// </summary>
    private CorStatus VerificarErroDose(float desvioErroDose)
    {
        if (MathF.Abs(desvioErroDose) <= MetaErroDose.Desvio)
            return CorStatus.Verde;

        return desvioErroDose >= MetaErroDose.Minimo && desvioErroDose <= MetaErroDose.Maximo
            ? CorStatus.Amarelo
            : CorStatus.Vermelho;
    }

    /// <summary>
    /// With no speed known there is nothing to recompute, so a dose set earlier takes effect on the
    /// next AtualizarRpmTeorico.
    /// </summary>
    private void OnDoseTeoricaChanged()
    {
        if (velocidade != default)
        {
            AtualizarRpmTeorico(velocidade);
        }
    }
    #endregion
}
