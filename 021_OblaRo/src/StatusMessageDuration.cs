using System;
using System.Collections.Generic;

namespace OblaRo;

/// <summary>
/// Interprets the Settings > General status-message duration setting.
/// </summary>
public static class StatusMessageDuration
{
    /// <summary>
    /// Preserves each call site's own requested duration.
    /// </summary>
    public const int Default = 0;

    /// <summary>
    /// Keeps a non-error status until another one replaces it; error feedback
    /// still expires according to its own explicit policy.
    /// </summary>
    public const int UntilReplaced = -1;

    private const int MaximumSeconds = 600;

    /// <summary>
    /// Caps a non-negative preference value at ten minutes; any negative
    /// value is treated as <see cref="UntilReplaced"/>.
    /// </summary>
    public static int Normalize(int seconds)
    {
        // Normalizing first means 900 becomes 600 and -5 becomes -1, so callers only ever see
        // Default, UntilReplaced or 1 to 600.
        return seconds >= 0 ? Math.Min(seconds, MaximumSeconds) : UntilReplaced;
    }

    /// <summary>
    /// Applies the user's setting to one requested millisecond duration.
    /// </summary>
    public static int Apply(int preferenceSeconds, int requestedMilliseconds)
    {
        preferenceSeconds = Normalize(preferenceSeconds);

        if (preferenceSeconds == UntilReplaced)
        {
            // A zero duration is what this method returns to mean the status is never expired by
            // time; callers must not read it as an instant timeout.
            return 0;
        }

        // A preference can only lengthen a message, never shorten it: 10 seconds with a 2500 ms
        // request gives 10000 ms, with a 15000 ms request gives 15000 ms.
        return preferenceSeconds == Default
            ? requestedMilliseconds
            : Math.Max(requestedMilliseconds, preferenceSeconds * 1000);
    }

    /// <summary>
    /// Human-readable label for a setting value.
    /// </summary>
    public static string Describe(int seconds)
    {
        var normalized = Normalize(seconds);

        return normalized switch
        {
            UntilReplaced => "Until the next message",
            Default => "Default (2.5 seconds)",
            _ => $"At least {normalized} seconds",
        };
    }

    /// <summary>
    /// Every choice here is already normalized, so Describe labels each one without clamping.
    /// </summary>
    public static IReadOnlyList<int> Choices { get; } = [Default, 10, 30, UntilReplaced];
}
