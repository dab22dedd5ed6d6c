using OblaRo.Services.UnifiedSearch;

namespace OblaRo.ViewModels.Preferences;

/// <summary>
/// Decides which preferences entries match a quick-find query, and which field did the matching.
/// </summary>
/// <remarks>
/// No control references and no I/O. The filter, the tree and the panel status all call the same
/// methods, so they cannot disagree.
/// </remarks>
public static class PreferencesSearchMatcher
{
    /// <summary>
    /// The query length the quick-find acts on.
    /// </summary>
    public const int MinQueryLength = 2;

    /// <summary>
    /// Every entry <paramref name="searchText"/> matches, ranked by score and kept in index order
    /// on ties. Empty when the text yields no tokens.
    /// </summary>
    public static IReadOnlyList<PreferencesSearchEntry> Match(IReadOnlyList<PreferencesSearchEntry> index, string searchText)
    {
        return [.. MatchDetailed(index, searchText).Select(m => m.Entry)];
    }

    /// <summary>
    /// The same matches, but with the score, the position in the index and the field that matched
    /// surfaced instead of discarded.
    /// </summary>
    public static IReadOnlyList<PreferencesSearchMatch> MatchDetailed(IReadOnlyList<PreferencesSearchEntry> index, string searchText)
    {
        // A null search text is treated as empty, which yields no tokens and so an empty result.
        var tokens = UnifiedSearchScorer.Tokenize(searchText ?? "");
        if (tokens.Length == 0)
            return [];

        // Position is taken before filtering, so ties fall back to the entry's place in the full
        // index rather than among the matches.
        return [.. index
            .Select((entry, position) =>
            {
                var score = Score(entry, tokens, out var matchedOn);

                return new PreferencesSearchMatch(entry, score, position, matchedOn);
            })
            .Where(m => m.Score > 0)
            .OrderByDescending(m => m.Score)
            .ThenBy(m => m.Position)];
    }

    /// <summary>
    /// Sums per-token scores for <paramref name="entry"/> against <paramref name="tokens"/>.
    /// </summary>
    public static int Score(PreferencesSearchEntry entry, string[] tokens) =>
        Score(entry, tokens, out _);

    /// <summary>
    /// Sums per-token scores for <paramref name="entry"/> against <paramref name="tokens"/>.
    ///
    /// <para>
    /// Per token the title is tried first, then the keywords and description, then the section,
    /// then the pane — the first field that matches takes the token. A token that matches no
    /// field makes the whole entry score zero.
    /// </para>
    ///
    /// <para>
    /// <paramref name="matchedOn"/> reports the strongest field any token matched on.
    /// </para>
    /// </summary>
    public static int Score(PreferencesSearchEntry entry, string[] tokens, out PreferencesSearchMatchLocation matchedOn)
    {
        var total = 0;
        // Pane is the starting value and Stronger only ever raises it. This relies on Pane being
        // the lowest enum value and Title the highest.
        matchedOn = PreferencesSearchMatchLocation.Pane;

        foreach (var token in tokens)
        {
            string[] single = [token];

            var titleScore = UnifiedSearchScorer.Score(entry.Title, single);
            if (titleScore > 0)
            {
                // The offsets 30, 20 and 10 rank a title hit above weaker fields with the same raw
                // score. For example, a raw score of 5 gives 35 on the title but 25 on the
                // keywords.
                total += 30 + titleScore;
                matchedOn = Stronger(matchedOn, PreferencesSearchMatchLocation.Title);
                continue;
            }

            // A null keywords or description field counts as no match. The better of the two is
            // taken, not their sum.
            var auxiliaryScore = Math.Max(
                entry.Keywords == null ? 0 : UnifiedSearchScorer.Score(entry.Keywords, single),
                entry.Description == null ? 0 : UnifiedSearchScorer.Score(entry.Description, single));
            if (auxiliaryScore > 0)
            {
                total += 20 + auxiliaryScore;
                matchedOn = Stronger(matchedOn, PreferencesSearchMatchLocation.Auxiliary);
                continue;
            }

            var sectionScore = UnifiedSearchScorer.Score(entry.SectionTitle, single);
            if (sectionScore > 0)
            {
                total += 10 + sectionScore;
                matchedOn = Stronger(matchedOn, PreferencesSearchMatchLocation.Section);
                continue;
            }

            var paneScore = UnifiedSearchScorer.Score(entry.PaneName, single);
            if (paneScore > 0)
            {
                // A pane-only hit adds the raw score with no offset and leaves matchedOn
                // unchanged.
                total += paneScore;
                continue;
            }

            // This reset means a zero-scoring entry never reports a field that an earlier token
            // matched.
            matchedOn = PreferencesSearchMatchLocation.Pane;
            return 0;
        }

        return total;
    }

    private static PreferencesSearchMatchLocation Stronger(PreferencesSearchMatchLocation current, PreferencesSearchMatchLocation candidate)
        => current <= candidate ? candidate : current;

    /// <summary>
    /// The entry count for each pane.
    /// </summary>
    public static IReadOnlyDictionary<string, int> CountByPane(IEnumerable<PreferencesSearchEntry> matches)
    {
        // Ordinal keys, so pane names that differ only in case are counted apart.
        return matches
            .GroupBy(m => m.PaneName, StringComparer.Ordinal)
            .ToDictionary(g => g.Key, g => g.Count(), StringComparer.Ordinal);
    }

    /// <summary>
    /// The entry count for each section, keyed by the entry's section key. Entries without a
    /// section key are counted only by <see cref="CountByPane"/>.
    /// </summary>
    public static IReadOnlyDictionary<string, int> CountBySection(IEnumerable<PreferencesSearchEntry> matches)
    {
        // SectionKey must not be null, or reading Length throws. Empty keys are skipped.
        return matches
            .Where(m => m.SectionKey.Length > 0)
            .GroupBy(m => m.SectionKey, StringComparer.Ordinal)
            .ToDictionary(g => g.Key, g => g.Count(), StringComparer.Ordinal);
    }
}
