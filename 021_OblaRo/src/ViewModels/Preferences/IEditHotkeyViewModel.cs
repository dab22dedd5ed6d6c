/*
 * Declares a dialog that edits one command's hotkey against a map of commands to hotkeys; all of
 * these members can be null.
 */
namespace OblaRo.ViewModels.Preferences
{
	public interface IEditHotkeyViewModel : IDialogViewModel
	{
		void Reset();
		IHotkey? Hotkey { get; set; }
		ICommand? Command { get; set; }
		IReadOnlyDictionary<ICommand, IHotkey>? AllCommands { get; set; }
	}
}
