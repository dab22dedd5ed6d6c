/*
 * Opens a fresh Performance monitor view, docks it on the right and awaits its benchmark before
 * completing.
 */
using System;
using System.Threading.Tasks;
using OblaRo;
using OblaRo.Properties;
using OblaRo.Threading;
using OblaRo.ViewModels;
using OblaRo.ViewModels.Diagnostics;

namespace OblaRo.Commands
{
	/// <summary>
	/// Runs the presentation-engine benchmark: opens the Performance monitor docked to the right
	/// and runs its benchmark.
	/// </summary>
	[ServiceRegistration(CreationPolicy.Singleton, typeof(IRunPresentationBenchmarkCommand))]
	public class RunPresentationBenchmarkCommand : Command<object>, IRunPresentationBenchmarkCommand
	{
		private readonly Func<IPerformanceMonitorViewModel> _factory;

		public RunPresentationBenchmarkCommand(Func<IPerformanceMonitorViewModel> factory, ICommandContext commandContext) : base(commandContext)
		{
			this._factory = factory;
			this.DisplayName = "Run Presentation Benchmark";
			// These keywords make the command findable in search by terms such as fps, graphics
			// backend or diagnostics.
			this.SearchHints = "benchmark performance fps frame time graphics backend angle warp test measure diagnostics";
			// Diagnostic tool — works without a license.
			this.ExecutionRequires.ValidLicense = false;
		}

		protected override bool CanExecuteOverride(object parameter)
		{
			return Globals.HasFeature_Obsidian;
		}

		protected override async Task<CommandResult> ExecuteOverride(object parameter, IExecutionStatus status)
		{
			// The factory is called on every run, so each run works with a new monitor view model.
			IPerformanceMonitorViewModel vm = this._factory();

			// The show is awaited before the benchmark starts, so the benchmark runs with the
			// monitor already displayed.
			await this.CommandContext.NavigationService.Show(vm, DockPosition.Right);
			await vm.RunBenchmark();

			return CommandResult.Completed;
		}
	}
}
