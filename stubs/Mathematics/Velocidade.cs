// Substituto da biblioteca do fabricante (Solribex.Mathematics.Model.Dimensions.Speed): metros por segundo e a
// conversao de km/h.
namespace Solribex.Mathematics.Model.Dimensions.Speed;

public readonly record struct MetrePerSecond(float Value);

public static class Conversion
{
    public static MetrePerSecond ToMetrePerSecond(KilometrePerHour velocidade) => new(velocidade.Value / 3.6f);
}
