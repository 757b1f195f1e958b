using Solribex.Maquina.Embarcado.Componentes.Mensagens.ModuloFrequencia.ControladoresMotorPosicional.Dados;

namespace Solribex.Maquina.Controladores.ControladorFertil.ModeloApresentacao;

/// <summary>
/// The missing part of the partial class: the twin of the hydraulic screen's EstaZerada.
/// </summary>
public partial class ModeloApresentacaoConfiguracaoMotorPosicionalAvancado
{
    /// <summary>
    /// "Zeroed" means equal, by value, to a newly built configuration (every field 0 or false).
    /// </summary>
    private bool EstaZerada(ConfiguracaoControladorMotorPosicional config) => config == new ConfiguracaoControladorMotorPosicional();
}
