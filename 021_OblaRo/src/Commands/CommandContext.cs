/*
 * A singleton service that gives commands one place to reach their dependencies, mostly by
 * forwarding to the application context.
 */
using OblaRo.Licensing;
using OblaRo.Messaging;
using OblaRo.Services;
using OblaRo.Threading;

namespace OblaRo.Commands;

[ServiceRegistration(
	CreationPolicy.Singleton,
	[typeof(ICommandContext)]
)]
public class CommandContext : ContextBase, ICommandContext
{
	/// <summary>
	/// Resolved on the first CommandManager access, not at construction.
	/// </summary>
	private readonly Lazy<ICommandManager> _commandManager;

	public CommandContext(
		Lazy<ICommandManager> commandManager,
		IWorkList workList,
		INavigationService navigationService,
		IOblaRoContext oblaRoContext)
		: base(oblaRoContext)
	{
		WorkList = workList;
		NavigationService = navigationService;
		_commandManager = commandManager;
	}

	public ICommandManager CommandManager => _commandManager.Value;

	public INavigationService NavigationService { get; }

	public IWorkList WorkList { get; }

	public IMessenger Messenger => OblaRoContext.AppMessenger;
	
	public IDispatcher MainThreadDispatcher => OblaRoContext.MainThreadDispatcher;

	/// <summary>
	/// True when the app is not busy, and also during startup or shutdown even while busy.
	/// </summary>
	public bool IsExecutionEnabled => !OblaRoContext.IsBusy || OblaRoContext.IsStartingUp || OblaRoContext.IsShuttingDown;

	public bool IsAppStartingUp => OblaRoContext.IsStartingUp;

	public new IOblaRoContext OblaRoContext => base.OblaRoContext;

	public OblaRo.Settings.IAppSettings AppSettings => OblaRoContext.AppSettings;

	public OblaRo.IO.IFileManager FileManager => OblaRoContext.FileManager;

	public ICaseProvider Case => OblaRoContext.Case;

	public LicenseStatus LicenseStatus => OblaRoContext.LicenseStatus;
}
