// Substituto da biblioteca do fabricante (Solribex.Mathematics.Model.Geographic):
// posicoes geograficas (graus, WGS84) e a conversao real UTM <-> geografico.
using Solribex.Mathematics.Model.Dimensions.Length;
using Solribex.Mathematics.Model.Geometry.DoublePrecision;

namespace Solribex.Mathematics.Model.Geographic;

/// <summary> Posicao geografica em graus. </summary>
public readonly record struct Position2D(double Longitude, double Latitude);

/// <summary> Fuso UTM (numero e hemisferio) em que se fazem as contas. </summary>
public readonly record struct UtmZoneRelative
{
    public UtmZoneRelative(Position2D referencia)
    {
        Zona = Math.Clamp((int)Math.Floor((referencia.Longitude + 180) / 6) + 1, 1, 60);
        Sul = referencia.Latitude < 0;
    }

    public int Zona { get; }

    public bool Sul { get; }

    internal double MeridianoCentral => ((Zona - 1) * 6) - 180 + 3;
}

/// <summary> Posicao em metros no fuso UTM. </summary>
public readonly record struct PositionUtm2D(Point2D Value)
{
    private const double A = 6378137.0;
    private const double F = 1 / 298.257223563;
    private const double K0 = 0.9996;
    private const double E2 = F * (2 - F);
    private const double Ep2 = E2 / (1 - E2);

    public static PositionUtm2D FromMetrePoint(Point2D ponto) => new(ponto);

    public static PositionUtm2D FromGcs(Position2D posicao, UtmZoneRelative zona)
    {
        double lat = posicao.Latitude * Math.PI / 180;
        double dLon = (posicao.Longitude - zona.MeridianoCentral) * Math.PI / 180;
        double n = A / Math.Sqrt(1 - (E2 * Math.Sin(lat) * Math.Sin(lat)));
        double t = Math.Tan(lat) * Math.Tan(lat);
        double c = Ep2 * Math.Cos(lat) * Math.Cos(lat);
        double a = Math.Cos(lat) * dLon;
        double m = Meridiano(lat);
        double x = (K0 * n * (a + ((1 - t + c) * Math.Pow(a, 3) / 6) + ((5 - (18 * t) + (t * t) + (72 * c) - (58 * Ep2)) * Math.Pow(a, 5) / 120))) + 500000;
        double y = K0 * (m + (n * Math.Tan(lat) * ((a * a / 2) + ((5 - t + (9 * c) + (4 * c * c)) * Math.Pow(a, 4) / 24) + ((61 - (58 * t) + (t * t) + (600 * c) - (330 * Ep2)) * Math.Pow(a, 6) / 720))));
        if (zona.Sul)
            y += 10000000;
        return new(new Point2D(x, y));
    }

    public Position2D ToGcs(UtmZoneRelative zona)
    {
        double x = Value.X - 500000;
        double y = zona.Sul ? Value.Y - 10000000 : Value.Y;
        double m = y / K0;
        double mu = m / (A * (1 - (E2 / 4) - (3 * E2 * E2 / 64) - (5 * E2 * E2 * E2 / 256)));
        double e1 = (1 - Math.Sqrt(1 - E2)) / (1 + Math.Sqrt(1 - E2));
        double phi1 = mu + (((3 * e1 / 2) - (27 * Math.Pow(e1, 3) / 32)) * Math.Sin(2 * mu)) + (((21 * e1 * e1 / 16) - (55 * Math.Pow(e1, 4) / 32)) * Math.Sin(4 * mu))
            + (151 * Math.Pow(e1, 3) / 96 * Math.Sin(6 * mu)) + (1097 * Math.Pow(e1, 4) / 512 * Math.Sin(8 * mu));
        double n1 = A / Math.Sqrt(1 - (E2 * Math.Sin(phi1) * Math.Sin(phi1)));
        double t1 = Math.Tan(phi1) * Math.Tan(phi1);
        double c1 = Ep2 * Math.Cos(phi1) * Math.Cos(phi1);
        double r1 = A * (1 - E2) / Math.Pow(1 - (E2 * Math.Sin(phi1) * Math.Sin(phi1)), 1.5);
        double d = x / (n1 * K0);
        double lat = phi1 - (n1 * Math.Tan(phi1) / r1 * ((d * d / 2) - ((5 + (3 * t1) + (10 * c1) - (4 * c1 * c1) - (9 * Ep2)) * Math.Pow(d, 4) / 24)
            + ((61 + (90 * t1) + (298 * c1) + (45 * t1 * t1) - (252 * Ep2) - (3 * c1 * c1)) * Math.Pow(d, 6) / 720)));
        double lon = (d - ((1 + (2 * t1) + c1) * Math.Pow(d, 3) / 6) + ((5 - (2 * c1) + (28 * t1) - (3 * c1 * c1) + (8 * Ep2) + (24 * t1 * t1)) * Math.Pow(d, 5) / 120)) / Math.Cos(phi1);
        return new(zona.MeridianoCentral + (lon * 180 / Math.PI), lat * 180 / Math.PI);
    }

    private static double Meridiano(double lat) =>
        A * (((1 - (E2 / 4) - (3 * E2 * E2 / 64) - (5 * E2 * E2 * E2 / 256)) * lat)
            - (((3 * E2 / 8) + (3 * E2 * E2 / 32) + (45 * E2 * E2 * E2 / 1024)) * Math.Sin(2 * lat))
            + (((15 * E2 * E2 / 256) + (45 * E2 * E2 * E2 / 1024)) * Math.Sin(4 * lat))
            - (35 * E2 * E2 * E2 / 3072 * Math.Sin(6 * lat)));
}

