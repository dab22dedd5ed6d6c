/*
 * Shows a message dialog that names the unavailable feature given as the parameter, and then
 * completes; it is left out of command search.
 */
using System;
using System.Threading.Tasks;
using OblaRo.Services;
using OblaRo.Threading;

namespace OblaRo.Commands
{
	[ServiceRegistration(CreationPolicy.Singleton, typeof(IFeatureNotImplementedCommand))]
	public class FeatureNotImplementedCommand : Command<string>, IFeatureNotImplementedCommand
	{
		public FeatureNotImplementedCommand(ICommandContext commandContext)
			: base(commandContext)
		{
			DisplayName = "Feature Not Implemented";
			IncludeInSearch = false;
		}

		protected override async Task<CommandResult> ExecuteOverride(string parameter, IExecutionStatus status)
		{
			// The parameter text follows two line breaks, so it shows as its own paragraph under
			// the notice.
			await NavigationService.ShowMessageDialog(
				$"This feature is not yet available:{Environment.NewLine}{Environment.NewLine}{parameter}",
				"Not Implemented");

			return CommandResult.Completed;
		}
	}
}
