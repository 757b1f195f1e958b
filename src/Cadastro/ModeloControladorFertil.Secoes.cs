using Solribex.Maquina.Mensagens.ModuloEmbarcado.Componentes.Dados;
using Solribex.Maquina.Mensagens.ModuloEmbarcado.ComponentesTeorico.Dados;

namespace Solribex.Maquina.Controladores.ControladorFertil.ModeloApresentacao.Cadastro;

/// <summary> Lugar de motor de uma secao: o produto (1 a 3), a secao (de 0) e o motor atribuido. </summary>
public sealed record IdentidadeSecaoMotor(int Produto, int Secao, IdentidadeComponente Componente);

/// <summary> Limites de rotacao gravados para o lugar; null enquanto a secao nao foi calibrada. </summary>
public sealed record SecaoMotor(IdentidadeSecaoMotor Id, int? RpmMinimo, int? RpmMaximo);

public abstract partial class ModeloControladorFertil
{
    /// <summary> O componente geral do dispositivo (nos tipos Zalrevia, o motor unico de todas as secoes). </summary>
    public IdentidadeComponente? AcionamentoGeralIdentidadeComponente => DispositivoControlando?.ComponenteTeorico1.IdentidadeComponente;

    /// <summary>
    /// Os lugares de motor das secoes que tem motor (ComponenteTeorico0/2/4 para os produtos 1/2/3), com os
    /// limites RpmMinimoPn/RpmMaximoPn dos parametros da secao.
    /// </summary>
    public IEnumerable<SecaoMotor> Secoes => (DispositivoControlando?.SecoesComponente ?? []).SelectMany((c, i) =>
        new (int Produto, ComponenteTeorico Lugar, float? Minimo, float? Maximo)[]
        {
            (1, c.ComponenteTeorico0, ParametrosSecaoEditavel[i].RpmMinimoP1, ParametrosSecaoEditavel[i].RpmMaximoP1),
            (2, c.ComponenteTeorico2, ParametrosSecaoEditavel[i].RpmMinimoP2, ParametrosSecaoEditavel[i].RpmMaximoP2),
            (3, c.ComponenteTeorico4, ParametrosSecaoEditavel[i].RpmMinimoP3, ParametrosSecaoEditavel[i].RpmMaximoP3),
        }.Where(l => l.Lugar.IdentidadeComponente is not null)
         .Select(l => new SecaoMotor(new(l.Produto, i, l.Lugar.IdentidadeComponente!), (int?)l.Minimo, (int?)l.Maximo)));
}
