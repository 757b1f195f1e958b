namespace Solribex.Maquina.Controladores.ControladorFertil.ModeloApresentacao.Base;

/// <summary> Dados de um tanque na tela de abastecimento. </summary>
public partial class DadosTanqueProdutos : ObservableObject
{
    /// <summary> Nome do produto </summary>
    [ObservableProperty]
    public partial string Nome { get; set; } = string.Empty;

    /// <summary> Capacidade do tanque (kg) </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(LimiteAbastecimento))]
    public partial float Capacidade { get; set; }

    /// <summary> Porcentagem do nível de alarme </summary>
    [ObservableProperty]
    public partial float PorcentagemNivelDoAlarme { get; set; }

    /// <summary> Nível atual do tanque (kg) </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(LimiteAbastecimento))]
    public partial float TanqueAtualEmKg { get; set; }

    /// <summary> Tanque escolhido para abastecer </summary>
    [ObservableProperty]
    public partial bool Selecionado { get; set; }

    /// <summary> Quantidade digitada (kg); vazia enche o tanque até a capacidade </summary>
    [ObservableProperty]
    public partial float? Abastecer { get; set; }

    /// <summary> Espaço livre no tanque (kg) </summary>
    public float LimiteAbastecimento => Capacidade - TanqueAtualEmKg;
}
