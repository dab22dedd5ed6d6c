/*
 * Names the four places where a preferences search match can lie: Pane, Section, Auxiliary or
 * Title.
 */
namespace OblaRo.ViewModels.Preferences
{
	public enum PreferencesSearchMatchLocation
	{
		Pane,
		Section,
		Auxiliary,
		Title
	}
}
