/*
 * Names the three kinds of preferences search result: Pane, Section or Entry.
 */
namespace OblaRo.ViewModels.Preferences
{
	public enum PreferencesSearchResultKind
	{
		Pane,
		Section,
		Entry
	}
}
