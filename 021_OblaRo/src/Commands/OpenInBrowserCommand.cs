/*
 * Opens a URL through the navigation service and keeps the command's display name in step with the
 * system's web browser name.
 */
using System.Threading.Tasks;
using OblaRo.Services;
using OblaRo.Threading;

namespace OblaRo.Commands
{
	[ServiceRegistration(CreationPolicy.Singleton, new[] { typeof(IOpenInBrowserCommand) })]
	public class OpenInBrowserCommand : Command<string>, IOpenInBrowserCommand
	{
		private readonly ISystemInfo _system;


		public OpenInBrowserCommand(ISystemInfo system, ICommandContext commandContext) : base(commandContext)
		{
			_system = system;
			// RefreshDisplayName runs once right away, so the name is set before any change event,
			// and the handler refreshes it only when WebBrowserName changes.
			_system.PropertyChanged += HandleSystemPropertyChanged;
			RefreshDisplayName();

			// Running the command does not need a valid license, and it is left out of search.
			ExecutionRequires.ValidLicense = false;
			IncludeInSearch = false;
		}

		protected override async Task<CommandResult> ExecuteOverride(string url, IExecutionStatus status)
		{
			// A null URL ends as Cancelled without calling the navigation service; any other
			// string, including an empty one, is passed on.
			if (url == null)
				return CommandResult.Cancelled;

			await CommandContext.NavigationService.OpenInBrowser(url, status);
			return CommandResult.Completed;
		}

		private void RefreshDisplayName()
		{
			DisplayName = "Open in " + _system.WebBrowserName;
		}

		private void HandleSystemPropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
		{
			if (e.PropertyName == nameof(_system.WebBrowserName))
				RefreshDisplayName();
		}
	}
}
