using OblaRo.Collections;
using OblaRo.Models;

namespace OblaRo.Data;

/// <summary>
/// Provides options for finding media.
/// </summary>
public interface IFindMediaOptions
{
    /// <summary>
    /// Gets a range. Default to <c>null</c> which represents no range.
    /// </summary>
    IRecordRange Range { get; }

    /// <summary>
    /// Gets a value indicating whether the finders should include child media in a partial
    /// match result. This is only appropriate when performing a media ID search. Typically an
    /// app user would be clear when wanting only exact matches. No defaults to <c>false</c>.
    /// </summary>
    bool IncludePartialBarcodeMatchesForChildMedia { get; }

    /// <summary>
    /// Gets the exact match records.
    /// </summary>
    RecordList<IMediaRecord> ExactMatches { get; }

    /// <summary>
    /// Gets the partial match records.
    /// </summary>
    RecordList<IMediaRecord> PartialMatches { get; }

    /// <summary>
    /// Gets the number of match records including <c>ExactMatches</c> and
    /// <c>PartialMatches</c>.
    /// </summary>
    int MatchCount { get; }

    /// <summary>
    /// Gets the remaining match capacity. This is <c>int.MaxValue</c> minus the combined
    /// count of <c>ExactMatches</c> and <c>PartialMatches</c>.
    /// </summary>
    int RemainingMatchCapacity { get; }
}
