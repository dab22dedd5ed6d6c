using OblaRo.Commands;
using OblaRo.ViewModels;
using OblaRo.ViewModels.Preferences;

namespace OblaRo.Services.UnifiedSearch;

/// <summary>
/// Searches the preferences index by topic/keyword and offers to open the settings window,
/// selecting the matching tab and scrolling the matching section into view.
/// </summary>
[ServiceRegistration(CreationPolicy.Singleton, typeof(IUnifiedSearchPreferencesProvider))]
public class UnifiedSearchPreferencesProvider(IPreferencesSearchIndexProvider index, ICommands commands)
    : IUnifiedSearchPreferencesProvider
{
    private const int MaxResults = 8;
	private const int MinQueryLength = 2;

    private readonly IPreferencesSearchIndexProvider _index = index;
    private readonly ICommands _commands = commands;

    /// <inheritdoc />
    public string GroupName => "Settings";

    /// <inheritdoc />
    public int GroupOrder => 3;

    /// <inheritdoc />
    public string FilterName => GroupName;

    /// <inheritdoc />
    public bool IsAvailable => true;

    /// <inheritdoc />
    public void BeginSession()
    {
        // Build the index ahead of the first keystroke.
        _index.Warm();
    }

    /// <inheritdoc />
    public async Task<IReadOnlyList<UnifiedSearchResultViewModel>> Search(string query, CancellationToken ct)
    {
        // Only the length check uses the trimmed text. The matcher and the settings command both
        // get the query as typed. A one-character query returns nothing and never touches the
        // index.
        if (query.Trim().Length < MinQueryLength)
            return [];

        var index = await _index.GetIndex(ct);
        var matches = PreferencesSearchMatcher.Match(index, query);

        // Only the first eight matches are kept, in matcher order. Each action captures the query
        // and its own match, so opening settings later uses those, not the current text.
        return [.. matches
            .Take(MaxResults)
            .Select(m => new UnifiedSearchResultViewModel(
                m.Title,
                m.Breadcrumb,
                GroupName,
                () => _commands.ShowPreferencesView.Execute(new ShowPreferencesViewCommandParameter(query, m))))];
    }
}
