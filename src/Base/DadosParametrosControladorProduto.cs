namespace Solribex.Maquina.Controladores.ControladorFertil.ModeloApresentacao.Base;

/// <summary> Parametros de calibracao de um produto na tela de configuracao do controlador. </summary>
public partial class DadosParametrosControladorProduto : ObservableObject
{
    /// <summary> Nome do produto </summary>
    [ObservableProperty]
    public partial string NomeProduto { get; set; } = string.Empty;

    /// <summary> Voltas do motor na calibracao </summary>
    [ObservableProperty]
    public partial int VoltasCalibracao { get; set; }

    /// <summary> Rotacao do motor na calibracao (rpm) </summary>
    [ObservableProperty]
    public partial float RpmCalibracao { get; set; }
}
