/*
 * Keeps the media panes of a container in a consistent arrangement alongside its other children.
 * ShowMediaPanes either rebuilds the whole set through ResetPanes or, when CanKeepExistingPanes
 * allows, transitions the active pane into one incoming pane that takes over its layout.
 * ResetPanes and the collection-change hook both go through RebuildLayout, which decides which
 * panes to drop or create. It groups split panes into one orientation, keeps only scrolling panes
 * when any scrolls, and otherwise keeps a single pane. ResetPanes holds SyncRoot while it builds
 * and installs the new item list.
 */
using OblaRo.Drawing.Effects;

namespace OblaRo.Drawing;

public class MediaPaneList : DrawingChildList
{
    public new MediaPaneContainer Owner => (MediaPaneContainer)base.Owner!;

    public MediaPaneList(MediaPaneContainer owner)
        : base(owner)
    {
        // Resetting with no panes makes RebuildLayout supply one new MediaPane, so the list starts
        // with exactly one pane.
        ResetPanes(ReadOnlyArray<MediaPane>.Empty);
    }

    public new Task<CanvasChange> Transition(
        MediaPane from,
        MediaPane to,
        Transition? transition,
        CancellationToken token = default
    )
    {
        return base.Transition(from, to, transition, token);
    }

    /// <summary>
    /// Returns true only when the canvas is not hidden and no current or incoming pane is
    /// content-locked. The active pane must exist without a scrolling layout, the list must hold
    /// more than one child, exactly one pane must come in, and at most one audiovisual record is
    /// involved. Count here counts every child, not just panes.
    /// </summary>
    public bool CanKeepExistingPanes(IReadOnlyArray<MediaPane> panes)
    {
        var parent = Owner;

        // If not attached to a canvas.
        if (parent?.Canvas?.IsVisible == false)
        {
            return false;
        }

        var existingPanes = parent?.Owner.ActivePane;
        var current = parent?.Owner.ActivePanes ?? ReadOnlyArray<MediaPane>.Empty;

        var isContentLocked = HasAnyLockedContent(panes);
        if (HasAnyLockedContent(current) || isContentLocked)
        {
            return false;
        }

        // No existing pane or only one pane.
        if (existingPanes is null || Count <= 1 || panes.Count != 1)
        {
            return false;
        }

        // When existing layout is scrolling, then do not resuse existing panes.
        if (existingPanes.Layout is ScrollingLayout)
        {
            return false;
        }

        // The active pane is left out of the existing records because the incoming pane replaces
        // it.
        IReadOnlyArray<MediaPane> existing = current;
        if (existingPanes is not null)
        {
            existing = ReadOnlyArray.ToReadOnly(existing.Except(existingPanes.Yield()));
        }

        var existingRecords = ReadOnlyArray.ToReadOnly(
            existing.Select(p => p?.ActiveMedia?.RecordSet.MediaRecord).WhereNotNull()
        );

        var incomingRecords = ReadOnlyArray.ToReadOnly(
            panes.Select(p => p?.ActiveMedia?.RecordSet.MediaRecord).WhereNotNull()
        );

        // If more than one record is audiovisual media, then stop it.
        var existingMediaCount = existingRecords.Count(r => r.FindL1Media() is Audiovisual);
        var incomingMediaCount = incomingRecords.Count(r => r.FindL1Media() is Audiovisual);

        // For example, one other pane showing audiovisual media plus an incoming audiovisual
        // record gives 1 + 1 = 2, so the panes are not kept.
        if (existingMediaCount + incomingMediaCount > 1)
        {
            return false;
        }

        // All the above checks must pass to use multiple pane, so we can default to true.
        return true;
    }

    public async Task<CanvasChange> ShowMediaPanes(
        IReadOnlyArray<MediaPane> panes,
        bool keepExistingPanesIfPossible = false
    )
    {
        var canvas = Owner.Canvas;

        // Either path through this branch fully replaces the pane set and makes a hidden canvas
        // visible again.
        if (keepExistingPanesIfPossible is false || !CanKeepExistingPanes(panes))
        {
            var result = ResetPanes(panes);
            if (canvas?.IsVisible == false)
            {
                canvas.IsVisible = true;
            }

            return result;
        }

        // Get last known actual pane.
        var last = Owner.Owner.ActivePane;

        // CanKeepExistingPanes has already required exactly one incoming pane; the guard makes
        // that a hard precondition.
        Guard.IsCountBetween(1, 1, panes, nameof(panes));

        // Extract and clear paramaters from incoming pane.
        var target = panes[0];
        var targetMedia = target.ActiveMedia;
        if (targetMedia is not null)
        {
            targetMedia.ParentLayout = null;
        }

        // Copy layout if target is different than ourselves.
        var lastLayout = last.Layout;
        // The incoming pane takes a clone of the active pane's layout unless the two are already
        // equivalent, so it occupies the same slot.
        if (lastLayout?.IsEquivalent(target.Layout) != true)
        {
            target.Layout = lastLayout.Clone(true);
        }

        if (canvas?.IsVisible == false)
        {
            canvas.IsVisible = true;
        }

        // Passing null runs the transition without an effect.
        return await Transition(last, target, null);
    }

