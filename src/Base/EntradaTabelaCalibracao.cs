using Solribex.Maquina.Cadastro.ServicoAplicacao.DominioControlador.ModuloFertil.TiposControlador;

namespace Solribex.Maquina.Controladores.ControladorFertil.ModeloApresentacao.Base;

/// <summary>
///     Representa a entrada da tabela de calibração do tipo de controlador de fertilizante.
/// </summary>
public class EntradaTabelaCalibracao : ContemIdentidadeControladorFertil
{
    
    /// <summary>
    ///     Inicializa uma nova instância da <see cref="EntradaTabelaCalibracao" />.
    /// </summary>
    /// <param name="identidadeTipoControladorFertil">Identidade do tipo de controlador de fertilizante.</param>
    /// <param name="doseTeoricaP1Min">Menor dose teórica do produto P1.</param>
    /// <param name="doseTeoricaP2Min">Menor dose teórica do produto P2.</param>
    /// <param name="doseTeoricaP3Min">Menor dose teórica do produto P3.</param>
    /// <param name="doseTeoricaP1Max">Maior dose teórica do produto P1.</param>
    /// <param name="doseTeoricaP2Max">Maior dose teórica do produto P2.</param>
    /// <param name="doseTeoricaP3Max">Maior dose teórica do produto P3.</param>
    public EntradaTabelaCalibracao(IdentidadeTipoControladorFertil identidadeTipoControladorFertil, float doseTeoricaP1Min, float? doseTeoricaP2Min = null, float? doseTeoricaP3Min = null, float? doseTeoricaP1Max = null, float? doseTeoricaP2Max = null, float? doseTeoricaP3Max = null)
    {
        // Only P1's minimum is required. Every other bound stays null when not given, so callers
        // must check HasValue before comparing.
        IdentidadeTipoControladorFertil = identidadeTipoControladorFertil;
        DoseTeoricaP1Min = doseTeoricaP1Min;
        DoseTeoricaP2Min = doseTeoricaP2Min;
        DoseTeoricaP3Min = doseTeoricaP3Min;
        // A null maximum makes LinhaTabelaCalibracao treat the minimum as a single target instead
        // of a range.
        DoseTeoricaP1Max = doseTeoricaP1Max;
        DoseTeoricaP2Max = doseTeoricaP2Max;
        DoseTeoricaP3Max = doseTeoricaP3Max;
    }
    
    /// <summary>
    ///     Obtém a identidade do tipo de controlador de fertilizante.
    /// </summary>
    public IdentidadeTipoControladorFertil IdentidadeTipoControladorFertil { get; }
    
    /// <summary>
    ///     Menor dose teórica do produto P1.
    /// </summary>
    public float DoseTeoricaP1Min { get; }
    
    /// <summary>
    ///     Menor dose teórica do produto P2.
    /// </summary>
    public float? DoseTeoricaP2Min { get; }
    
    /// <summary>
    ///     Menor dose teórica do produto P3.
    /// </summary>
    public float? DoseTeoricaP3Min { get; }
    
    /// <summary>
    ///     Maior dose teórica do produto P1.
    /// </summary>
    public float? DoseTeoricaP1Max { get; }
    
    /// <summary>
    ///     Maior dose teórica do produto P2.
    /// </summary>
    public float? DoseTeoricaP2Max { get; }
    
    /// <summary>
    ///     Maior dose teórica do produto P3.
    /// </summary>
    public float? DoseTeoricaP3Max { get; }
}
