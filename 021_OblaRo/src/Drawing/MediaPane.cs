/*
 * A pane that holds media drawings, tracks which descendant media is active and can build one pane
 * per media for a split-screen view. Whenever descendants change, the active media is worked out
 * again. The change event then lists the new and old values as arrays of zero or one item.
 */
using System;
using OblaRo.Collections;
using OblaRo.Extensions;

namespace OblaRo.Drawing;

public class MediaPane : DrawingContainer<MediaPane>
{
    public static int DefaultZIndex => 1;
    
    private bool _isContentLocked;

    public bool IsContentLocked
    {
        get => _isContentLocked;
        set => Notifier.SetProperty(ref _isContentLocked, value, nameof(IsContentLocked));
    }

    private MediaDrawing? _activeMedia;

    public event EventHandler<CollectionChangeEventArgs<MediaDrawing>>? ActiveMediaChanged;

    public MediaDrawing? ActiveMedia
    {
        get => _activeMedia;
        private set
        {
            // Returns early when SetProperty returns false, so ActiveMediaChanged is raised only
            // after the field is written.
            if (!Notifier.SetProperty(ref _activeMedia, value, out var oldValue, false, nameof(ActiveMedia)))
                return;

            var addedItem = value.AsReadOnlyArrayOfWhereNotNull();
            var removedItem = oldValue.AsReadOnlyArrayOfWhereNotNull();
            var args = CollectionChangeEventArgs.Create(CollectionChanges.Create(addedItem, removedItem));
            Notifier.RaiseEvent(ActiveMediaChanged, args);
        }
    }

    public MediaPane() 
    {
        ZIndex = DefaultZIndex;
    }

    protected override Layout CreateDefaultLayout()
    {
        return new ScrollingLayout();
    }

    protected override void OnDescendantCollectionChanged(ICollectionChanges<CanvasDrawing> changes, IReadOnlyArray<CanvasDrawing> items)
    {
        base.OnDescendantCollectionChanged(changes, items);
        
        // The active media is the descendant MediaDrawing with the greatest Id, so Ids 3, 7 and 5
        // select 7; with no children it becomes null.
        ActiveMedia = ChildCount == 0 
            ? null
            : (from m in this.FindDescendants<MediaDrawing>()
                    orderby m.Id
                    select m).LastOrDefault();
        
    }
    
    /// <summary>
    /// Builds one new pane per media, in input order; an empty input gives an empty array.
    /// </summary>
    public static IReadOnlyArray<MediaPane> Create(IReadOnlyArray<MediaDrawing> media, SplitScreenMode splitScreenMode = SplitScreenMode.NotSplit, float splitScreenGap = 0.0f)
    {
        if (media.Count == 0) 
            return ReadOnlyArray<MediaPane>.Empty;
        
        var panes = new List<MediaPane>();
        var splitIndex = 0;
        float gap = splitScreenGap;
        
        foreach (var m in media)
        {
            var pane = new MediaPane();
            
            switch (splitScreenMode)
            {
                case SplitScreenMode.SplitHorizontal :
                    // splitIndex is the media's position, so three media split horizontally get
                    // SplitLayouts with indices 0, 1 and 2 stacked vertically; a vertical split
                    // stacks horizontally.
                    pane.Layout = SplitLayout.Create(StackOrientation.Vertical, splitIndex, gap);
                    break;
            
                case SplitScreenMode.SplitVertical :
                    pane.Layout = SplitLayout.Create(StackOrientation.Horizontal, splitIndex, gap);
                    break;
            
                default:
                    // Without a split, the pane reuses the media's parent layout if it has one,
                    // and otherwise its Layout is left unset here.
                    if (m.ParentLayout is {} layout)
                        pane.Layout = layout;
                    break;
            }

            if (m.IsParentContentLocked)
                pane.IsContentLocked = true;
            
            pane.Children.Add(m);
            panes.Add(pane);
            ++splitIndex;
        }
        
        return panes.AsReadOnlyArray();
    }
}
