/*
 * Declares presentation settings that, like the keyboard settings, add an async hotkey edit for
 * one row.
 */
namespace OblaRo.ViewModels.Preferences;

public interface IPresentationPreferencesViewModel :
	IPreferencesSettingsViewModel
{
	Task EditHotkey(CommandHotkeyViewModel hotkeyModel);
}
