/*
 * Owns the command set and its context. It creates hotkeys, either empty or from a string, and
 * invalidates commands all at once or by group. Each of these operations returns a Task.
 */
namespace OblaRo.Commands;

public interface ICommandManager
{
	IHotkey CreateHotkey();
	
	IHotkey CreateHotkey(string hotkey);
	
	Task Initialize();
	
	Task InvalidateAll(bool forceFullRequery = false);
	
	Task InvalidateTimelineCommands();
	
	Task InvalidatePresentationModeCommands();

	ICommands Commands { get; }
	
	ICommandContext CommandContext { get; }

	IHotkey UndoHotkey { get; }
	
	IHotkey RedoHotkey { get; }
}
