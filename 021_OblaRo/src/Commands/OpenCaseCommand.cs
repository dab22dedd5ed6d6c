/*
 * Opens the case at the given path by passing it, with the execution status, to the case service.
 * It reports completion once that call returns.
 */
using System.Threading.Tasks;
using OblaRo.Services;
using OblaRo.Threading;

namespace OblaRo.Commands
{
	[ServiceRegistration(CreationPolicy.Singleton, new[] { typeof(IOpenCaseCommand) })]
	public class OpenCaseCommand : Command<string>, IOpenCaseCommand
	{
		public OpenCaseCommand(ICommandContext commandContext) : base(commandContext)
		{
			DisplayName = Properties.Resources.Case_OpenCase;
			InvalidatesWhen.CaseChanged = true;
			IsLongRunning = true;
		}

		protected override async Task<CommandResult> ExecuteOverride(string casePath, IExecutionStatus status)
		{
			// Exceptions from OpenCase are not caught here and reach the caller.
			await CommandContext.Case.OpenCase(casePath, status);
			return CommandResult.Completed;
		}
	}
}
