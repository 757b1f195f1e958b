/*
 * Declares a three-value status color enumeration: green, yellow, red.
 */
namespace Solribex.Maquina.Controladores.ControladorFertil.ModeloApresentacao.Base
{
    public enum CorStatus
    {
        /// <summary>
        /// Implicit values run 0, 1, 2 in this order.
        /// </summary>
        Verde,
        Amarelo,
        Vermelho
    }
}
