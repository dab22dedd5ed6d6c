/*
 * Removes the active pane from a presentation's composition, only while a feature flag is on and
 * more than one pane exists. CanExecuteOverride gates the command, and ExecuteOverride repeats the
 * same checks before asking the composer to apply a RemovePaneCommand at the active index. On
 * success it attaches the new composition with clocks preserved, resets the active pane and
 * records an undo action with both compositions.
 */
using OblaRo.Presentation.Commands;
using OblaRo.Presentation.Interaction;
using OblaRo.Presentation.Composition;
using OblaRo.Services;
using OblaRo.Threading;
using OblaRo.ViewModels;
using OblaRo.ViewModels.Presentation;
using System.Threading.Tasks;

namespace OblaRo.Commands.Presentation
{
	/// <summary>
	/// Command to remove the active pane from the Presentation Composition
	/// </summary>
	[ServiceRegistration(CreationPolicy.Singleton,
		typeof(IRemoveActivePaneCommand))]
	public class RemoveActivePaneCommand
		: PresentationViewModelCommandBase
		, ICommand<IPresentationViewModel>
		, IRemoveActivePaneCommand
	{
		#region Constructors

		/// <summary>
		/// Creates a new command with the given data.
		/// </summary>
		public RemoveActivePaneCommand(ICommandContext commandContext)
		: base(commandContext)
		{
			this.DisplayName = "Remove Active Pane";
		}
		#endregion // Constructors
		#region ViewModelCommandBase

		protected override bool CanExecuteOverride(
			IPresentationViewModel viewModel,
			ICaseContext caseContext)
		{
			// Requiring more than one pane means the last remaining pane can never be removed.
			return
				Globals.HasFeature_Obsidian
				&& base.CanExecuteOverride(viewModel, caseContext)
				&& PresentationSceneReader.GetPaneCount(viewModel.ContentHost.State.Composition) > 1;
		}

		protected override Task<CommandResult> ExecuteOverride(
			IPresentationViewModel viewModel,
			ICaseContext caseContext,
			IExecutionStatus status)
		{
			if (!Globals.HasFeature_Obsidian || viewModel is null)
			{
				return Task.FromResult(CommandResult.Cancelled);
			}
			var host = viewModel.ContentHost;
			var state = host.State;
			// The old composition is captured before Attach replaces it, so the undo action can
			// restore it.
			var oldComposition = state.Composition;
			int paneCount = PresentationSceneReader.GetPaneCount(oldComposition);
			if (paneCount <= 1)
			{
				return Task.FromResult(CommandResult.Cancelled);
			}

			int activePaneIndex = PresentationSceneReader.GetActivePaneIndex(state);
			var operation = new RemovePaneCommand(activePaneIndex);
			if (!viewModel.ViewModelContext.Composer.TryApply(
				oldComposition,
				operation,
				out var newComposition))
			{
				// If the composer rejects the removal, nothing is attached and no undo entry is
				// recorded.
				return Task.FromResult(CommandResult.Cancelled);
			}

			host.Attach(newComposition, OblaRo.Graphics.Composition.AttachMode.PreserveClocks);
			// After removal the highest valid index is paneCount - 2, so the index is clamped to
			// it. For example, with 3 panes and index 2 active, index 1 becomes active, while an
			// active index of 0 stays 0.
			host.Post(new SetActivePaneMessage(System.Math.Min(activePaneIndex, paneCount - 2)));
			viewModel.AddUndoAction(oldComposition, newComposition, host, this);
			return Task.FromResult(CommandResult.Completed);
		}
		#endregion // ViewModelCommandBase
	}
}
