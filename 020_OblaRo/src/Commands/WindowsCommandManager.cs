namespace OblaRo.Commands;

using System.Windows.Input;
using Services;

/// <inheritdoc cref="ICommandManager" />
[ServiceRegistration(CreationPolicy.Singleton, typeof(ICommandManager))]
public class WindowsCommandManager(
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
}
