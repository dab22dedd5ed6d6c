/*
 * Declares nothing beyond IPreferencesSettingsViewModel; it exists only as its own type.
 */
namespace OblaRo.ViewModels.Preferences;

public interface IMediaBarPreferencesViewModel : IPreferencesSettingsViewModel
{
}
