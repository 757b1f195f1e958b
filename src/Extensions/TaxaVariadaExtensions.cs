using Solribex.Maquina.Cadastro.ModeloAplicacao.DominioControlador.CriacaoGeometria;

namespace Solribex.Maquina.Controladores.ControladorFertil.ModeloApresentacao.Extensions;

public static class TaxaVariadaExtensions
{
    /// <summary>
    /// Names of the attributes each geometry of the layer item carries, in the order the map layer lists them.
    /// </summary>
    public static string[] AttributesNames(this ItemGeometria item) => [.. item.Atributos.Keys];
}
