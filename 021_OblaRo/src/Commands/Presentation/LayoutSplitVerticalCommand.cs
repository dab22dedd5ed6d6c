/*
 * Toggles a vertical split of the presentation canvas and makes the last pane active. With the
 * Obsidian feature on, the composer applies a vertical ToggleSplitScreenCommand with 20f to the
 * current composition. The result is attached, the last child of the panes visual is made active
 * through a posted message, and the before and after compositions are recorded for undo. Otherwise
 * the media container toggles SplitVertical, the last pane is activated, and the returned
 * CanvasChange becomes the undo action.
 */
using OblaRo.Drawing;
using OblaRo.Presentation;
using OblaRo.Presentation.Commands;
using OblaRo.Graphics;
using OblaRo.Graphics.Composition;
using OblaRo.ViewModels.Presentation;

namespace OblaRo.Commands.Presentation;

[ServiceRegistration(CreationPolicy.Singleton, typeof(ILayoutSplitVerticalCommand))]
public class LayoutSplitVerticalCommand : PresentationViewModelCommandBase, ILayoutSplitVerticalCommand
{
  public LayoutSplitVerticalCommand(ICommandContext commandContext) : base(commandContext) => DisplayName = "Split Vertical";

  protected override Task<CommandResult> ExecuteOverride(IPresentationViewModel? viewModel, ICaseContext caseContext, IExecutionStatus status)
  {
    try
    {
      if (viewModel is null) return Task.FromResult(CommandResult.Cancelled);

      // Obsidian
      if (Globals.HasFeature_Obsidian)
      {
        var before = viewModel.ContentHost.State.Composition;

        // Let presentation intent decide how to modulate the composition
        var nextComposition = viewModel.ViewModelContext.Composer.TryApply(before, new ToggleSplitScreenCommand(SplitterOrientation.Vertical, 20f), out var after);
        // A declined toggle leaves the host untouched and records no undo step.
        if (!nextComposition) return Task.FromResult(CommandResult.Cancelled);

        viewModel.ContentHost.Attach(after!);

        var panesContainer = after!.Root.FindFirstVisual(v => v.IsPanes());
        // No message is posted if there is no panes visual or it has no children. With two panes,
        // index 1 is posted.
        if (panesContainer is { Children.Length: > 0 })
          viewModel.ContentHost.Post(new OblaRo.Presentation.Interaction.SetActivePaneMessage(panesContainer.Children.Length - 1));

        viewModel.AddUndoAction(before, after, viewModel.ContentHost, this);
        return Task.FromResult(CommandResult.Completed);
      }

      var mediaContainer = viewModel?.Content.MediaContainer;
      if (mediaContainer is null) return Task.FromResult(CommandResult.Cancelled);
      viewModel!.IsPaneContentLocked = false;
      var canvasChange = mediaContainer.ToggleSplitScreen(SplitScreenMode.SplitVertical);

      mediaContainer.TrySetActivePane((MediaPane)mediaContainer.Panes.Last());
      viewModel.AddUndoAction(canvasChange, this);
      return Task.FromResult(CommandResult.Completed);
    }
    catch (OperationCanceledException e) when (e.CancellationToken == status.CancellationToken)
    {
      // Only cancellation of this command's own token produces a cancelled task. Every other
      // exception becomes a faulted task.
      return Task.FromCanceled<CommandResult>(e.CancellationToken);
    }
    catch (Exception ex)
    {
      return Task.FromException<CommandResult>(ex);
    }
  }
}
