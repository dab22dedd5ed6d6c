/*
 * Splits the presentation canvas horizontally and, when the active media resolves to a Page, shows
 * that page's next sibling in the other pane. With the Obsidian feature on, both the availability
 * check and the execution go to SplitWithNextPage with a horizontal orientation. Otherwise the
 * split, an optional move of a full-width view to the bottom, and the display of the next media
 * are merged into one CanvasChange. That change is recorded as a single undo action.
 */
using OblaRo.Drawing;
using OblaRo.Extensions;
using OblaRo.Graphics;
using OblaRo.Models;
using OblaRo.Presentation.Commands;
using OblaRo.ViewModels.Presentation;

namespace OblaRo.Commands.Presentation;

[ServiceRegistration(CreationPolicy.Singleton, typeof(ILayoutSplitHorizontalWithNextPageCommand))]
public class LayoutSplitHorizontalWithNextPageCommand : PresentationViewModelCommandBase, ILayoutSplitHorizontalWithNextPageCommand
{
  public LayoutSplitHorizontalWithNextPageCommand(ICommandContext commandContext) : base(commandContext)
  {
    DisplayName             = "Split Horizontal w/ Next Page";
    DisplayNameMultiLine    = $"Split Horizontal{Str.Nl}w/ Next Page";
  }

  protected override bool CanExecuteOverride(IPresentationViewModel? viewModel, ICaseContext caseContext)
  {
    if (Globals.HasFeature_Obsidian)
      return base.CanExecuteOverride(viewModel, caseContext) && SplitWithNextPage.CanExecuteObsidian(viewModel);

    // Without an active pane there is nothing to split beside. The command then also requires that
    // the active record's FindL2Media result is a Page.
    if (viewModel?.ActiveCanvas?.MediaContainer?.ActivePanes.FirstOrDefault() is null) return false;

    var mr = GetActiveMediaRecord(viewModel).MediaSourceRecord;
    return mr?.FindL2Media() is Page;
  }

  protected override async Task<CommandResult> ExecuteOverride(IPresentationViewModel viewModel, ICaseContext caseContext, IExecutionStatus status)
  {
    if (viewModel is null) return CommandResult.Cancelled;

    // Obsidian
    if (Globals.HasFeature_Obsidian)
      return await SplitWithNextPage.ExecuteObsidian(viewModel, SplitterOrientation.Horizontal, caseContext, this);


    var activeCanvas = viewModel.ActiveCanvas;
    var activePane = activeCanvas?.ActivePane;

    var mediaRecordSet = GetActiveMediaRecord(viewModel);

    var page = mediaRecordSet.MediaSourceRecord?.FindL2Media() as Page;
    if (page is null) return CommandResult.Cancelled;

    IMediaRecord? nextMedia = null;
    IChildRecord? child = page;
    if (child is not null)
    {
      // The next sibling may be null. In that case the split still happens, but no media is shown
      // in the other pane.
      nextMedia = (IMediaRecord?)await caseContext.Repository.Read(child.GetNextSibling);
    }

    viewModel.IsPaneContentLocked = false;
    // If there is no media container, splitChange starts as CanvasChange.None, so the merges and
    // the undo step below still have a value to work with.
    var splitChange = viewModel.Content.MediaContainer?.SetSplitScreenMode(SplitScreenMode.SplitHorizontal) ?? CanvasChange.None;

    // If the media is a full-width layout, apply a layout with the opposite alignment (place at the bottom)
    var activeMedia = activePane?.ActiveMedia;
    if (activeMedia?.Layout is FitLayout { Fit: Drawing.Fit.Scaled, FitRange.IsAtTop: true, HorizontalAlign: Drawing.HorizontalAlign.Fit, VerticalAlign: Drawing.VerticalAlign.Top })
    {
      // Merging the relayout into splitChange lets one undo revert both the split and the move to
      // the bottom.
      splitChange = CanvasChange.Create(splitChange, FitLayout.ShowFullWidthAtBottom(activeMedia));
    }

    // This takes the first pane that is not the active one, or null if there is none.
    // TrySetActivePane then decides whether the next media is shown.
    var otherPane = activeCanvas?.MediaContainer?.ActivePanes.Where(p => p != activePane).Take(1).SingleOrDefault();
    if (nextMedia is not null && (activeCanvas?.MediaContainer?.TrySetActivePane(otherPane) ?? false))
    {
      var layoutChange = await viewModel.Content.ShowMedia(nextMedia);
      splitChange = CanvasChange.Create(splitChange, layoutChange);
    }

    // Split, relayout and next-page display are all undone together.
    viewModel.AddUndoAction(splitChange, this);

    return CommandResult.Completed;
  }
}
