namespace OblaRo.Commands;

using System.Windows.Input;
using Services;

/// <inheritdoc cref="ICommandManager" />
[ServiceRegistration(CreationPolicy.Singleton, typeof(ICommandManager))]
public class MacCommandManager(
	Lazy<ICommands> commands,
	Func<IHotkey> hotkeyFactory,
	Func<string, IHotkey> stringHotkeyFactory,
	Func<KeyEventArgs, IWpfHotkey> wpfHotkeyFactory,
	Lazy<ICommandContext> commandContext,
	Lazy<IOblaRoContext> oblaRoContext
) : WpfCommandManager(commands,
	hotkeyFactory,
	stringHotkeyFactory,
	wpfHotkeyFactory,
	commandContext,
	oblaRoContext)
{
	/// <inheritdoc />
	protected override string CmdOrCtrl => "Cmd";

	/// <inheritdoc />
	protected override string ExitHotkeyText => "Cmd+Q";
}
