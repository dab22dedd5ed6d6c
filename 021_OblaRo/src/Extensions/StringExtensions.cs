using OblaRo.Collections;

namespace OblaRo.Extensions;

/// <summary>
/// Text helpers used by the core: yes/no forms of flags, lists typed as one line, trimming of
/// ids.
/// </summary>
public static class StringExtensions
{
    /// <summary>
    /// <see cref="string.Format(string, object?[])"/> with this text as the format:
    /// "Opened {0}".Format(path).
    /// </summary>
    public static string Format(this string format, params object?[] args) => string.Format(format, args);

    /// <summary>
    /// Whether the text has letters and every one of them is a capital: "MR." and "Q2" are,
    /// "Mr." and "42" are not.
    /// </summary>
    public static bool IsUppercase(this string value) =>
        value.Any(char.IsLetter) && value.All(c => !char.IsLetter(c) || char.IsUpper(c));

    /// <summary>"yes" or "no", the form flags take in exported files and settings.</summary>
    public static string ToYesNo(this bool value) => value ? "yes" : "no";

    /// <summary>"yes" when true, otherwise null, so a false flag is left out of the output.</summary>
    public static string? ToYesNull(this bool value) => value ? "yes" : null;

    /// <summary>
    /// Splits a list typed as one line (".mp4, .mov; .avi") at commas, semicolons and white
    /// space, and drops the empty parts.
    /// </summary>
    public static IReadOnlyArray<string> SplitAndStrip(this string value)
        => value.Split([',', ';', ' ', '\t', '\r', '\n'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .AsReadOnlyArray();

    /// <summary>Null for null or empty text, otherwise the text, so an empty value is left out.</summary>
    public static string? NullIfEmpty(this string? value) => string.IsNullOrEmpty(value) ? null : value;

    /// <summary>Whether the text holds at least one decimal digit.</summary>
    public static bool ContainsDigit(this string value) => value.Any(char.IsDigit);

    /// <summary>
    /// Removes the characters at both ends that are neither letters nor digits: " #A-12. " gives "A-12".
    /// </summary>
    public static string TrimNonAlphanumeric(this string value)
    {
        var begin = 0;
        var end = value.Length;
        while (begin < end && !char.IsLetterOrDigit(value[begin]))
            begin++;
        while (end > begin && !char.IsLetterOrDigit(value[end - 1]))
            end--;
        return value[begin..end];
    }

    /// <summary>
    /// Removes the leading white space and the leading characters found in
    /// <paramref name="characters"/>; without a set, every leading character that is neither a
    /// letter nor a digit goes.
    /// </summary>
    public static string TrimStartNonAlphanumeric(this string value, char[]? characters = null)
    {
        var begin = 0;
        while (begin < value.Length && (char.IsWhiteSpace(value[begin])
            || (characters is null ? !char.IsLetterOrDigit(value[begin]) : characters.Contains(value[begin]))))
            begin++;
        return value[begin..];
    }

    /// <summary>
    /// The values joined by <paramref name="separator"/>; past <paramref name="maxCount"/> values
    /// the rest are counted instead of listed ("a, b, and 3 more").
    /// </summary>
    public static string Join<T>(this IEnumerable<T> values, string separator = " ", int maxCount = int.MaxValue)
        => values.Join(separator, separator, maxCount);

    /// <summary>
    /// As <see cref="Join{T}(IEnumerable{T}, string, int)"/>, with <paramref name="lastSeparator"/>
    /// before the last value listed ("a, b and c").
    /// </summary>
    public static string Join<T>(this IEnumerable<T> values, string separator, string lastSeparator, int maxCount = int.MaxValue)
    {
        var all = values.Select(v => v?.ToString() ?? string.Empty).ToList();
        if (all.Count > maxCount)
            return string.Join(separator, all.Take(maxCount))
                + (lastSeparator == separator ? separator + "and " : lastSeparator) + $"{all.Count - maxCount} more";
        if (all.Count < 2)
            return string.Join(separator, all);
        return string.Join(separator, all.Take(all.Count - 1)) + lastSeparator + all[^1];
    }

    /// <summary>This text followed by a new line.</summary>
    public static string NL(this string value) => value + Str.Nl;

    /// <summary>This text followed by two new lines.</summary>
    public static string NL2(this string value) => value + Str.Nl2;

    /// <summary>
    /// This text with all but <paramref name="visibleCount"/> characters replaced by
    /// <paramref name="maskChar"/>; <paramref name="position"/> says where the masked part is
    /// ("1234-5678".Mask() is "*****5678").
    /// </summary>
    public static string Mask(this string value, int visibleCount = 4, StringMaskPosition position = StringMaskPosition.Begin, char maskChar = '*')
    {
        var masked = Math.Max(0, value.Length - Math.Max(0, visibleCount));
        return position switch
        {
            StringMaskPosition.Begin => new string(maskChar, masked) + value[masked..],
            StringMaskPosition.End => value[..(value.Length - masked)] + new string(maskChar, masked),
            StringMaskPosition.Middle => value[..((value.Length - masked) / 2)] + new string(maskChar, masked) + value[((value.Length - masked) / 2 + masked)..],
            _ => new string(maskChar, value.Length),
        };
    }

    /// <summary>
    /// This text with the characters in <paramref name="range"/> (its end included) replaced by
    /// <paramref name="replacement"/>; an empty range changes nothing.
    /// </summary>
    public static string Replace(this string value, RangeI range, string replacement)
        => range.IsEmpty ? value : value[..range.Begin] + replacement + value[(range.End + 1)..];

    /// <summary>Passes this text through <paramref name="transform"/>, so a chain can go on.</summary>
    public static string Pipe(this string value, Func<string, string> transform) => transform(value);

    /// <summary>True when the text has no capital letter: "exhibit 12" is, "Exhibit 12" is not.</summary>
    public static bool IsLowercase(this string value) => !value.Any(char.IsUpper);

    /// <summary>True when the text is null or has no characters.</summary>
    public static bool IsEmpty(this string? value) => string.IsNullOrEmpty(value);

    /// <summary>True when the text is null or has no characters.</summary>
    public static bool IsNullOrEmpty(this string? value) => string.IsNullOrEmpty(value);

    /// <summary>True when the path ends with the extension, as <see cref="IO.PathHelper.HasExtension(string, string, string[])"/> tells.</summary>
    public static bool HasExtension(this string path, string extension) => IO.PathHelper.HasExtension(path, extension);
}
