using System.Globalization;

namespace OblaRo.Extensions;

public static class TimeSpanExtensions
{
    public static TimeSpan Constrain(this TimeSpan t, TimeSpan min, TimeSpan max) => t < min ? min : t > max ? max : t;

    /// <summary>
    /// Keeps the time within the range; an empty range leaves it as it is.
    /// </summary>
    public static TimeSpan Constrain(this TimeSpan t, TimeRange range) => range.IsEmpty ? t : t.Constrain(range.Begin, range.End);

    public static bool IsBetween(this TimeSpan t, TimeSpan min, TimeSpan max) => min <= t && t <= max;

    /// <summary>
    /// The range from this time to <paramref name="end"/>.
    /// </summary>
    public static TimeRange To(this TimeSpan begin, TimeSpan end) => new(begin, end);

    /// <summary>
    /// Rounds to <paramref name="digits"/> decimals of a second, e.g. 1.26 s to 1.3 s with 1.
    /// </summary>
    public static TimeSpan Round(this TimeSpan t, int digits = 0) => TimeSpan.FromSeconds(Math.Round(t.TotalSeconds, digits));

    /// <summary>
    /// Rounds down to <paramref name="digits"/> decimals of a second, e.g. 1.29 s to 1.2 s with 1.
    /// </summary>
    public static TimeSpan RoundDown(this TimeSpan t, int digits = 0)
    {
        var scale = Math.Pow(10, digits);
        return TimeSpan.FromSeconds(Math.Floor(t.TotalSeconds * scale) / scale);
    }

    public static TimeSpan Sum(this IEnumerable<TimeSpan> times) => times.Aggregate(TimeSpan.Zero, (sum, t) => sum + t);

    public static TimeSpan Sum<T>(this IEnumerable<T> items, Func<T, TimeSpan> selector) => items.Select(selector).Sum();

    /// <summary>
    /// Hours, minutes and seconds with <paramref name="decimals"/> digits of the second, e.g.
    /// "01:02:03.45"; without <paramref name="showZeroHours"/> an hour under one reads "02:03.45".
    /// </summary>
    public static string ToDurationString(this TimeSpan t, int decimals = 0, bool showZeroHours = true)
    {
        var sign = t < TimeSpan.Zero ? "-" : string.Empty;
        t = t.Duration();
        var hours = (long)t.TotalHours;
        var text = hours > 0 || showZeroHours
            ? string.Format(CultureInfo.InvariantCulture, "{0}{1:00}:{2:00}:{3:00}", sign, hours, t.Minutes, t.Seconds)
            : string.Format(CultureInfo.InvariantCulture, "{0}{1:00}:{2:00}", sign, t.Minutes, t.Seconds);
        if (decimals <= 0)
            return text;

        var fraction = (t.Ticks % TimeSpan.TicksPerSecond).ToString("0000000", CultureInfo.InvariantCulture);
        return text + "." + fraction[..Math.Min(decimals, fraction.Length)];
    }
}
