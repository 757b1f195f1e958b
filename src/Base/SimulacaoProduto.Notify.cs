/*
 * Gives SimulacaoProduto the standard PropertyChanged event, through which listeners learn which
 * of its properties changed.
 */
using System.ComponentModel;

namespace Solribex.Maquina.Controladores.ControladorFertil.ModeloApresentacao.Base;

public partial class SimulacaoProduto
{
    public event PropertyChangedEventHandler? PropertyChanged;
}
