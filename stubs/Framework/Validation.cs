// Substituto da biblioteca do fabricante (Solribex.Validation): pre-condicoes que lancam excecao.
using System.Diagnostics.CodeAnalysis;

namespace Solribex.Validation;

public static class Requires
{
    public static void NotNull<T>([NotNull] T? value, string? parameterName = null)
    {
        if (value is null)
            throw new ArgumentNullException(parameterName);
    }
}

public static class Verify
{
    public static void Operation([DoesNotReturnIf(false)] bool condition, string message)
    {
        if (!condition)
            throw new InvalidOperationException(message);
    }
}
