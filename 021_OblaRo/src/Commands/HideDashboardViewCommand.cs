/*
 * Closes the designation dashboard when it is shown, and reports a cancellation when it is not.
 */
using System.Threading.Tasks;
using OblaRo.Threading;

namespace OblaRo.Commands
{
	[ServiceRegistration(CreationPolicy.Singleton, typeof(IHideDashboardViewCommand))]
	public class HideDashboardViewCommand : Command, IHideDashboardViewCommand
	{
		public HideDashboardViewCommand(ICommandContext commandContext)
			: base(commandContext)
		{
			DisplayName = "Hide Designation Dashboard";
		}

		protected override async Task<CommandResult> ExecuteOverride(IExecutionStatus status)
		{
			var designationDashboard = NavigationService.Presentation.Dashboard;
			if (!designationDashboard.IsShown) return CommandResult.Cancelled;

			// The result of TryClose is not checked, so the command reports Completed even if the
			// dashboard stays open.
			await designationDashboard.TryClose();
			return CommandResult.Completed;
		}
	}
}
