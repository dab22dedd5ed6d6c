/*
 * Declares one settings page with an async dirty check, reload, validation and save, the page's
 * search entries and a visibility flag.
 */
namespace OblaRo.ViewModels.Preferences;

public interface IPreferencesSettingsViewModel :
	IViewModel
{
	Task<bool> IsDirty();
	/// <summary>
	/// The flag chooses whether case settings are reloaded too.
	/// </summary>
	Task Reload(bool reloadCaseSettings);
	bool Validate();
	Task SaveChanges();

	IEnumerable<PreferencesSearchEntry> GetSearchEntries();

	IPreferencesViewModelContext ViewModelContext { get; }
	bool IsVisible { get; set; }
}
