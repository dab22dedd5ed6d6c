/*
 * Two singleton commands change a presentation's pane layout: one merges split panes back into a
 * single pane, and the other adds a horizontal split. Each command has two paths. When
 * Globals.HasFeature_Obsidian is set, it applies a scene command to the host's composition through
 * the Composer, attaches the result with clocks preserved, posts the new active pane and records
 * undo from the old and new compositions. Otherwise it edits the legacy MediaContainer's
 * SplitScreenMode directly and records that change for undo.
 */
using OblaRo.Commands;
using OblaRo.Graphics;
using OblaRo.Graphics.Composition;
using OblaRo.Presentation;
using OblaRo.Presentation.Composition;
using OblaRo.Services;
using OblaRo.ViewModels;
using OblaRo.ViewModels.Presentation;
using OblaRo.Web.Contracts.Auth;

namespace OblaRo.Commands.Presentation
{
	[ServiceRegistration(CreationPolicy.Singleton, typeof(ILayoutFullCommand))]
	public class LayoutFullCommand : PresentationViewModelCommandBase, ILayoutFullCommand
	{
		public LayoutFullCommand(ICommandContext commandContext)
			: base(commandContext)
		{
			DisplayName = "Unsplit";
		}

		/// <summary>
		/// The command is enabled only when more than one pane exists. On the legacy path, a null
		/// view model or container makes the count a null int?, and null &gt; 1 is false, so the
		/// command is disabled.
		/// </summary>
		protected override bool CanExecuteOverride(IPresentationViewModel viewModel, ICaseContext caseContext)
		{
			if ( Globals.HasFeature_Obsidian )
				return base.CanExecuteOverride(viewModel, caseContext)
					&& PresentationSceneReader.GetPaneCount(viewModel.ContentHost.State.Composition) > 1;

			return viewModel?.Content.MediaContainer?.Panes.Count > 1;
		}

		protected override Task<CommandResult> ExecuteOverride(IPresentationViewModel viewModel, ICaseContext caseContext, IExecutionStatus status)
		{
			if ( Globals.HasFeature_Obsidian )
			{
				if ( viewModel == null )
					return Task.FromResult(CommandResult.Cancelled);

				var host = viewModel.ContentHost;
				var state = host.State;
				var composition = state.Composition;
				var paneCount = PresentationSceneReader.GetPaneCount(composition);
				if ( paneCount <= 1 )
					return Task.FromResult(CommandResult.Cancelled);

				// This picks the pane that survives the unsplit. The active pane is kept if it has
				// media; otherwise the first pane with media wins. For example, with three panes,
				// an empty active pane 1 and media in pane 0, pane 0 survives. If no pane has
				// media, the original active index is used.
				var activePaneIndex = PresentationSceneReader.GetActivePaneIndex(state);
				if ( PresentationSceneReader.FindPaneMedia(composition, activePaneIndex) is null )
				{
					// If the active pane has no media, prefer the first pane that does.
					for ( int i = 0; i < paneCount; i++ )
					{
						if ( PresentationSceneReader.FindPaneMedia(composition, i) is not null )
						{
							activePaneIndex = i;
							break;
						}
					}
				}

				// A failed apply cancels before the host is touched, so no attach, message or undo
				// entry happens.
				if ( !viewModel.ViewModelContext.Composer.TryApply(composition, new OblaRo.Presentation.Commands.UnsplitPanesCommand(activePaneIndex), out var newComposition) )
					return Task.FromResult(CommandResult.Cancelled);

				host.Attach(newComposition, AttachMode.PreserveClocks);
				// Active pane index resets to 0 inside the new composition; push that into
				// the channel so the interaction store doesn't reference a removed pane.
				host.Post(new OblaRo.Presentation.Interaction.SetActivePaneMessage(0));

				// Undo keeps both compositions and the host so the previous layout can be attached
				// again.
				viewModel.AddUndoAction(composition, newComposition, host, this);
				return Task.FromResult(CommandResult.Completed);
			}

			var media = viewModel?.Content.MediaContainer;
			if ( media is null )
				return Task.FromResult(CommandResult.Cancelled);

			viewModel!.IsPaneContentLocked = false;

			// If the container was not split before, the change is recorded as a panes-scrolled
			// action rather than as this command.
			var wasSplit = media.SplitScreenMode != Drawing.SplitScreenMode.NotSplit;
			var change = media.SetSplitScreenMode(Drawing.SplitScreenMode.NotSplit);
			var userAction = wasSplit
				? new UserAction(this as ICommand)
				: new UserAction(UserActionType.PanesScrolled);

			viewModel.AddUndoAction(change, userAction);
			return Task.FromResult(CommandResult.Completed);
		}
	}

	[ServiceRegistration(CreationPolicy.Singleton, typeof(ILayoutSplitHorizontalCommand))]
	public class LayoutSplitHorizontalCommand : PresentationViewModelCommandBase, ILayoutSplitHorizontalCommand
	{
		public LayoutSplitHorizontalCommand(ICommandContext commandContext)
			: base(commandContext)
		{
			DisplayName = "Split Horizontal";
		}

		protected override Task<CommandResult> ExecuteOverride(IPresentationViewModel viewModel, ICaseContext caseContext, IExecutionStatus status)
		{
			try
			{
				if ( viewModel == null )
					return Task.FromResult(CommandResult.Cancelled);

				if ( Globals.HasFeature_Obsidian )
				{
					var oldComposition = viewModel.ContentHost.State.Composition;
					var command = new OblaRo.Presentation.Commands.ToggleSplitScreenCommand(OblaRo.Graphics.SplitterOrientation.Horizontal, 20f);
					if ( !viewModel.ViewModelContext.Composer.TryApply(oldComposition, command, out var newComposition) )
						return Task.FromResult(CommandResult.Cancelled);

					// The attach must come before the active-pane message, so that the index
					// refers to panes in the new composition.
					viewModel.ContentHost.Attach(newComposition, AttachMode.PreserveClocks);

					// Focus the newly created trailing pane.
					var panesVisual = newComposition.Root.FindFirstVisual(static v => v.IsPanes());
					// The trailing pane's index is Children.Length - 1; with two children, pane 1
					// becomes active. If no panes visual is found, the active pane is left
					// unchanged.
					if ( panesVisual is not null && panesVisual.Children.Length > 0 )
						viewModel.ContentHost.Post(new OblaRo.Presentation.Interaction.SetActivePaneMessage(panesVisual.Children.Length - 1));

					viewModel.AddUndoAction(oldComposition, newComposition, viewModel.ContentHost, this);
					return Task.FromResult(CommandResult.Completed);
				}

				var media = viewModel.Content.MediaContainer;
				if ( media == null )
					return Task.FromResult(CommandResult.Cancelled);

				viewModel.IsPaneContentLocked = false;

				var change = media.ToggleSplitScreen(Drawing.SplitScreenMode.SplitHorizontal);
				// Focus the newly created trailing pane.
				media.TrySetActivePane((Drawing.MediaPane)media.Panes.Last());

				viewModel.AddUndoAction(change, this);
				return Task.FromResult(CommandResult.Completed);
			}
			catch ( OperationCanceledException ex ) when ( ex.CancellationToken == status.CancellationToken )
			{
				// Only a cancellation that carries the status token becomes a cancelled task.
				// Cancellations from other tokens fall through to the general handler.
				return Task.FromCanceled<CommandResult>(ex.CancellationToken);
			}
			catch ( Exception ex )
			{
				// Failures are returned as a faulted task rather than thrown synchronously to the
				// caller.
				return Task.FromException<CommandResult>(ex);
			}
		}
	}
}
