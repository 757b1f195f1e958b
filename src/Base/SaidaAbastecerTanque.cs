/*
 * Holds per-slot output for P1 to P3: a float level and a bool flag each, defaulting to zero and
 * false.
 */
namespace Solribex.Maquina.Controladores.ControladorFertil.ModeloApresentacao.Base;

public class SaidaAbastecerTanque
{
    public float NivelTanqueP1 { get; set; }
    public float NivelTanqueP2 { get; set; }
    public float NivelTanqueP3 { get; set; }
    public bool AbasteceuP1 { get; set; }
    public bool AbasteceuP2 { get; set; }
    public bool AbasteceuP3 { get; set; }
}
