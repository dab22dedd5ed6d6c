/*
 * A member-free IPreferencesSettingsViewModel, distinct from the other pages only by type.
 */
namespace OblaRo.ViewModels.Preferences;

public interface IDiagnosticsPreferencesViewModel : IPreferencesSettingsViewModel
{
}
