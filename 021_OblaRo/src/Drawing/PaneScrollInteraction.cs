/*
 * Scrolls the active media pane vertically by moving its normalized range, where 1 equals the pane
 * height. As the range moves, panes for the previous and next sibling records are created and
 * loaded, and any other panes are dropped. Begin snapshots the container's panes and their
 * layouts, and Scroll runs repeatedly during the gesture. OnEnd makes the pane with the most area
 * in view active and builds one change from the added, removed and re-laid-out panes; OnCancel
 * restores the snapshot instead. The sibling panes and their load tokens live in fields shared by
 * Scroll, TryGetSiblingPane and UnloadSibling.
 */
namespace OblaRo.Drawing;
using OblaRo.Spatial;
using OblaRo.Threading;
using OblaRo.Settings;
using OblaRo.Models;
using OblaRo.Collections;
using OblaRo.Services;
using OblaRo.Extensions;
using OblaRo.Media;
using OblaRo.Data;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

public class PaneScrollInteraction : Interaction<CanvasDrawing>
{
    private Canvas? Canvas { get; set; }
    private MediaPaneContainer? PaneContainer { get; set; }
    private IReadOnlyArray<MediaPane>? InitialPanes { get; set; }
    private IReadOnlyArray<IDataObject>? InitialPaneLayouts { get; set; }
    /// <summary>
    /// A non-null token means a load has been started for that side; it is cancelled when the
    /// sibling is unloaded.
    /// </summary>
    private ExecutionToken? _loadPreviousToken;
    private ExecutionToken? _loadNextToken;
    /// <summary>
    /// These are the panes currently shown above and below the active pane, kept across Scroll
    /// calls so they are reused rather than recreated.
    /// </summary>
    private MediaPane? _previousPane;
    private MediaPane? _nextPane;

    // Called at the beginning of the canvas space panning.
    public override void Begin(CanvasDrawing pane, ICanvasContext canvasContext, Action<bool>? endedCallback)
    {
        // The pane's parent must be a MediaPaneContainer; the guard enforces this.
        PaneContainer = pane.Parent as MediaPaneContainer;
        Guard.IsNotNull(PaneContainer);

        // Only MediaPane children are snapshotted, and their layouts are stored in a parallel
        // array whose count is checked against the panes later.
        InitialPanes = PaneContainer?.Children.ReadOnly.ToReadOnlyWhereOfType<MediaPane>() ?? ReadOnlyArray<MediaPane>.Empty;
        InitialPaneLayouts = InitialPanes.SelectToReadOnlyWhereNotNull(p => p.Layout.ToDataObject());
        Canvas = pane.Canvas;
        base.Begin(pane, canvasContext, endedCallback);
    }

