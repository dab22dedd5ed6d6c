/*
 * Extension methods that test MediaStatus flag combinations. They classify a single status, or the
 * OR of several statuses, as loaded, failed or final.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace OblaRo.Media;

public static class MediaStatusExtensions
{
    /// <summary>
    /// True when s sets no flag outside all, so s must be a subset of all. For example, Loaded
    /// tested against Loaded|Reloading|Enhancing is true.
    /// </summary>
    public static bool IsAll(this MediaStatus s, MediaStatus all)
    {
        if (all == MediaStatus.Unknown)
        {
            throw new ArgumentException("Unable to test for unknown unknowns.");
        }
        return (s | all) == all;
    }

    public static bool IsAny(this MediaStatus s, MediaStatus any)
    {
        if (any == MediaStatus.Unknown)
        {
            throw new ArgumentException("Unable to test for unknown unknowns.");
        }
        // True when s and any share at least one flag.
        return (s & any) != MediaStatus.Unknown;
    }

    public static bool IsAllFailed(this MediaStatus s)
    {
        return s.IsAll(MediaStatus.Missing | MediaStatus.Error);
    }

    public static bool IsAllLoaded(this MediaStatus s)
    {
        return s.IsAll(MediaStatus.Loaded | MediaStatus.Reloading | MediaStatus.Enhancing);
    }

    public static bool IsAnyLoaded(this MediaStatus s)
    {
        return s.IsAny(MediaStatus.Loaded | MediaStatus.Reloading | MediaStatus.Enhancing);
    }

    /// <summary>
    /// Final means every set flag lies within the loaded group or within the failed group, so a mix
    /// such as Loaded|Error is neither.
    /// </summary>
    public static bool IsFinal(this MediaStatus s)
    {
        return s.IsAllLoaded() || s.IsAllFailed();
    }

    /// <summary>
    /// ORs every status together starting from Unknown, so an empty sequence yields Unknown.
    /// </summary>
    public static MediaStatus Aggregate(this IEnumerable<MediaStatus> statuses)
    {
        return statuses.Aggregate(MediaStatus.Unknown, (a, c) => a | c);
    }
}
