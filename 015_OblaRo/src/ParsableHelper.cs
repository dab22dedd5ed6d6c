using System.Diagnostics.CodeAnalysis;

namespace OblaRo;

public static partial class ParsableHelper
{
    /// <summary>
    /// Parses with no format provider; what that means is up to the type's own parser.
    /// </summary>
    public static bool TryParse<T>([NotNullWhen(true)] string? s, [MaybeNullWhen(false)] out T result) where T : IParsable<T>
        => TryParse(s, null, out result);
}
