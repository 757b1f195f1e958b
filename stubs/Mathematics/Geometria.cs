// Substituto da biblioteca do fabricante (Solribex.Mathematics): pontos e retangulos no plano.
namespace Solribex.Mathematics.Model.Geometry.DoublePrecision;

public readonly record struct Point2D(double X, double Y)
{
    public double DistanceTo(Point2D outro) => Math.Sqrt(((X - outro.X) * (X - outro.X)) + ((Y - outro.Y) * (Y - outro.Y)));
}

/// <summary> Retangulo alinhado aos eixos, dado por dois cantos opostos. </summary>
public readonly struct Rectangle2D
{
    public Rectangle2D(ref Point2D canto1, ref Point2D canto2)
    {
        Min = new(Math.Min(canto1.X, canto2.X), Math.Min(canto1.Y, canto2.Y));
        Max = new(Math.Max(canto1.X, canto2.X), Math.Max(canto1.Y, canto2.Y));
    }

    public Point2D Min { get; }

    public Point2D Max { get; }
}
