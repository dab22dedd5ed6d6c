using System.Diagnostics.CodeAnalysis;

namespace OblaRo;

public static partial class ParsableHelper
{
    /// <summary>
    /// Parses with no format provider; what that means is up to the type's own parser.
    /// </summary>
    public static bool TryParse<T>([NotNullWhen(true)] string? s, [MaybeNullWhen(false)] out T result) where T : IParsable<T>
        => TryParse(s, null, out result);

    /// <summary>
    /// Calls the type's Parse, so types can build their TryParse on it; a null string or a
    /// format, overflow or argument error gives false.
    /// </summary>
    public static bool TryParse<T>([NotNullWhen(true)] string? s, IFormatProvider? provider, [MaybeNullWhen(false)] out T result) where T : IParsable<T>
    {
        if (s is not null)
        {
            try
            {
                result = T.Parse(s, provider);
                return true;
            }
            catch (Exception ex) when (ex is FormatException or OverflowException or ArgumentException)
            {
            }
        }

        result = default;
        return false;
    }
}