    public CanvasChange ResetPanes(IReadOnlyArray<MediaPane> panes)
    {
        using (TimedLocker.Lock(SyncRoot, m: "ResetPanes"))
        {
            // RebuildLayout may shrink or grow the requested set. The final list is the requested
            // panes minus the removed ones, plus the created ones, followed by current children
            // that are neither media panes nor overlay containers.
            var result = RebuildLayout(panes, out var add, out var remove);

            var toAdd = (IEnumerable<CanvasDrawing?>)panes;
            if (remove.Count > 0)
            {
                toAdd = toAdd.Where(r => !remove.Contains(r));
            }
            if (add.Count > 0)
            {
                toAdd = toAdd.Concat(add);
            }

            // Add all previous existing children.
            var existing = ReadOnly.Where(i => !i.IsOfAnyType<MediaPane, OverlayContainer>());
            var allItems = ReadOnlyArray.ToReadOnly(toAdd.Concat(existing));
            // Never fails for empty input, because RebuildLayout then creates one pane.
            Guard.IsCountBetween(1, int.MaxValue, allItems, nameof(allItems));

            // The first set holds panes in the new list that are not current children; the second
            // holds current panes missing from it. Both are merged with the layout changes from
            // RebuildLayout.
            var removed = ReadOnlyArray.ToReadOnly(toAdd.Except(ReadOnly.OfType<MediaPane>()));
            var added = ReadOnlyArray.ToReadOnly(ReadOnly.OfType<MediaPane>().Except(toAdd));
            result = CanvasChange.Create(result, CanvasChange.Create(removed, added, Owner));
            SetItems(allItems);

            return result;
        }
    }

    protected sealed override void OnBeginChangingOverride(
        ICollectionBuilder<CanvasDrawing> items
    )
    {
        base.OnBeginChangingOverride(items);

        // Panes are taken in layout order so split indexes follow their visual position.
        var panes = ReadOnlyArray.ToReadOnly(GetOrderedPanes(ReadOnlyArray.ToReadOnly(items)));

        // Only the add and remove lists are used here; the returned change record is discarded.
        RebuildLayout(panes, out var add, out var remove);

        // Locking spreads to the whole group. If one of two panes is locked, both become locked;
        // if none is, all are unlocked.
        var isContentLocked = HasAnyLockedContent(panes);
        foreach (var pane in panes)
        {
            pane.IsContentLocked = isContentLocked;
        }

        foreach (var pane in remove)
        {
            items.Remove(pane);
        }

        foreach (var pane in add)
        {
            items.Add(pane);
        }
    }

    /// <summary>
    /// Empty input yields one new pane. Any split layout delegates to RebuildSplitLayout, and any
    /// scrolling layout removes every non-scrolling pane. Otherwise only the pane with the highest
    /// Id stays: Ids 3, 7 and 5 keep 7 and remove 3 and 5.
    /// </summary>
    private CanvasChange RebuildLayout(
        IReadOnlyArray<MediaPane> panes,
        out IReadOnlyArray<MediaPane> addPanes,
        out IReadOnlyArray<MediaPane> removePanes
    )
    {
        addPanes = ReadOnlyArray<MediaPane>.Empty;
        removePanes = ReadOnlyArray<MediaPane>.Empty;

        if (panes.Count == 0)
        {
            addPanes = new MediaPane().AsReadOnlyArrayOf();
            return CanvasChange.None;
        }

        if (panes.Any(r => r.Layout is SplitLayout))
        {
            return RebuildSplitLayout(panes, out addPanes, out removePanes);
        }

        if (panes.Any(r => r.Layout is ScrollingLayout))
        {
            removePanes = ReadOnlyArray.ToReadOnly(panes.Where(r => r.Layout is not ScrollingLayout));
            return CanvasChange.None;
        }

        // Well, pretty much this won't happen unless something goes wrong. Yet something can...
        removePanes = ReadOnlyArray.ToReadOnly(panes.OrderByDescending(r => r.Id).Skip(1));
        return CanvasChange.None;
    }

