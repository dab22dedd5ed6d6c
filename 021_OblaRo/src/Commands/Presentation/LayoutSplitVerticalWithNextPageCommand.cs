/*
 * Provides a presentation command that splits the active canvas vertically and shows the page
 * after the current one in the second pane. When the Obsidian feature flag is set, both the
 * availability check and execution hand off to SplitWithNextPage. Otherwise the command reads the
 * active page's next sibling from the repository, switches the media container to vertical split,
 * activates the second pane and shows that record there. The resulting canvas changes are recorded
 * as one undo action.
 */
using OblaRo.Data;
using OblaRo.Drawing;
using OblaRo.Extensions;
using OblaRo.Graphics;
using OblaRo.Models;
using OblaRo.Services;
using OblaRo.ViewModels;
using OblaRo.ViewModels.Presentation;
using OblaRo.Threading;
using System.Linq;
using System.Threading.Tasks;

namespace OblaRo.Commands.Presentation;

/// <summary>
/// Splits the screen with a document on the left and the next page of the document on the right.
/// </summary>
[ServiceRegistration(CreationPolicy.Singleton, typeof(ILayoutSplitVerticalWithNextPageCommand))]
public class LayoutSplitVerticalWithNextPageCommand : PresentationViewModelCommandBase, ILayoutSplitVerticalWithNextPageCommand
{
    public LayoutSplitVerticalWithNextPageCommand(ICommandContext commandContext) : base(commandContext)
    {
        DisplayName = "Split Vertical w/ Next Page";
        DisplayNameMultiLine = $"Split Vertical{Str.Nl}w/ Next Page";
    }

    /// <inheritdoc />
    protected override bool CanExecuteOverride(IPresentationViewModel? viewModel, ICaseContext caseContext)
    {
        if (Globals.HasFeature_Obsidian)
        {
            return base.CanExecuteOverride(viewModel, caseContext) &&
                   SplitWithNextPage.CanExecuteObsidian(viewModel);
        }

        // Without the flag, the command is enabled only when the media container has an active
        // pane and the active media resolves to a Page.
        var pane = viewModel?.ActiveCanvas?.MediaContainer?.ActivePanes.FirstOrDefault();
        if (pane == null)
            return false;

        var currentMedia = GetActiveMediaRecord(viewModel).MediaSourceRecord?.FindL2Media();
        return currentMedia is Page page;
    }

    /// <inheritdoc />
    protected override async Task<CommandResult> ExecuteOverride(IPresentationViewModel? viewModel, ICaseContext caseContext, IExecutionStatus status)
    {
        if (viewModel == null)
            return CommandResult.Cancelled;

        if (Globals.HasFeature_Obsidian)
        {
            return await SplitWithNextPage.ExecuteObsidian(viewModel, SplitterOrientation.Vertical, caseContext, this);
        }

        var canvas = viewModel.ActiveCanvas;
        var pane = canvas?.ActivePane;
        var page = GetActiveMediaRecord(viewModel).MediaSourceRecord?.FindL2Media() as Page;

        if (page == null)
            return CommandResult.Cancelled;

        IMediaRecord? nextRecord = null;

        IChildRecord? child = page;
        if (child != null)
        {
            // If there is no sibling, nextRecord stays null, so the screen still splits but the
            // second pane gets no new media.
            nextRecord = (IMediaRecord?)await caseContext.Repository.Read(r => child.GetNextSibling(r));
        }

        viewModel.IsPaneContentLocked = false;
        var change = viewModel.Content.MediaContainer?.SetSplitScreenMode(SplitScreenMode.SplitVertical) ?? CanvasChange.None;

        // This takes the second active pane, or null when fewer than two exist; with panes A and B
        // after the split, newPane is B.
        var newPane = canvas?.MediaContainer?.ActivePanes.Skip(1).Take(1).SingleOrDefault();

        if (nextRecord != null && canvas?.MediaContainer?.TrySetActivePane(newPane) == true)
        {
            var mediaChange = await viewModel.Content.ShowMedia(nextRecord);
            // The split change and the media change are merged so a single undo reverts both.
            change = CanvasChange.Create(change, mediaChange);
        }

        viewModel.AddUndoAction(change, this);

        return CommandResult.Completed;
    }
}
