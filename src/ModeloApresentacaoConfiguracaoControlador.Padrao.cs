namespace Solribex.Maquina.Controladores.ControladorFertil.ModeloApresentacao;

public partial class ModeloApresentacaoConfiguracaoControlador
{
    /// <summary> Nada a preparar: os valores padrao (velocidade 10, 50 voltas, 100 rpm) entram em CarregaProdutos. </summary>
    private Task DefinirValoresPadrao() => Task.CompletedTask;
}
