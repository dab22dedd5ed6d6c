/*
 * Swaps the two panes of a split canvas and records the swap for undo. With the Obsidian feature
 * on, the command is available only when the composition's panes visual has exactly two children.
 * Execution asks the composer to apply a SwapSplitPanesCommand, attaches the result and records
 * the before and after compositions. Without the feature, the media container reverses its split
 * panes directly. Exceptions are returned as cancelled or faulted tasks instead of being thrown.
 */
using OblaRo.Commands;
using OblaRo.Drawing;
using OblaRo.Graphics;
using OblaRo.Presentation;
using OblaRo.Presentation.Commands;
using OblaRo.ViewModels.Presentation;

namespace OblaRo.Commands.Presentation;

[ServiceRegistration(CreationPolicy.Singleton, typeof(ILayoutSplitSwapCommand))]
public class LayoutSplitSwapCommand : PresentationViewModelCommandBase, ILayoutSplitSwapCommand
{
  public LayoutSplitSwapCommand(ICommandContext commandContext) : base(commandContext) => DisplayName = "Swap Split Panes";

  protected override bool CanExecuteOverride(IPresentationViewModel? viewModel, ICaseContext caseContext)
  {
    // Obsidian
    if (Globals.HasFeature_Obsidian)
    {
      if (!base.CanExecuteOverride(viewModel, caseContext)) return false;
      if (viewModel is null) return false;

      var panesV = viewModel.ContentHost.State.Composition.Root.FindFirstVisual(SemanticKeys.Panes())?.Children.Length;
      // A missing panes visual gives null here, and null never equals 2.
      return panesV == 2;
    }

    if (viewModel is null) return false;
    return viewModel.Content.MediaContainer?.Panes.IsSplit == true;
  }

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
        var nextComposition = viewModel.ViewModelContext.Composer.TryApply(before, new SwapSplitPanesCommand(), out var after);
        // If the composer declines the swap, nothing is attached and no undo step is recorded.
        if (!nextComposition) return Task.FromResult(CommandResult.Cancelled);

        viewModel.ContentHost.Attach(after!);
        viewModel.AddUndoAction(before, after, viewModel.ContentHost, this);
        return Task.FromResult(CommandResult.Completed);
      }

      var mediaContainer = viewModel?.Content.MediaContainer;
      if (mediaContainer is null) return Task.FromResult(CommandResult.Cancelled);
      viewModel!.IsPaneContentLocked = false;
      mediaContainer.ReverseSplitPanes();
      // Reversing the panes is its own inverse, so undo and redo both just call ReverseSplitPanes
      // again.
      viewModel.UndoService.AddAction(() =>
      {
        mediaContainer.ReverseSplitPanes();
      },
      () =>
      {
        mediaContainer.ReverseSplitPanes();
      },
      this);

      return Task.FromResult(CommandResult.Completed);
    }
    catch (OperationCanceledException e) when (e.CancellationToken == status.CancellationToken)
    {
      // Only a cancellation tied to this command's token becomes a cancelled task. Any other
      // exception, including other cancellations, becomes a faulted task below.
      return Task.FromCanceled<CommandResult>(e.CancellationToken);
    }
    catch (Exception ex)
    {
      return Task.FromException<CommandResult>(ex);
    }
  }
}
