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

    /// <summary>Whether the value has a time of day other than midnight.</summary>
    public static bool HasTime(this DateTime value) => value.TimeOfDay != TimeSpan.Zero;

    /// <summary>Whether there is a value and it has a time of day other than midnight.</summary>
    public static bool HasTime(this DateTime? value) => value is { } date && date.HasTime();

    /// <summary>Whether the value has a date other than the first day of year 1, where a time alone is kept.</summary>
    public static bool HasDate(this DateTime value) => value.Date != DateTime.MinValue.Date;

    /// <summary>
    /// The form transcripts show a date in, one that TranscriptToolkit.TryParseTranscriptDate
    /// reads back: "2024-03-05", with <paramref name="showTime"/> "2024-03-05 2:30 PM" when the
    /// value has a time of day, and "2:30 PM" without <paramref name="includeDate"/>.
    /// </summary>
    public static string ToTranscriptDateTimeString(this DateTime value, bool showTime = false, bool includeDate = true)
    {
        var hasTime = value.TimeOfDay != TimeSpan.Zero;
        var date = value.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
        var time = value.ToString("h:mm tt", CultureInfo.InvariantCulture);
        if (!includeDate)
            return time;
        return showTime && hasTime ? date + " " + time : date;
    }

    /// <summary>
    /// As <see cref="ToTranscriptDateTimeString(DateTime, bool, bool)"/>; an empty string when
    /// there is no value.
    /// </summary>
    public static string ToTranscriptDateTimeString(this DateTime? value, bool showTime = false, bool includeDate = true)
        => value.HasValue ? value.Value.ToTranscriptDateTimeString(showTime, includeDate) : string.Empty;

    /// <summary>The date alone in the transcript form, "2024-03-05".</summary>
    public static string ToTranscriptDateString(this DateTime value) => value.ToTranscriptDateTimeString();

    /// <summary>The date alone in the transcript form; an empty string when there is no value.</summary>
    public static string ToTranscriptDateString(this DateTime? value) => value.ToTranscriptDateTimeString();

    /// <summary>
    /// The time of day alone in the transcript form, "2:30 PM"; an empty string when there is no
    /// value or it has no time of day.
    /// </summary>
    public static string ToTranscriptTimeString(this DateTime? value)
        => value is { } date && date.TimeOfDay != TimeSpan.Zero ? date.ToTranscriptDateTimeString(includeDate: false) : string.Empty;
}
