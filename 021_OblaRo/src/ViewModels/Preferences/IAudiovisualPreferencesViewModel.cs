/*
 * Adds no members to IPreferencesSettingsViewModel; it only gives a distinct type.
 */
namespace OblaRo.ViewModels.Preferences;

public interface IAudiovisualPreferencesViewModel : IPreferencesSettingsViewModel
{
}
