/*
 * Holds the matches of a transcript search together with the one currently active, as an immutable
 * value. Changing the active match builds a new instance over the same match array.
 */
using OblaRo.Collections;
using OblaRo.ViewModels.Designations;

namespace OblaRo.Models;

public readonly struct TranscriptSearchMatchInfo
{
    private readonly IReadOnlyArray<TranscriptSearchMatch>? _matches;

    public TranscriptSearchMatchInfo(
        IReadOnlyArray<TranscriptSearchMatch> matches,
        TranscriptSearchMatch? activeMatch = null)
    {
        _matches = matches;
        ActiveMatch = activeMatch;
    }

    public TranscriptSearchMatchInfo WithActiveMatch(TranscriptSearchMatch? match) =>
        new(Matches, match);

    public TranscriptSearchMatchInfo WithNoActiveMatch() =>
        new(Matches, null);

    public static TranscriptSearchMatchInfo None { get; } = new(ReadOnlyArray<TranscriptSearchMatch>.Empty, null);

    /// <summary>
    /// A default-constructed struct has a null array, so Matches returns an empty array instead and
    /// HasMatch is then false.
    /// </summary>
    public IReadOnlyArray<TranscriptSearchMatch> Matches =>
        _matches ?? ReadOnlyArray<TranscriptSearchMatch>.Empty;

    public TranscriptSearchMatch? ActiveMatch { get; }

    public bool HasMatch =>
        Matches.Count > 0;
}