public static class ExtensoesGeograficas
{
    public static PositionUtm2D ToUtm(this Position2D posicao, UtmZoneRelative zona) => PositionUtm2D.FromGcs(posicao, zona);
}

/// <summary> Linha de posicoes geograficas. </summary>
public sealed class GeoEdge2D(IReadOnlyList<Position2D> vertices)
{
    public Position2D this[int indice] => vertices[indice];

    public UtmEdge2D ToUtm(UtmZoneRelative zona) => new(vertices.Select(v => v.ToUtm(zona).Value).ToList());
}

/// <summary> Linha em metros, medida do primeiro ao ultimo vertice. </summary>
public sealed class UtmEdge2D(IReadOnlyList<Point2D> vertices)
{
    public Metre StartDistance => new(0);

    public Metre EndDistance => new((float)SegmentOf().Comprimento);

    public Polyline2D SegmentOf() => new(vertices);
}

public sealed class Polyline2D(IReadOnlyList<Point2D> vertices)
{
    public double Comprimento => vertices.Zip(vertices.Skip(1), (a, b) => a.DistanceTo(b)).Sum();

    /// <summary> O ponto a uma distancia, medida ao longo da linha desde o primeiro vertice. </summary>
    public Point2D GetPoint(double distancia)
    {
        for (int i = 1; i < vertices.Count; i++)
        {
            double trecho = vertices[i - 1].DistanceTo(vertices[i]);
            if (distancia <= trecho && trecho > 0)
            {
                double f = distancia / trecho;
                return new(vertices[i - 1].X + ((vertices[i].X - vertices[i - 1].X) * f), vertices[i - 1].Y + ((vertices[i].Y - vertices[i - 1].Y) * f));
            }

            distancia -= trecho;
        }

        return vertices[^1];
    }
}

/// <summary> Poligono de posicoes geograficas (anel exterior), com teste de ponto no poligono. </summary>
public sealed record GeoPolygon2D(IReadOnlyList<Position2D> Vertices)
{
    public Position2D Centroide => new(Vertices.Average(v => v.Longitude), Vertices.Average(v => v.Latitude));

    /// <summary> Verdadeiro se a posicao esta dentro do poligono (regra par-impar); falso para null. </summary>
    public bool IsAt(Position2D? posicao)
    {
        if (posicao is not { } p)
            return false;
        bool dentro = false;
        for (int i = 0, j = Vertices.Count - 1; i < Vertices.Count; j = i++)
        {
            Position2D a = Vertices[i], b = Vertices[j];
            if ((a.Latitude > p.Latitude) != (b.Latitude > p.Latitude)
                && p.Longitude < ((b.Longitude - a.Longitude) * (p.Latitude - a.Latitude) / (b.Latitude - a.Latitude)) + a.Longitude)
                dentro = !dentro;
        }

        return dentro;
    }
}
