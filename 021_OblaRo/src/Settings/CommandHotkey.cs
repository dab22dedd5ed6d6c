using OblaRo.Commands;

namespace OblaRo.Settings;

/// <summary>
/// Represents a hotkey used to invoke a specific command.
/// </summary>
public class CommandHotkey
    : ConstructibleObject<CommandHotkey>
{
    /// <summary>
    /// Leaves Command and Hotkey null until they are set.
    /// </summary>
    public CommandHotkey()
    {
    }

    /// <summary>
    /// Keeps only the command and hotkey names as text, so the pair can be stored and compared
    /// without live objects.
    /// </summary>
    public CommandHotkey(
        ICommand command,
        IHotkey hotkey)
    {
        Command = command.CommandName;
        Hotkey = hotkey.DisplayName;
    }

    public override void CopyTo(
        CommandHotkey destination,
        bool deepCopy = false)
    {
        destination.Command = Command;
        destination.Hotkey = Hotkey;
    }

    /// <summary>
    /// Exact, case-sensitive string match. "ctrl+i" and "Ctrl+I" are not equivalent. Tolerance is
    /// not used.
    /// </summary>
    public override bool IsEquivalent(
        object other,
        Tolerance tolerance)
    {
        return other is CommandHotkey that &&
            Command == that.Command &&
            Hotkey == that.Hotkey;
    }

    /// <summary>
    /// The command name, such as "search.transcript" or "play".
    /// </summary>
    public string Command { get; set; } = null!;

    /// <summary>
    /// The hotkey, such as "Ctrl+I".
    /// </summary>
    public string Hotkey { get; set; } = null!;
}
