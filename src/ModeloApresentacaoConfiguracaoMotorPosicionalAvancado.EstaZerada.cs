using Solribex.Maquina.Embarcado.Componentes.Mensagens.ModuloFrequencia.ControladoresMotorPosicional.Dados;

namespace Solribex.Maquina.Controladores.ControladorFertil.ModeloApresentacao;

public partial class ModeloApresentacaoConfiguracaoMotorPosicionalAvancado
{
    /// <summary>
    /// "Zeroed" means equal, by value, to a newly built configuration (every field 0 or false).
    /// </summary>
    private bool EstaZerada(ConfiguracaoControladorMotorPosicional config) => config == new ConfiguracaoControladorMotorPosicional();
}