    /// <summary>
    /// Panes without a split layout are removed, and split panes with a different orientation get a
    /// fresh layout in the chosen one. For example, A vertical then B horizontal makes A
    /// horizontal, records that change, and numbers A and B as 0 and 1 with Count 2.
    /// </summary>
    private CanvasChange RebuildSplitLayout(
        IReadOnlyArray<MediaPane> panes,
        out IReadOnlyArray<MediaPane> addPanes,
        out IReadOnlyArray<MediaPane> removePanes
    )
    {
        addPanes = ReadOnlyArray<MediaPane>.Empty;
        removePanes = ReadOnlyArray<MediaPane>.Empty;

        List<CanvasChange> results = [];
        // The orientation comes from the last pane that has a split layout. If no pane has one,
        // nothing is rearranged.
        var firstOrientation = panes.Select(r => r.Layout as SplitLayout).LastOrDefault(l => l is not null)?.Orientation;
        if (!firstOrientation.HasValue)
        {
            return CanvasChange.None;
        }

        List<MediaPane> toRemove = [];
        List<SplitLayout> layouts = [];
        foreach (var pane in panes)
        {
            var layout = pane.Layout as SplitLayout;
            if (layout == null)
            {
                toRemove.Add(pane);
                continue;
            }

            if (layout.Orientation != firstOrientation)
            {
                // The old layout is captured before replacement so the change record holds its
                // previous state.
                var oldLayout = pane.Layout.ToDataObject();
                layout = SplitLayout.Create(firstOrientation.Value);
                pane.Layout = layout;
                results.Add(CanvasChange.CreateLayoutChange(pane, oldLayout));
            }

            layouts.Add(layout);
        }

        removePanes = ReadOnlyArray.AsReadOnlyArray(toRemove);

        // If there is only one pane.
        if (layouts.Count == 1)
        {
            var layout = SplitLayout.Create(firstOrientation.Value);
            var newPane = new MediaPane { Layout = layout };

            addPanes = ReadOnlyArray.AsReadOnlyArrayOf(newPane);
            layouts.Add(layout);
        }

        int index = 0;
        var gap = Owner.CanvasContext.Settings.SplitScreenGap;
        // Index, Count and GapSize are set on every layout inside the suspension scope, which is
        // disposed only after the loop.
        using (var notifyToken = layouts.BeginNotifySuspensionScopeOnEach())
        {
            foreach (var layout in layouts)
            {
                layout.Index = index;
                layout.Count = layouts.Count;
                layout.GapSize = gap;
                index++;
            }
        }

        return CanvasChange.Create(results);
    }

    /// <summary>
    /// Stack-layout panes sort by range begin, then end; others use 1 + Id. A stack pane beginning
    /// at 0.5 sorts before a non-stack pane with Id 0, whose key is 1.
    /// </summary>
    private static IOrderedEnumerable<MediaPane> GetOrderedPanes(IReadOnlyArray<CanvasDrawing> items)
    {
        return items.OfType<MediaPane>()
            .OrderBy(c => c.Layout is StackLayout l ? l.NormalizedRange.Begin : 1 + c.Id)
            .ThenBy(c => c.Layout is StackLayout l ? l.NormalizedRange.End : 1 + c.Id);
    }

    /// <summary>
    /// Only MediaPane items are checked, so an empty or pane-free list gives false.
    /// </summary>
    private static bool HasAnyLockedContent(IReadOnlyArray<CanvasDrawing> items)
    {
        return items.OfType<MediaPane>().Any(p => p.IsContentLocked);
    }

    /// <summary>
    /// These properties are recomputed from the current children on every read.
    /// </summary>
    public bool HasLockedContent => HasAnyLockedContent(ActivePanes);
    public IReadOnlyArray<MediaPane> ActivePanes =>
        ReadOnlyArray.ToReadOnly(GetOrderedPanes(ReadOnly));

    public bool IsScrolling => ActivePanes.Any(c => c.Layout is ScrollingLayout);

    public bool IsSplit => ActivePanes.Any(c => c.Layout is SplitLayout);
}
