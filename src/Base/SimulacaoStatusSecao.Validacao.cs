using System.ComponentModel;

namespace Solribex.Maquina.Controladores.ControladorFertil.ModeloApresentacao.Base;

public partial class SimulacaoStatusSecao
{
    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    /// False when the motor of an active section is found not turning (rpm 0, or the same lap count in its
    /// last two readings) at three checks in a row; the run command is then sent again. A section that is
    /// off, without communication or with no theoretical rpm passes.
    /// </summary>
    public bool ValidarRpmLigado()
    {
        if (!Status || SemComunicacao || IdentidadeComponente is null || RpmTeorico <= 0 || (RpmAtual > 0 && VoltasAtual != voltasAnterior))
        {
            leituraRpmBaixas = 0;
            return true;
        }

        if (++leituraRpmBaixas < 3)
            return true;

        // The count starts over before the command is sent again, so a failed send that checks again
        // cannot send it once more.
        leituraRpmBaixas = 0;
        ComandoAtualizarRpmEletronica.Execute(this);
        return false;
    }
}