    // Called during the canvas space panning while in progress.
    public bool Scroll(ref Vector delta, bool stopAtPaneBoundary = false)
    {
        var pane = PaneContainer?.ActivePane;
        var media = pane?.ActiveMedia as ImageDrawing;
        var imageRecord = media?.RecordSet.MediaSourceRecord;
        var canvas = pane?.Canvas;
        var context = canvas?.CanvasContext;
        // No scrolling happens for a zero delta, or when the active media is not an image with a
        // source record.
        if (delta.IsEquivalentToZeroVector() || context == null || canvas == null || imageRecord == null)
            return false;

        // A pane without a ScrollingLayout starts from a fresh one, which is assigned to the pane
        // only if the range actually changes.
        if (pane!.Layout is not ScrollingLayout layout)
            layout = new ScrollingLayout();

        var settings = CanvasContext.Settings;
        var paneSize = pane.Transforms.LayoutSize.Height;
        // Example: a pane height of 800 with a gap of 16 gives a gap ratio of 0.02, and delta.Y
        // 200 shifts the range by 0.25.
        var pageGapPixelRatio = (float)settings.ScrollingPageGap / paneSize;
        var scrollDelta = delta.Y / paneSize;
        var normalizedRange = layout.NormalizedRange + scrollDelta;

        // Determine if there are siblings to scroll to
        bool hasUp = false, hasDown = false;
        var deltaUp = delta.Y < 0f;
        var deltaDown = delta.Y > 0f;
        // Here a single child means the current range starts or ends exactly at 0.
        var isOneChild = layout.NormalizedRange.Begin == 0f || layout.NormalizedRange.End == 0f;
        // beginningOfPane is true when a downward move pushes Begin from at most 0 to above 0, so
        // the top edge enters view; endOfPane is the mirror case at the bottom edge.
        var beginningOfPane = deltaDown && (normalizedRange.Begin > 0f) && (layout.NormalizedRange.Begin <= 0f);
        var endOfPane = deltaUp && (normalizedRange.End < 1f) && (layout.NormalizedRange.End >= 1f);
        // With stopAtPaneBoundary set, crossing an edge snaps the range back to the full 0..1
        // instead of moving past it.
        if (stopAtPaneBoundary && !isOneChild && (beginningOfPane || endOfPane))
        {
            normalizedRange = new Range(0f, 1f);
        }
        else
        {
            var parent = imageRecord.Parent;
            // hasUp and hasDown come from the record's position among its parent's children; a
            // lone child has neither.
            if (parent != null && parent.ChildCount > 1)
            {
                var index = parent.Children.ReadOnly.IndexOfEquivalent(imageRecord);
                hasUp = index > 0;
                hasDown = index < parent.ChildCount - 1;
            }
            // Example: a range of 0.1..1.1 with no previous sibling is shifted by -0.1 to 0..1.
            if ((normalizedRange.Begin > 0f && !hasUp) || (normalizedRange.End < 1f && !hasDown))
            {
                // Keep images start at zero if
                // they are at the beginning or end of the repository
                normalizedRange -= normalizedRange.Begin;
            }

            // Limit scrolling to 1 image past the first and last image
            if (normalizedRange.End < -pageGapPixelRatio)
            {
                // Example: with a gap of 0.02 and length 1, a range of -1.5..-0.5 is clamped to
                // -1.02..-0.02.
                normalizedRange = new Range(-pageGapPixelRatio - normalizedRange.Length, -pageGapPixelRatio);
            }
            if (normalizedRange.Begin > 1f + pageGapPixelRatio)
            {
                normalizedRange = new Range(1f + pageGapPixelRatio, 1f + pageGapPixelRatio + normalizedRange.Length);
            }
        }

        // We're not scrolling anywhere.
        if (normalizedRange.IsEquivalent(layout.NormalizedRange))
            return false;

        // Update the pane scroll positioning
        layout.NormalizedRange = normalizedRange;
        pane.Layout = layout;

        // Load the next/previous pane
        var loadPrevPane = hasUp && normalizedRange.Begin.IsGreaterThanAndNotEquivalent(0f);
        var loadNextPane = hasDown && normalizedRange.End.IsLessThanAndNotEquivalent(1f);
        if (loadPrevPane)
        {
            // Example: with Begin 0.3, a gap of 0.02 and length 1, the previous pane gets
            // -0.72..0.28, sitting one gap above the current pane.
            var prevRange = normalizedRange.Begin - pageGapPixelRatio - normalizedRange.Length;
            Range newRange = new(prevRange, prevRange + normalizedRange.Length);
            if (TryGetSiblingPane(-1, ref _previousPane, ref _loadPreviousToken, out var previousPaneLayout))
            {
                previousPaneLayout.NormalizedRange = newRange;
            }
            else
            {
                // If no sibling pane can be obtained, the flag is cleared so that side is unloaded
                // below.
                loadPrevPane = false;
            }
        }
        if (loadNextPane)
        {
            // Example: with End 0.7 and a gap of 0.02, the next pane gets 0.72..1.72.
            var nextRange = normalizedRange.End + pageGapPixelRatio;
            Range newRange = new(nextRange, nextRange + normalizedRange.Length);
            if (TryGetSiblingPane(1, ref _nextPane, ref _loadNextToken, out var nextPaneLayout))
            {
                nextPaneLayout.NormalizedRange = newRange;
            }
            else
            {
                loadNextPane = false;
            }
        }
        // Unloading cancels any pending load and removes the sibling pane.
        if (!loadPrevPane)
            UnloadSibling(ref _previousPane, ref _loadPreviousToken);
        if (!loadNextPane)
            UnloadSibling(ref _nextPane, ref _loadNextToken);

        // Remove all other pane sections in the way
        foreach (var pageSection in canvas.MediaContainer.ActivePanes)
        {
            // Only the active pane and the two tracked siblings stay in the media container.
            if (pageSection != pane && pageSection != _previousPane && pageSection != _nextPane)
            {
                canvas.MediaContainer.Panes.Remove(pageSection);
            }
        }
        return true;
    }

