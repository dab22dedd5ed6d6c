using System.Globalization;

namespace OblaRo.Extensions;

public static class DateTimeExtensions
{
    /// <summary>
    /// The sortable ISO 8601 form, "2024-03-05T10:20:30.123" (or "2024-03-05" with
    /// <paramref name="dateOnly"/>), which sorts and compares as text.
    /// </summary>
    public static string ToIso8601(this DateTime value, bool dateOnly = false)
        => value.ToString(dateOnly ? "yyyy-MM-dd" : "yyyy-MM-dd'T'HH:mm:ss.fff", CultureInfo.InvariantCulture);
}
