using OblaRo.Extensions;
using OblaRo.Logging;
using OblaRo.Models;

namespace OblaRo.Controls;

/// <summary>
/// Follows the tree source's changes: selection, expansion and requests to bring a node into
/// view. The source may raise them off the UI thread, so each runs on the control's dispatcher.
/// </summary>
public partial class TreeListBox
{
    private void HandleTreeNodesSelectedDescendantCollectionChanged(object? sender, EventArgs e)
    {
        Dispatcher.InvokeAsync(RefreshSelection);
    }

    private void HandleTreeNodesExpandedDescendantCollectionChanged(object? sender, EventArgs e)
    {
        Dispatcher.InvokeAsync(() => RefreshCompositeNodeListPreservingScrollOffset().HandleFaulted(LogAspect.TreeView));
    }

    private void HandleTreeNodesBringDescendantIntoViewRequested(object? sender, BringIntoViewRequestEventArgs e)
    {
        if (e.Item is not ITreeNode node)
            return;

        Dispatcher.InvokeAsync(() => ScrollIntoView(node, e.BringToTop).HandleFaulted(LogAspect.TreeView));
    }
}
