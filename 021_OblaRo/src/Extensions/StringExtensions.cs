using OblaRo.Collections;

namespace OblaRo.Extensions;

/// <summary>
/// Text helpers used by the core: yes/no forms of flags, lists typed as one line, trimming of
/// ids.
/// </summary>
public static class StringExtensions
{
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
}
