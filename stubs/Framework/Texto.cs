// Substituto da biblioteca do fabricante (Solribex): extensoes de texto.
using System.Diagnostics.CodeAnalysis;

namespace Solribex;

public static class ExtensoesTexto
{
    public static bool IsNullOrEmpty([NotNullWhen(false)] this string? texto) => string.IsNullOrEmpty(texto);
}
