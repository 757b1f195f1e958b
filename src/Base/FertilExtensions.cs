using System.Diagnostics.CodeAnalysis;
using System.Drawing;
using Solribex.Mathematics.Model.Geographic;
using Solribex.Mathematics.Model.Geometry.DoublePrecision;

namespace Solribex.Maquina.Controladores.ControladorFertil.ModeloApresentacao.Base;

/// <summary>
///     Providencia metodos auxiliares para o funcionamento de miscelaneas com o controlador de aplicacao.
/// </summary>
public static class FertilExtensions
{
    /// <summary>
    /// Width and height are full extents, centred on the point. Centre (10,20) with width 4 and
    /// height 2 gives corners (8,19) and (12,21).
    /// </summary>
    public static Rectangle2D CreateRectangleFromCenterPoint(Point2D centerPoint, float width, float height)
    {
        Point2D leftTop = new(
            centerPoint.X - (width / 2),
            centerPoint.Y - (height / 2));

        Point2D bottomRight = new(
            centerPoint.X + (width / 2),
            centerPoint.Y + (height / 2));
        return new Rectangle2D(ref leftTop, ref bottomRight);
    }

    /// <summary>
    /// Uses the UTM coordinate values directly, so width and height are in the same units as those
    /// coordinates.
    /// </summary>
    public static Rectangle2D CreateRectangleFromCenterPoint(PositionUtm2D centerPoint, float width, float height)
    {
        Point2D leftTop = new(
            centerPoint.Value.X - (width / 2),
            centerPoint.Value.Y - (height / 2));

        Point2D bottomRight = new(
            centerPoint.Value.X + (width / 2),
            centerPoint.Value.Y + (height / 2));
        return new Rectangle2D(ref leftTop, ref bottomRight);
    }
    
    public static void AddRange<T>(this ICollection<T> destination,
        IEnumerable<T> source)
    {
        // A null source or destination is ignored without throwing, so nothing is added.
        if (source is null || destination is null)
        {
            return;
        }

        foreach (T item in source)
        {
            destination.Add(item);
        }
    }
    
    /// <summary>
    /// Returns the element of the given sequence that has the minimum key value,  or throws an exception if the sequence is empty.
    /// </summary>
    /// <typeparam name="TSource">The type of the elements of source.</typeparam>
    /// <typeparam name="TKey">The type of the key returned by keySelector.</typeparam>
    /// <param name="source">A sequence of values to determine the element of with minimal key value .</param>
    /// <param name="selector">A function to extract the key for each element.</param>
    /// <returns>The TSource value with the minimum key in the sequence.</returns>
    /// <exception cref="ArgumentNullException">source or selector is null.</exception>
    /// <exception cref="InvalidOperationException">source contains no elements.</exception>
    /// <remarks>The explicit value of <paramref name="selector"/> can be returned; no projection is performed.</remarks>
    public static TSource MinBy<TSource, TKey>(this IEnumerable<TSource> source, Func<TSource, TKey> selector)
    {
        // The named comparer argument binds this call to the private three-argument overload
        // below.
        return source.MinBy(selector, comparer: null);
    }
    
    
    /// <summary>
    /// Returns the point at which the polygon is centroid.
    /// </summary>
    /// <param name="edge">A polygon edge to determine the centroid.</param>
    /// <returns>The Position point value with the polygon centroid coordinates in the sequence.</returns>
    public static Position2D Centroid2(this GeoEdge2D edge)
    {
        // The UTM zone is taken from the first vertex, and the result is converted back using that
        // same zone, so the round trip stays consistent.
        UtmZoneRelative utmZoneRelative = new(edge[0]);
        var utmEdge = edge.ToUtm(utmZoneRelative);
        var segmentOf = utmEdge.SegmentOf();
        var pointAtUtm = segmentOf.GetPoint(((utmEdge.StartDistance + utmEdge.EndDistance) / 2).Value);
        PositionUtm2D positionUtm = PositionUtm2D.FromMetrePoint(pointAtUtm);
        return positionUtm.ToGcs(utmZoneRelative);
    }

