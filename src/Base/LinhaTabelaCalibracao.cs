using System.Diagnostics.CodeAnalysis;
using System.Runtime.CompilerServices;

namespace Solribex.Maquina.Controladores.ControladorFertil.ModeloApresentacao.Base;

/// <summary>
///     Representa uma linha da tabela de calibração.
/// </summary>
public struct LinhaTabelaCalibracao
{
    private const float TamanhoPadraoHectare = 10000f;
    private const float ValorDeUmMinutoEmSegundos = 60f; // 60 segundos = 1 minuto
    private readonly float larguraDaAplicacao;
    private readonly float velocidadeTeoricaVeiculoMs;
    private readonly float doseTeoricaMin;
    private readonly float? doseTeoricaMax;
    
    /// <summary>
    ///     Inicializa uma nova instância da estrutura <see cref="LinhaTabelaCalibracao" />.
    /// </summary>
    /// <param name="velocidadeTeorica">Velocidade da máquina.</param>
    /// <param name="rpmMinimoDoMotor">RPM mínimo do motor (menor velocidade de funcionamento).</param>
    /// <param name="rpmMaximoDoMotor">RPM máximo do motor (maior velocidade de funcionamento).</param>
    /// <param name="calibracao">Objeto de calibração.</param>
    /// <param name="larguraDaAplicacao">Largura da aplicação.</param>
    /// <param name="doseTeoricaMin">Dose teórica mínima.</param>
    /// <param name="doseTeoricaMax">Dose teórica máxima.</param>
    public LinhaTabelaCalibracao(float velocidadeTeorica, float rpmMinimoDoMotor, float rpmMaximoDoMotor,
        float calibracao, float larguraDaAplicacao, float doseTeoricaMin, float? doseTeoricaMax)
    {
        VelocidadeTeoricaKmH = velocidadeTeorica;
        RpmMinimoDoMotor = rpmMinimoDoMotor;
        RpmMaximoDoMotor = rpmMaximoDoMotor;
        Calibracao = calibracao;
        // Converts km/h to m/s, because the dose formula works per second and per metre: 7.2 km/h
        // gives 2 m/s.
        velocidadeTeoricaVeiculoMs = VelocidadeTeoricaKmH * 1000f / 3600f;
        this.larguraDaAplicacao = larguraDaAplicacao;
        this.doseTeoricaMin = doseTeoricaMin;
        this.doseTeoricaMax = doseTeoricaMax;
        // The min/max doses and the limit flags are computed once, here. Later changes to
        // Calibracao or VelocidadeTeoricaKmH through their setters do not recompute them.
        CalcularDoseTeorica();
    }

    /// <summary>
    ///     Construtor padrão da estrutura <see cref="LinhaTabelaCalibracao" />.
    /// </summary>
    public LinhaTabelaCalibracao()
    {
        this.velocidadeTeoricaVeiculoMs = 0;
        VelocidadeTeoricaKmH = 0;
        RpmMinimoDoMotor = 0;
        RpmMaximoDoMotor = 0;
        Calibracao = 0;
        this.larguraDaAplicacao = 0;
        this.doseTeoricaMin = 0;
        this.doseTeoricaMax = null;
        // With every input at zero the guard below sets both doses to 0. The single-target test
        // then comes out true (0 <= 0 and 0 >= 0), so the next line has to force it back to false.
        CalcularDoseTeorica();
        DoseTeoricaDentroDoLimite = false;
        DoseUpArrow = null;
    }

    /// <summary>
    /// Obtém a velocidade teórica do trator.
    /// </summary>
    public float VelocidadeTeoricaKmH { get; set; }
    
    /// <summary>
    ///     Obtém a dose mínima (referente ao RPM máximo).
    /// </summary>
    public float DoseMinima { get; set; }

    /// <summary>
    ///     Obtém a dose máxima (referente ao RPM mínimo).
    /// </summary>
    public float DoseMaxima { get; set; }
    
    /// <summary>
    ///     Obtém RPM máximo de operação do motor.
    /// </summary>
    public readonly float RpmMaximoDoMotor { get; }

    /// <summary>
    ///     Obtém RPM mínimo de operação do motor.
    /// </summary>
    public readonly float RpmMinimoDoMotor { get; }

    /// <summary>
    ///     Obtém a calibração.
    /// </summary>
    public float Calibracao { get; set; }

    /// <summary>
    ///     Obtém um valor que indica se a dose teórica está dentro do intervalo esperado.
    /// </summary>
    public bool DoseTeoricaDentroDoLimite { get; set; }

    /// <summary>
    ///     Obtém um valor que indica que a dose teórica tem um valor acima ou abaixo do intervalo esperado.
    ///     Só é utilizada quando <see cref="DoseTeoricaDentroDoLimite" /> é falso.
    /// </summary>
    public bool? DoseUpArrow { get; set; }

    /// <summary>
    ///     Calcula os valores de dose mínima e máxima e avalia a dose teórica.
    /// </summary>
    private void CalcularDoseTeorica()
    {
        // Guards against division by zero. With zero speed or width both doses become 0, and with
        // a single target the row then counts as in range only when that target is also 0.
        if (velocidadeTeoricaVeiculoMs <= 0 || larguraDaAplicacao <= 0)
        {
            //Não dá para calcular
            DoseMaxima = 0;
            DoseMinima = 0;
        }
        else
        {
            // RPM times calibration is product per minute. Dividing by 60 gives it per second,
            // dividing by the area covered per second (speed × width) gives it per m², and
            // multiplying by 10000 gives it per hectare. Example: 20 rpm, 0.5 calibration, 2 m/s,
            // 10 m gives 20·0.5·10000 / (2·10·60) ≈ 83.33.
            DoseMinima = (RpmMinimoDoMotor * Calibracao * TamanhoPadraoHectare) /
                         (velocidadeTeoricaVeiculoMs * larguraDaAplicacao * ValorDeUmMinutoEmSegundos);
            // Same formula with the maximum RPM: 100 rpm and the same inputs give ≈ 416.67. This
            // is only the larger value while RpmMaximoDoMotor ≥ RpmMinimoDoMotor.
            DoseMaxima = (RpmMaximoDoMotor * Calibracao * TamanhoPadraoHectare) /
                         (velocidadeTeoricaVeiculoMs * larguraDaAplicacao * ValorDeUmMinutoEmSegundos);
        }

        // With no maximum target, the row is within limits when the single target lies between
        // DoseMinima and DoseMaxima, inclusive.
        if (doseTeoricaMax is null)
        {
            DoseTeoricaDentroDoLimite = DoseMinima <= doseTeoricaMin && DoseMaxima >= doseTeoricaMin;
            DoseUpArrow = null;
        }
        else
        {
            // With a target range, the whole range must fit inside the reachable doses.
            DoseTeoricaDentroDoLimite = DoseMinima <= doseTeoricaMin && DoseMaxima >= doseTeoricaMax;
            if (!DoseTeoricaDentroDoLimite)
            {
                // The order of the checks matters. null means the range overshoots on both sides,
                // false means even the lowest reachable dose is above the range, and true means
                // the highest is below it.
                if (DoseMinima > doseTeoricaMin && DoseMaxima < doseTeoricaMax) DoseUpArrow = null;
                else if (DoseMinima > doseTeoricaMin) DoseUpArrow = false;
                else if (DoseMaxima < doseTeoricaMax) DoseUpArrow = true;
            }
            else DoseUpArrow = null;
        }
    }
}