    // Called at the end of the canvas space panning.
    protected override CanvasChange OnEnd()
    {
        var canvas = Canvas;
        var paneContainer = PaneContainer;
        if (paneContainer == null)
            return CanvasChange.None;
            
        // The pane with the largest RangeInView wins, and on ties the earlier candidate is kept:
        // first the active pane, then the previous one.
        var lastPane = paneContainer.ActivePane;
        var maxVisibleArea = (lastPane.Layout as ScrollingLayout)?.RangeInView ?? 0f;
        var prevPane = _previousPane;
        if (prevPane?.Layout is ScrollingLayout prevLayout && prevLayout.RangeInView > maxVisibleArea)
        {
            maxVisibleArea = prevLayout.RangeInView;
            lastPane = prevPane;
        }
        var nextPane = _nextPane;
        if (nextPane?.Layout is ScrollingLayout nextLayout && nextLayout.RangeInView > maxVisibleArea)
        {
            lastPane = nextPane;
        }
        if (canvas != null)
        {
            canvas.MediaContainer?.TrySetActivePane(lastPane); //This fires an event and mutates states so we need to run it first.
        }
        if (lastPane?.Layout is ScrollingLayout lastLayout)
        {
            // A winning pane that is entirely out of view is removed from the canvas children.
            if (!lastLayout.IsInView)
            {
                // Remove the last pane if it is fully out of view.
                canvas?.Children.Remove(lastPane);
            }
            else if (_previousPane == null && _nextPane == null)
            {
                // Reset the layout if this is the only pane and it is fully in view.
                lastPane.Layout = new ScrollingLayout();
            }
        }

        var initialPanes = InitialPanes;
        var initialLayouts = InitialPaneLayouts;
        if (initialPanes == null || initialLayouts == null)
            return CanvasChange.None;
        // Panes and layouts are parallel arrays, so their counts must match for the index lookups
        // below.
        if (initialPanes.Count != initialLayouts.Count)
            Guard.ThrowUnexpected(); // This shouldn't happen.

        var endingPanes = paneContainer.Children.ReadOnly;

        // Check panes added
        var addedPanes = endingPanes.OfType<MediaPane>().Except(initialPanes).ToReadOnly();

        // Check panes removed
        var removedPanes = initialPanes.Except(endingPanes).ToReadOnly();

        // Check for panes that need changes
        var updatedPanes = endingPanes.OfType<MediaPane>().Except(addedPanes).ToReadOnly();
        var updatedPaneChanges = new List<CanvasChange>();
        foreach (var pane in updatedPanes)
        {
            var initialPaneIndex = initialPanes.IndexOf(pane);
            if (initialPaneIndex < 0)
                Guard.ThrowUnexpected();
            var updatedPaneChange = CanvasChange.CreateLayoutChange(pane, initialLayouts[initialPaneIndex]);
            updatedPaneChanges.Add(updatedPaneChange);
        }
        // The add/remove change is appended after all the layout changes.
        updatedPaneChanges.Add(CanvasChange.Create(addedPanes, removedPanes, paneContainer));
        var change = CanvasChange.Create(updatedPaneChanges);

        // Clear any references we don't need anymore
        Canvas = null;
        InitialPanes = null;
        InitialPaneLayouts = null;
        return change;
    }

    /// <summary>
    /// Reuses the tracked sibling pane if it has a ScrollingLayout. Otherwise it searches the
    /// active panes for one whose record's DisplayOrder equals the current one plus the offset. If
    /// neither is found and no load is pending, it creates a pane, inserts it next to the active
    /// pane and starts loading its media.
    /// </summary>
    private bool TryGetSiblingPane(int siblingOffset, ref MediaPane? siblingPane, ref ExecutionToken? siblingLoadToken, out ScrollingLayout? layout)
    {
        Guard.IsNonZero(siblingOffset);
        layout = null;

        var pane = PaneContainer?.ActivePane;
        var media = pane?.ActiveMedia;
        var mediaRecord = media?.RecordSet.MediaSourceRecord;
        var parent = mediaRecord?.Parent;
        var canvas = pane?.Canvas;
        var context = canvas?.CanvasContext;
        if (context == null || parent == null)
            return false;

        layout = siblingPane?.Layout as ScrollingLayout;
        if (layout == null)
        {
            siblingPane = canvas!.MediaContainer.ActivePanes.FirstOrDefault(r => r.ActiveMedia?.RecordSet.MediaSourceRecord is IChildMediaRecord r1 && r.Layout is ScrollingLayout && r1.DisplayOrder == mediaRecord!.DisplayOrder + siblingOffset);
            layout = siblingPane?.Layout as ScrollingLayout;
        }
        if (siblingLoadToken != null || layout != null)
            return true;

        siblingLoadToken = context.ShowContentOp.CreateToken();
        layout = new ScrollingLayout();
        siblingPane = new MediaPane { Layout = layout };
        // Example: with the active pane at index 3, an offset of -1 inserts at 3, before it, and
        // +1 inserts at 4, after it.
        var insertIdx = (canvas!.MediaContainer.Panes.IndexOf(pane!)) + siblingOffset + (siblingOffset < 0 ? 1 : 0);
        canvas.MediaContainer.Panes.Insert(insertIdx, siblingPane);
        // The load is not awaited; HandleFaulted is attached to the returned task.
        LoadSiblingMedia(siblingOffset, siblingPane, siblingLoadToken.CancellationToken).HandleFaulted();
        return true;
    }

