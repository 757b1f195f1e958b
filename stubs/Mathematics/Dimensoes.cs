// Substituto da biblioteca do fabricante (Solribex.Mathematics.Model.Dimensions): unidades de medida.
namespace Solribex.Mathematics.Model.Dimensions.Length
{
    public readonly record struct Metre(float Value)
    {
        public static Metre operator +(Metre a, Metre b) => new(a.Value + b.Value);

        public static Metre operator /(Metre a, float b) => new(a.Value / b);
    }
}
