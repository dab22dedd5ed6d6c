/*
 * Declares one command's hotkey row: the command, its name, hotkey, category, preset number and an
 * editable color.
 */
using OblaRo.Drawing;

namespace OblaRo.ViewModels.Preferences;

public interface ICommandHotkeyViewModel :
	IViewModel
{
	ICommand Command { get; }

	string CommandName { get; }

	IHotkey Hotkey { get; }

	OblaRo.Commands.CommandCategory Category { get; }

	Color Color { get; set; }

	int Preset { get; }
}