    public static Color HexToColor(string hex)
    {
        // Only leading '#' characters are removed. A null input throws before any parsing.
        hex = hex.TrimStart('#');
        byte a = 255;   // Fully opaque

        byte r, g, b;
        // Six digits are RRGGBB with full opacity. Eight digits are AARRGGBB, alpha first.
        // "#FF8000" gives r=255, g=128, b=0.
        if (hex.Length == 6)
        {
            // Characters that are not hex digits make Convert.ToByte throw a FormatException.
            r = Convert.ToByte(hex.Substring(0, 2), 16);
            g = Convert.ToByte(hex.Substring(2, 2), 16);
            b = Convert.ToByte(hex.Substring(4, 2), 16);
        }
        else if (hex.Length == 8)
        {
            a = Convert.ToByte(hex.Substring(0, 2), 16);
            r = Convert.ToByte(hex.Substring(2, 2), 16);
            g = Convert.ToByte(hex.Substring(4, 2), 16);
            b = Convert.ToByte(hex.Substring(6, 2), 16);
        }
        else
        {
            throw new ArgumentException("Invalid hex color format. Must be 6 or 8 characters long.");
        }

        return Color.FromArgb(a, r, g, b);
    }
    
    /// <summary>
    /// Returns the minimal element of the given sequence, based on the given key selector.
    /// </summary>
    /// <typeparam name="TSource">The type of the elements of source.</typeparam>
    /// <typeparam name="TKey">The type of the key returned by keySelector.</typeparam>
    /// <param name="source">A sequence of values to determine the minimal element of.</param>
    /// <param name="selector">A function to extract the key for each element.</param>
    /// <param name="comparer">The comparer to use to compare keys. If null, the default comparer for TKey is used.</param>
    /// <returns>The TSource value with the minimum key in the sequence.</returns>
    /// <exception cref="ArgumentNullException">source or selector is null.</exception>
    /// <exception cref="InvalidOperationException">source contains no elements.</exception>
    /// <remarks>The explicit value of <paramref name="selector"/> can be returned; no projection is performed.</remarks>
    private static TSource MinBy<TSource, TKey>(
        this IEnumerable<TSource> source,
        Func<TSource, TKey> selector,
        IComparer<TKey>? comparer)
    {
        ArgumentNullException.ThrowIfNull(source);
        ArgumentNullException.ThrowIfNull(selector);
        // A null comparer falls back to the default ordering for TKey.
        comparer ??= Comparer<TKey>.Default;

        using IEnumerator<TSource> sourceIterator = source.GetEnumerator();
        // Throws on an empty sequence rather than returning default.
        if (!sourceIterator.MoveNext())
        {
            throw new InvalidOperationException("Sequence contains no elements");
        }

        TSource min = sourceIterator.Current;
        TKey minKey = selector(min);

        while (sourceIterator.MoveNext())
        {
            TSource candidate = sourceIterator.Current;
            TKey candidateProjected = selector(candidate);
            // The comparison is strict, so among equal keys the first element wins.
            if (comparer.Compare(candidateProjected, minKey) < 0)
            {
                min = candidate;
                minKey = candidateProjected;
            }
        }
        return min;
    }
    
    /// <summary>
    /// Returns the maximum element of the given sequence, based on the given key selector.
    /// </summary>
    /// <typeparam name="TSource">The type of the elements of source.</typeparam>
    /// <typeparam name="TKey">The type of the key returned by keySelector.</typeparam>
    /// <param name="source">A sequence of values to determine the maximum element of.</param>
    /// <param name="selector">A function to extract the key for each element.</param>
    /// <param name="comparer">The comparer to use to compare keys. If null, the default comparer for TKey is used.</param>
    /// <returns>The TSource value with the maximum key in the sequence.</returns>
    /// <exception cref="ArgumentNullException">source or selector is null.</exception>
    /// <exception cref="InvalidOperationException">source contains no elements.</exception>
    /// <remarks>The explicit value of <paramref name="selector"/> can be returned; no projection is performed.</remarks>
    private static TSource MaxBy<TSource, TKey>(
        this IEnumerable<TSource> source,
        Func<TSource, TKey> selector,
        IComparer<TKey>? comparer)
    {
        ArgumentNullException.ThrowIfNull(source);
        ArgumentNullException.ThrowIfNull(selector);
        comparer ??= Comparer<TKey>.Default;

        using IEnumerator<TSource> sourceIterator = source.GetEnumerator();
        if (!sourceIterator.MoveNext())
        {
            throw new InvalidOperationException("Sequence contains no elements");
        }

        var max = sourceIterator.Current;
        var maxKey = selector(max);

        while (sourceIterator.MoveNext())
        {
            var candidate = sourceIterator.Current;
            var candidateProjected = selector(candidate);
            // The comparison is strict here too, so among equal maximum keys the earliest element
            // is kept.
            if (comparer.Compare(candidateProjected, maxKey) > 0)
            {
                max = candidate;
                maxKey = candidateProjected;
            }
        }

        return max;
    }
}
