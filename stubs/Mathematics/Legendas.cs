// Substituto da biblioteca do fabricante (Solribex.Mathematics.Model.Drawing): legendas de mapa por
// classes (limites superiores de cada classe e a cor de cada uma, do verde ao vermelho).
namespace Solribex.Mathematics.Model.Drawing;

public sealed record LegendWithPaint(string Tipo, float[] Limites)
{
    /// <summary> Uma cor ARGB por classe, em degrade do verde ao vermelho. </summary>
    public uint[] Cores => Limites.Select((_, i) => 0xFF000000u | ((uint)(255 * i / Math.Max(1, Limites.Length - 1)) << 16)
        | ((uint)(255 - (255 * i / Math.Max(1, Limites.Length - 1))) << 8)).ToArray();

    /// <summary> Classes com o mesmo numero de valores. </summary>
    public static LegendWithPaint Quantil(IEnumerable<float> valores, int classes)
    {
        var v = valores.Order().ToArray();
        return new(nameof(Quantil), v.Length == 0 ? [] : Enumerable.Range(1, classes).Select(i => v[Math.Max(0, (v.Length * i / classes) - 1)]).Distinct().ToArray());
    }

    /// <summary> Classes de mesma largura entre o minimo e o maximo. </summary>
    public static LegendWithPaint MesmoIntervalo(IEnumerable<float> valores, int classes)
    {
        var v = valores.ToArray();
        return v.Length == 0 ? new(nameof(MesmoIntervalo), []) :
            new(nameof(MesmoIntervalo), Enumerable.Range(1, classes).Select(i => v.Min() + ((v.Max() - v.Min()) * i / classes)).Distinct().ToArray());
    }

    /// <summary> Limites na media menos/mais 1 e 2 desvios padrao, e o maximo. </summary>
    public static LegendWithPaint DesvioPadrao(IEnumerable<float> valores)
    {
        var v = valores.ToArray();
        if (v.Length == 0)
            return new(nameof(DesvioPadrao), []);
        float media = v.Average(), desvio = (float)Math.Sqrt(v.Average(x => (x - media) * (x - media)));
        return new(nameof(DesvioPadrao), new[] { media - (2 * desvio), media - desvio, media + desvio, media + (2 * desvio), v.Max() }.Where(x => x <= v.Max()).Distinct().ToArray());
    }

    /// <summary> Quebras naturais de Jenks (minima variancia dentro das classes). </summary>
    public static LegendWithPaint QuebrasNaturais(IEnumerable<float> valores, int classes)
    {
        var v = valores.Order().ToArray();
        int n = v.Length, k = Math.Min(classes, n);
        if (n == 0)
            return new(nameof(QuebrasNaturais), []);
        var custo = new double[k + 1, n + 1];
        var corte = new int[k + 1, n + 1];
        for (int c = 0; c <= k; c++)
            for (int j = 0; j <= n; j++)
                custo[c, j] = double.MaxValue;
        custo[0, 0] = 0;
        for (int c = 1; c <= k; c++)
            for (int j = c; j <= n; j++)
            {
                double soma = 0, soma2 = 0;
                for (int i = j; i >= c; i--)
                {
                    soma += v[i - 1];
                    soma2 += v[i - 1] * (double)v[i - 1];
                    double total = custo[c - 1, i - 1] + soma2 - (soma * soma / (j - i + 1));
                    if (custo[c - 1, i - 1] < double.MaxValue && total < custo[c, j])
                        (custo[c, j], corte[c, j]) = (total, i - 1);
                }
            }

        var limites = new float[k];
        for (int c = k, j = n; c > 0; j = corte[c, j], c--)
            limites[c - 1] = v[j - 1];
        return new(nameof(QuebrasNaturais), limites.Distinct().ToArray());
    }
}
