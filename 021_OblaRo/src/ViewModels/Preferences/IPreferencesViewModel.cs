/*
 * Declares the preferences dialog: panes as a list and keyed by string, the selected pane and
 * section, the settings models, readiness, a pending navigation target, and search state covering
 * text, matches, marked entries, section keys, results and status.
 */
namespace OblaRo.ViewModels.Preferences;

public interface IPreferencesViewModel :
	IDialogViewModel
{
	void Reset();

	IReadOnlyList<PreferencesPane> Panes { get; }

	IReadOnlyDictionary<string, PreferencesPane> PanesByKey { get; }

	PreferencesPane SelectedPane { get; set; }

	PreferencesSection SelectedSection { get; set; }

	IReadOnlyCollection<IPreferencesSettingsViewModel> Models { get; }

	bool IsReady { get; }

	string SearchText { get; set; }

	PreferencesSearchEntry PendingNavigationTarget { get; set; }

	/// <summary>
	/// Returns a navigation target; PendingNavigationTarget can also be set and read directly.
	/// </summary>
	PreferencesSearchEntry ConsumeNavigationTarget();

	IReadOnlyList<PreferencesSearchEntry> SearchMatches { get; }

	IReadOnlyList<PreferencesSearchEntry> SearchMarkedEntries {
		get;
	}

	/// <summary>
	/// Because this is a set, each section key appears at most once.
	/// </summary>
	IReadOnlySet<string> SearchMarkedSectionKeys { get; }

	bool IsSearching { get; }

	IReadOnlyList<PreferencesSearchResultNode> SearchResults { get; }

	string SearchStatus { get; }
}
