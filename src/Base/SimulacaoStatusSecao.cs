/*
 * Models one section of a product during simulation. It turns target dose and speed into a
 * theoretical RPM, turns a measured RPM back into an applied dose and error percentage, and flags
 * RPM limits. It follows a StatusSecaoControlador, copying its Status while a component identity
 * is set. The RPM update command is executed on theoretical recalculation while active and on
 * status changes. Dispose detaches the handler attached when SimulacaoSecao is initialized.
 */
using System;
using Solribex.Mathematics.Model.Dimensions.Length;
using System.Windows.Input;
using Solribex.Maquina.Mensagens.ModuloEmbarcado.Componentes.Dados;
using System.ComponentModel;
using Solribex.Maquina.Cadastro.ModeloAplicacao.DominioControlador.Controladores;
using Solribex.Mathematics.Model.Dimensions.Speed;
using PropertyChanged;

namespace Solribex.Maquina.Controladores.ControladorFertil.ModeloApresentacao.Base;

public partial class SimulacaoStatusSecao : IDisposable, INotifyPropertyChanged
{
    /// <summary>
    /// Speed in metres per minute saved by CalcularRpmTeorico. AtualizarDosagemAplicada reports a
    /// dose of 0 until this has been set.
    /// </summary>
    private float ultimaVelocidadePorMinuto;
    private float rpmAnterior;
    private uint voltasAnterior;
    private int leituraRpmBaixas;

    public IdentidadeComponente IdentidadeComponente
    {
        get;
        init
        {
            if (field != value)
            {
                field = value;
                OnIdentidadeComponenteChanged();
            }
        }
    }

    public required int NumeroSecao { get; init; }

    public required int NumeroProduto { get; init; }

    public required float PesoCalibracao { get; set; }

    [AlsoNotifyFor(nameof(RpmMaximoAtingido))]
    public required int RpmMaximo { get; set; }

    [AlsoNotifyFor(nameof(RpmMinimoAtingido))]
    public required int RpmMinimo { get; set; }

    public required Metre Largura { get; init; }

    public required ICommand ComandoAtualizarRpmEletronica { get; init; }

    public float DoseReal { get; private set; }
    public float ErroDaDose { get; private set; }

    [AlsoNotifyFor(nameof(RpmMaximoAtingido), nameof(RpmMinimoAtingido))]
    public float RpmTeorico { get; private set; }
    public int RpmAtual { get; private set; }
    
    [AlsoNotifyFor(nameof(RpmMaximoAtingido), nameof(RpmMinimoAtingido))]
    public bool Status
    {
        get;
        set
        {
            if (field != value)
            {
                field = value;
                OnStatusChanged();
            }
        }
    }

    public bool SemComunicacao { get; set; }
    public uint VoltasAtual { get; private set; }

    /// <summary>
    /// Limits flag only an active section with a positive theoretical RPM.
    /// </summary>
    public bool RpmMaximoAtingido => RpmTeorico > 0 && RpmTeorico > RpmMaximo && Status;
    public bool RpmMinimoAtingido => RpmTeorico > 0 && RpmTeorico < RpmMinimo && Status;
    
    public required StatusSecaoControlador SimulacaoSecao
    {
        get;
        init
        {
            if (field != value)
            {
                field = value;
                OnSimulacaoSecaoChanged();
            }
        }
    }

    /// <summary>
    /// Example: 10 km/h is about 2.78 m/s, or 166.7 m/min. A 3 m width covers 500 m² per minute,
    /// which is 0.05 per minute after dividing by 10000. A dose of 200 gives 10 per minute, and
    /// with PesoCalibracao 0.5 RpmTeorico becomes 20.
    /// </summary>
    public void CalcularRpmTeorico(float doseTeorica, KilometrePerHour velocidade)
    {
        ultimaVelocidadePorMinuto = Conversion.ToMetrePerSecond(velocidade).Value * 60f; 

        var areaPorMinuto = Largura.Value * ultimaVelocidadePorMinuto / 10000f;
        var doseProporcional = doseTeorica * areaPorMinuto;

        // Zero limits are replaced with 10 and 10000 on the first calculation.
        if (RpmMinimo == 0)
        {
            RpmMinimo = 10;
        }

        if (RpmMaximo == 0)
        {
            RpmMaximo = 10000;
        }

        // The int cast truncates before storing in the float property, so 20.9 becomes 20.
        RpmTeorico = (int)(doseProporcional / PesoCalibracao);

        if (Status) //Enviar comando somente se o secção estive ativa
        {
            ComandoAtualizarRpmEletronica.Execute(this);
        }
    }

    /// <summary>
    /// Inverts the theoretical formula: RPM 20, calibration 0.5, 166.7 m/min and 3 m give
    /// 20·0.5·10000 / 500 = 200. The error is positive when under-dosing: a target of 200 with 180
    /// applied gives 10.
    /// </summary>
    public void AtualizarDosagemAplicada(int rpmAtual, uint voltaAtual, float doseTeorica) 
    {
        // Receiving a reading marks the section as communicating again.
        SemComunicacao = false;
        
        rpmAnterior = RpmAtual;
        RpmAtual = rpmAtual;

        DoseReal = rpmAtual > 0 && ultimaVelocidadePorMinuto > 0 
            ? (RpmAtual * PesoCalibracao * 10000) / (ultimaVelocidadePorMinuto * Largura.Value)
            : 0f;

        ErroDaDose = doseTeorica != 0 
            ? ((doseTeorica - DoseReal) / doseTeorica) * 100
            : 0f;

        voltasAnterior = VoltasAtual;
        VoltasAtual = voltaAtual;
    }

    /// <summary>
    /// RpmTeorico is left as is, so the limit flags still derive from it.
    /// </summary>
    public void Limpar()
    {
        DoseReal = 0;
        RpmAtual = 0;
        VoltasAtual = 0;
        rpmAnterior = 0;
        voltasAnterior = 0;
        leituraRpmBaixas = 0;
    }

    public void Dispose() => SimulacaoSecao.PropertyChanged -= OnSimulacaoSecaoPropertyChanged;

    #region Eventos

    private void OnIdentidadeComponenteChanged()
    {
        if(IdentidadeComponente is null)
        {
            SemComunicacao = true;
        }
    }

    /// <summary>
    /// Subscribes to the controller section's changes; Dispose removes this handler.
    /// </summary>
    private void OnSimulacaoSecaoChanged()
    {
        SimulacaoSecao.PropertyChanged += OnSimulacaoSecaoPropertyChanged;
    }

    private void OnSimulacaoSecaoPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Without a component identity, controller status changes are ignored.
        if (e.PropertyName == nameof(StatusSecaoControlador.Status) && IdentidadeComponente is not null)
        {
            Status = SimulacaoSecao.Status;
        }
    }

    /// <summary>
    /// Switching off clears the readings first. An inactive section without communication sends no
    /// command, while every other change executes it.
    /// </summary>
    private void OnStatusChanged()
    {
        if (!Status)
        {
            Limpar();
        }

        if (!Status && SemComunicacao)
        {
            return;
        }

        ComandoAtualizarRpmEletronica.Execute(this);
    }

    #endregion
}
