using OblaRo.Collections;
using OblaRo.Commands;
using OblaRo.ViewModels;

namespace OblaRo.Services.UnifiedSearch;

/// <summary>
/// Runs the searchable commands that can currently execute against the unified search query.
/// </summary>
[ServiceRegistration(CreationPolicy.Singleton, typeof(IUnifiedSearchCommandProvider))]
public class UnifiedSearchCommandProvider : IUnifiedSearchCommandProvider
{
    private readonly ICommands _commands;

    /// <summary>
    /// The command set, frozen when the search session begins, so each keystroke of a query does
    /// not re-evaluate per-command <c>CanExecute</c>.
    /// </summary>
    private IReadOnlyArray<ICommand> _eligibleCommands = ReadOnlyArray<ICommand>.Empty;

    public UnifiedSearchCommandProvider(ICommands commands)
    {
        _commands = commands;
    }

    public string GroupName => "Commands";
    public int GroupOrder => 0;
    public string FilterName => GroupName;
    public bool IsAvailable => true;

    public void BeginSession()
    {
        // CanExecute is read once here; a command that becomes runnable mid-session stays hidden
        // until the next BeginSession.
        _eligibleCommands = _commands.All
            .Where(c => c.IncludeInSearch)
            .Where(c => c.CanExecute())
            .ToReadOnly();
    }

    public Task<IReadOnlyList<UnifiedSearchResultViewModel>> Search(string query, CancellationToken ct)
    {
        var tokens = UnifiedSearchScorer.Tokenize(query);
        IEnumerable<ICommand> matches;

        // An empty query lists every eligible command in registry order rather than none.
        if (tokens.Length == 0)
        {
            matches = _eligibleCommands;
        }
        else
        {
            matches = _eligibleCommands
                .Select(c => (Command: c, Score: UnifiedSearchScorer.Score(Searchable(c), tokens)))
                .Where(m => m.Score > 0)
                .OrderByDescending(m => m.Score)
                .ThenBy(m => m.Command.DisplayName)
                .Select(m => m.Command);
        }

        return Task.FromResult<IReadOnlyList<UnifiedSearchResultViewModel>>(matches
            .Select(c => new UnifiedSearchResultViewModel(
                title: c.DisplayName,
                subtitle: c.Hotkey?.IsNone == false ? c.Hotkey.DisplayName : null,
                groupName: GroupName,
                execute: () => c.Execute()))
            .ToList());
    }

    // Search hints carry a command's aliases so a query matches how an operator thinks about a command.
    private static string Searchable(ICommand c) => c.SearchHints is null ? c.DisplayName : $"{c.DisplayName} {c.SearchHints}";
}
