/*
 * Declares keyboard settings that add an async hotkey edit taking the concrete row class.
 */
namespace OblaRo.ViewModels.Preferences;

public interface IKeyboardPreferencesViewModel :
	IPreferencesSettingsViewModel
{
	Task EditHotkey(CommandHotkeyViewModel hotkeyModel);
}
