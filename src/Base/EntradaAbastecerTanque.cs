/*
 * Carries tank-filling input for three product slots, P1 to P3: a product count, and for each slot
 * a name plus three float readings, all as plain settable properties.
 */
namespace Solribex.Maquina.Controladores.ControladorFertil.ModeloApresentacao.Base;

public class EntradaAbastecerTanque
{
    /// <summary>
    /// Leaves every number at zero and every name at the empty string from the property
    /// initializers, for callers that set properties one at a time.
    /// </summary>
    public EntradaAbastecerTanque() { }
    /// <summary>
    /// Copies each argument into the property of the same name, storing values as given, with P1,
    /// P2, P3 order inside each group of parameters.
    /// </summary>
    public EntradaAbastecerTanque(int quantidadeProduto, string nomeProdutoP1, string nomeProdutoP2, string nomeProdutoP3, float tanqueP1, float tanqueP2, float tanqueP3, float porcentagemNivelTanqueP1, float porcentagemNivelTanqueP2, float porcentagemNivelTanqueP3, float nivelTanqueP1, float nivelTanqueP2, float nivelTanqueP3)
    {
        QuantidadeProduto = quantidadeProduto;
        NomeProdutoP1 = nomeProdutoP1;
        NomeProdutoP2 = nomeProdutoP2;
        NomeProdutoP3 = nomeProdutoP3;
        TanqueP1 = tanqueP1;
        TanqueP2 = tanqueP2;
        TanqueP3 = tanqueP3;
        PorcentagemNivelTanqueP1 = porcentagemNivelTanqueP1;
        PorcentagemNivelTanqueP2 = porcentagemNivelTanqueP2;
        PorcentagemNivelTanqueP3 = porcentagemNivelTanqueP3;
        NivelTanqueP1 = nivelTanqueP1;
        NivelTanqueP2 = nivelTanqueP2;
        NivelTanqueP3 = nivelTanqueP3;
    }

    public int QuantidadeProduto { get; set; }
    public string NomeProdutoP1 { get; set; } = string.Empty;
    public string NomeProdutoP2 { get; set; } = string.Empty;
    public string NomeProdutoP3 { get; set; } = string.Empty;
    public float TanqueP1 { get; set; }
    public float TanqueP2 { get; set; }
    public float TanqueP3 { get; set; }
    public float PorcentagemNivelTanqueP1 { get; set; }
    public float PorcentagemNivelTanqueP2 { get; set; }
    public float PorcentagemNivelTanqueP3 { get; set; }
    public float NivelTanqueP1 { get; set; }
    public float NivelTanqueP2 { get; set; }
    public float NivelTanqueP3 { get; set; }
}
