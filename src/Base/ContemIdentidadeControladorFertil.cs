using Solribex.Maquina.Cadastro.ServicoAplicacao.DominioControlador.ModuloFertil.TiposControlador;

namespace Solribex.Maquina.Controladores.ControladorFertil.ModeloApresentacao.Base
{
    /// <summary>
    /// Display models implement this to expose the controller kind as the typed identity, so
    /// consumers never need to compare raw kind values.
    /// </summary>
    public interface ContemIdentidadeControladorFertil
    {
        /// <summary>
        /// Casos em que a propriedade é todo modelo apresentação deve usar o identificador tipado.
        /// </summary>
        IdentidadeTipoControladorFertil IdentidadeTipoControladorFertil { get; }
    }
}
