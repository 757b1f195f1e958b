// Substituto da biblioteca do fabricante (Solribex.Mathematics.Model.TimeDate): data e hora em segundos
// inteiros (UTC) contados desde a epoca Solribex (1 jan 2000); a diferenca de duas datas e um Second.
using Solribex.Mathematics.Model.Dimensions.Time;

namespace Solribex.Mathematics.Model.TimeDate;

public readonly record struct Ano(int Value);

public readonly record struct CoarseSolribexEpochDateTime(long Segundos)
{
    private static readonly DateTime Origem = new(2000, 1, 1, 0, 0, 0, DateTimeKind.Utc);

    public static CoarseSolribexEpochDateTime Epoch => new(0);

    public static CoarseSolribexEpochDateTime Now => FromDateTime(DateTime.UtcNow);

    public static CoarseSolribexEpochDateTime FromDateTime(DateTime data) => new((long)(data.ToUniversalTime() - Origem).TotalSeconds);

    public DateTime DateTime => Origem.AddSeconds(Segundos);

    public int Day => DateTime.Day;

    public int Month => DateTime.Month;

    public Ano Year => new(DateTime.Year);

    public int Hour => DateTime.Hour;

    public int Minute => DateTime.Minute;

    public static Second operator -(CoarseSolribexEpochDateTime a, CoarseSolribexEpochDateTime b) => new(a.Segundos - b.Segundos);
}
