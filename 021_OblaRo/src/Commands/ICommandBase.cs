namespace OblaRo.Commands;

/// <summary>
/// Base contract for every command. Execute takes no parameter and returns its CommandResult
/// asynchronously.
/// </summary>
public interface ICommandBase : IHasHotkey
{
	bool CanExecute();
	
	Task<CommandResult> Execute();
	
	void Invalidate();

	// Display properties
	string DisplayName { get; }

	string DisplayNameMultiLine { get; }
	
	// Search properties
	string SearchHints { get; }
	
	bool IncludeInSearch { get; }
	
	// Organization properties
	CommandCategory Category { get; }

	// Internal properties
	string CommandName { get; }

	CommandInvalidationOptions InvalidatesWhen { get; }

	CommandExecutionRequirements ExecutionRequires { get; }

	ICommandContext CommandContext { get; }
	
	// Custom hotkey properties
	IHotkey DefaultHotkey { get; set; }
	
	/// <summary>
	/// DefaultHotkey and Hotkey are both settable, so the default and the current binding are kept
	/// apart.
	/// </summary>
	IHotkey Hotkey { get; set; }
	
	bool HasHotkey { get; }
	
	bool IsHotkeyOverridden { get; }
	
	/// <summary>
	/// Settable, so a hotkey can be made read-only after construction.
	/// </summary>
	bool IsHotkeyReadOnly { get; set; }

	// Priority property for overlapping hotkey resolution
	int Priority { get; }
}
