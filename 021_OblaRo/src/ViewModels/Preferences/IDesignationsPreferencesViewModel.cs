/*
 * An empty extension of IPreferencesSettingsViewModel that serves as a separate type.
 */
namespace OblaRo.ViewModels.Preferences;

public interface IDesignationsPreferencesViewModel : IPreferencesSettingsViewModel
{
}
