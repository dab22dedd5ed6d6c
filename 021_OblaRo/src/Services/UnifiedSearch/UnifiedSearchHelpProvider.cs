using System.Net.Http;
using OblaRo.Commands;
using OblaRo.IO;
using OblaRo.Logging;
using OblaRo.ViewModels;

namespace OblaRo.Services.UnifiedSearch;

/// <summary>
/// Keyless online help: matches the query against the support site's unified-search index
/// (page titles, headings, prose, and per-article keywords/questions) provided by
/// <see cref="IUnifiedSearchHelpIndexService"/>, and opens a match in the browser.
/// </summary>
[ServiceRegistration(CreationPolicy.Singleton, typeof(IUnifiedSearchHelpProvider))]
public class UnifiedSearchHelpProvider : IUnifiedSearchHelpProvider
{
    private const int MaxResults = 8;
    private const int MaxResultsPerPage = 2;
    private const int MinQueryLength = 2;

    private readonly IUnifiedSearchHelpIndexService _index;
    private readonly ICommands _commands;

    public UnifiedSearchHelpProvider(IUnifiedSearchHelpIndexService index, ICommands commands)
    {
        _index = index;
        _commands = commands;
    }

    public string GroupName => "Help";
    public int GroupOrder => 10;
    public string FilterName => GroupName;
    public bool IsAvailable => Globals.CanSearchOnlineHelp;

    public void BeginSession()
    {
        if (Globals.CanSearchOnlineHelp)
            _index.Warm();
    }

    public async Task<IReadOnlyList<UnifiedSearchResultViewModel>> Search(string query, CancellationToken ct)
    {
        if (!Globals.CanSearchOnlineHelp)
            return Array.Empty<UnifiedSearchResultViewModel>();

        var tokens = UnifiedSearchScorer.Tokenize(query);

        // Length is checked on the trimmed raw query; a single character returns nothing without
        // touching the index.
        if (tokens.Length == 0 || query.Trim().Length < MinQueryLength)
            return Array.Empty<UnifiedSearchResultViewModel>();

        // This may wait for the first download of the index to finish.
        var entries = await _index.GetEntries(ct);

        var ranked = entries
            .Select(e => (Entry: e, Score: ScoreEntry(e, tokens)))
            .Where(m => m.Score > 0)
            .OrderByDescending(m => m.Score)
            .ThenBy(m => m.Entry.Title);

        // A few best matches per page so a single well-written article doesn't push everything
        // else down, and repeats of the same passage collapse to the ranked-first copy
        var results = new List<UnifiedSearchResultViewModel>();
        // Ordinal keys: page URLs differing only by case count as different pages.
        var countPerPage = new Dictionary<string, int>();
        var seenDisplays = new HashSet<(string PageUrl, string Title, string? Subtitle)>();

        foreach (var match in ranked)
        {
            var entry = match.Entry;

            // The per-page cap is checked before the duplicate check, so a capped page's
            // duplicates are skipped without being recorded.
            if (countPerPage.GetValueOrDefault(entry.PageUrl) >= MaxResultsPerPage)
                continue;

            if (!seenDisplays.Add((entry.PageUrl, entry.Title, entry.Subtitle)))
                continue;

            countPerPage[entry.PageUrl] = countPerPage.GetValueOrDefault(entry.PageUrl) + 1;

            var url = _index.GetAbsoluteUrl(entry);

            results.Add(new UnifiedSearchResultViewModel(
                title: entry.Title,
                subtitle: entry.Subtitle,
                groupName: GroupName,
                execute: () => _commands.OpenInBrowser.Execute(url)));

            // Stops at 8; with at most 2 per page that needs matches from at least 4 pages.
            if (results.Count == MaxResults)
                break;
        }

        return results;
    }

    private static int ScoreEntry(UnifiedSearchHelpEntry entry, string[] tokens)
    {
        var baseScore = UnifiedSearchScorer.Score(entry.SearchText, tokens);

        if (baseScore == 0)
            return 0;

        // Title matches outrank heading matches, which outrank article body text — so a result's
        // main label reads as the article it opens
        var weight = entry.Kind switch
        {
            UnifiedSearchHelpEntryKind.PageTitle => 4,
            UnifiedSearchHelpEntryKind.Heading => 3,
            _ => 1,
        };

        // Example: a base score of 5 gives 20 for a page title, 15 for a heading and 5 for body
        // text.
        return baseScore * weight;
    }
}