    private async Task LoadSiblingMedia(int siblingOffset, MediaPane paneToLoad, CancellationToken token)
    {
        Guard.IsNonZero(siblingOffset);
        Guard.IsNotNull(paneToLoad);

        var pane = PaneContainer?.ActivePane;
        var media = pane?.ActiveMedia;
        var mediaRecord = media?.RecordSet.MediaSourceRecord;
        var parent = mediaRecord?.Parent;
        var canvas = pane?.Canvas;
        var context = canvas?.CanvasContext ?? CanvasContext;
        // A pane that already has media is not loaded again.
        if (context == null || parent == null || paneToLoad.ActiveMedia != null)
            return; 

        // If the case cannot be held, nothing loads; a held context is disposed by the using
        // block.
        if (!context.Case.TryHold(out var caseContext))
            return;

        using (caseContext)
        {
            IChildRecord? mediaRecordSibling;
            using (var repositoryContext = await caseContext.Repository.OpenRead())
            {
                // The sibling is the parent's child at the current record's index plus the offset,
                // read inside a read-only repository context.
                var index = await mediaRecord!.GetChildIndex(repositoryContext);
                var newIndex = index + siblingOffset;
                mediaRecordSibling = await parent.GetChildAt(newIndex, repositoryContext);
            }
            if (mediaRecordSibling == null)
                return;

            var newMedias = await context.MediaProvider.GetMediaDrawings(mediaRecordSibling.AsReadOnlyArrayOf(), true, context, token);
            try
            {
                // The active pane's media layout is copied onto the new media toward the top for a
                // previous sibling and toward the bottom for a next one.
                var side = siblingOffset < 0 ? Side.Top : Side.Bottom;
                foreach (var newMedia in newMedias)
                    pane.CopyMediaLayoutTo(newMedia, side);
                // Cancellation is checked after the fetch, so a sibling unloaded meanwhile
                // receives no media; the fetched list is cleared in either case.
                if (!token.IsCancellationRequested)
                    paneToLoad.Children.AddRange(newMedias.ReadOnly);
            }
            finally { newMedias.Clear(); }
        }
    }

    private void UnloadSibling(ref MediaPane? siblingPane, ref ExecutionToken? siblingLoadToken)
    {
        // Any pending load is cancelled before the pane is dropped.
        siblingLoadToken?.TryCancel();
        siblingLoadToken = null;
        if (siblingPane != null)
        {
            Canvas?.Children.Remove(siblingPane);
            siblingPane = null;
        }
    }

    // Called when the interaction is cancelled.
    protected override void OnCancel()
    {
        var initialPanes = InitialPanes;
        var initialLayouts = InitialPaneLayouts;
        // If the snapshot is missing or its counts differ, nothing is restored.
        if (initialPanes == null || initialLayouts == null || initialPanes.Count != initialLayouts.Count)
            return;
        
        // Restore pane layouts to initial states
        for (int index = 0; index < initialPanes.Count; index++)
        {
            var initialPane = initialPanes[index];
            var initialLayout = initialLayouts[index];
            // Layouts are reapplied first; then the container's children are reset to the
            // snapshot, which drops panes added during the scroll and brings back removed ones.
            DrawingChange.ApplyLayout(initialLayout, initialPane);
        }
        
        var paneContainer = PaneContainer;
        if (paneContainer == null)
            return;

        // Restore the panes
        paneContainer.Children.SetItems(initialPanes);
    }
}
