// Substituto da biblioteca do fabricante (Solribex.Mathematics.Model.Dimensions): unidades de medida.
namespace Solribex.Mathematics.Model.Dimensions.Length
{
    public readonly record struct Metre(float Value)
    {
        public static Metre operator +(Metre a, Metre b) => new(a.Value + b.Value);

        public static Metre operator /(Metre a, float b) => new(a.Value / b);
    }
}

namespace Solribex.Mathematics.Model.Dimensions
{
    public readonly record struct Percent(float Value);
}

namespace Solribex.Mathematics.Model.Dimensions.Time
{
    public readonly record struct Second(float Value)
    {
        public float InMilliseconds => Value * 1000f;

        public static Second operator +(Second a, Second b) => new(a.Value + b.Value);
    }

    public readonly record struct Minute(float Value);

    public readonly record struct Millisecond(float Value);
}

namespace Solribex.Mathematics.Model.Dimensions.Speed
{
    public readonly record struct KilometrePerHour(float Value);
}

namespace Solribex.Mathematics.Model.Dimensions.Area
{
    public readonly record struct Hectare(double Value);

    public readonly record struct SquareMetre(double Value)
    {
        public Hectare ToHectare() => new(Value / 10000);
    }
}
