/*
 * Bundles the services, state flags and license status that a command reads through
 * ICommandBase.CommandContext. This gives commands one shared object to reach them all.
 */
namespace OblaRo.Commands;

using Services;
using IO;
using Licensing;
using Messaging;
using Settings;
using Threading;

public interface ICommandContext
{
	ICommandManager CommandManager { get; }

	IWorkList WorkList { get; }

	INavigationService NavigationService { get; }

	IDispatcher MainThreadDispatcher { get; }

	IMessenger Messenger { get; }

	IAppSettings AppSettings { get; }

	IFileManager FileManager { get; }

	ICaseProvider Case { get; }

	bool IsExecutionEnabled { get; }

	bool IsAppStartingUp { get; }

	LicenseStatus LicenseStatus { get; }
}
