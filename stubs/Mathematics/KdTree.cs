// Substituto da biblioteca do fabricante (Solribex.Mathematics.Infraestrutura.KDTree): arvore 2D de
// pontos (longitude, latitude) com busca dos vizinhos mais proximos.
using Solribex.Mathematics.Model.Geographic;
using Solribex.Mathematics.Model.Geometry.DoublePrecision;

namespace Solribex.Mathematics.Infraestrutura.KDTree.Constrained.DoublePrecision;

public readonly record struct NearestResult<T>(T Value, double Distance);

public sealed class TreeNode2D<T>
{
    private readonly Point2D ponto;
    private readonly T valor;
    private readonly int eixo;
    private readonly TreeNode2D<T>? esquerda, direita;

    private TreeNode2D(List<(Point2D Ponto, T Valor)> itens, int eixo)
    {
        itens.Sort((a, b) => eixo == 0 ? a.Ponto.X.CompareTo(b.Ponto.X) : a.Ponto.Y.CompareTo(b.Ponto.Y));
        int meio = itens.Count / 2;
        (ponto, valor, this.eixo) = (itens[meio].Ponto, itens[meio].Valor, eixo);
        if (meio > 0)
            esquerda = new(itens.GetRange(0, meio), 1 - eixo);
        if (meio + 1 < itens.Count)
            direita = new(itens.GetRange(meio + 1, itens.Count - meio - 1), 1 - eixo);
    }

    /// <summary> Constroi a arvore; null se nao ha itens. </summary>
    public static TreeNode2D<T>? Construir(IEnumerable<(Position2D Posicao, T Valor)> itens)
    {
        var lista = itens.Select(i => (new Point2D(i.Posicao.Longitude, i.Posicao.Latitude), i.Valor)).ToList();
        return lista.Count == 0 ? null : new(lista, 0);
    }

    /// <summary> Ate maxReturn itens, do mais proximo ao mais distante; distance &lt; 0 e sem limite. </summary>
    public IEnumerable<NearestResult<T>> NearestNeighbours(Position2D posicao, int maxReturn, double distance)
    {
        var melhores = new List<NearestResult<T>>();
        Buscar(new(posicao.Longitude, posicao.Latitude), maxReturn, distance < 0 ? double.MaxValue : distance, melhores);
        return melhores;
    }

    private void Buscar(Point2D alvo, int max, double limite, List<NearestResult<T>> melhores)
    {
        double d = ponto.DistanceTo(alvo);
        if (d <= limite && (melhores.Count < max || d < melhores[^1].Distance))
        {
            melhores.Insert(melhores.FindIndex(m => m.Distance > d) is var i and >= 0 ? i : melhores.Count, new(valor, d));
            if (melhores.Count > max)
                melhores.RemoveAt(max);
        }

        double delta = eixo == 0 ? alvo.X - ponto.X : alvo.Y - ponto.Y;
        (delta < 0 ? esquerda : direita)?.Buscar(alvo, max, limite, melhores);
        if (Math.Abs(delta) <= limite && (melhores.Count < max || Math.Abs(delta) < melhores[^1].Distance))
            (delta < 0 ? direita : esquerda)?.Buscar(alvo, max, limite, melhores);
    }
}
