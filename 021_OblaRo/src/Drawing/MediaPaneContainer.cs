/*
 * Holds the media panes of a MediaContainer, keeps one of them marked as active and restyles the
 * panes to show which. When the children change and the old active pane is gone, a new one is
 * chosen, preferring a pane with an equivalent split position. Each active-pane change and each
 * canvas binding runs UpdateStyle again. UpdateStyle makes the container and panes transparent
 * and, only when two or more panes are active, gives the active pane the configured background.
 */
using OblaRo.Collections;

namespace OblaRo.Drawing;

public class MediaPaneContainer : DrawingContainer
{
    public MediaContainer Owner { get; }
    public new MediaPaneList Children => (MediaPaneList) base.Children;
    
    private MediaPane? _activePane;
    public event EventHandler? ActivePaneChanged;
    
    public new ICanvasContext? CanvasContext => base.CanvasContext;

    public MediaPaneContainer(MediaContainer owner) : base(owner.CanvasContext)
    {
        IsVisible = true;
        AutoGenerateMask = true;
        ZIndex = -1;
        Owner = owner;

        // Reading Children builds the child list now, as the MediaPaneList from CreateChildList.
        _ = Children;
    }

    protected override DrawingChildList CreateChildList()
    {
        return new MediaPaneList(this);
    }
    
    protected override void OnChildCollectionChanged(ICollectionChanges<CanvasDrawing> changes, IReadOnlyArray<CanvasDrawing> items)
    {
        base.OnChildCollectionChanged(changes, items);
        
        var panes = items.ToReadOnlyWhereOfType<MediaPane>();
        UpdateActivePane(panes);
    }

    private bool UpdateActivePane(IReadOnlyArray<MediaPane> panes)
    {
        var activePane = ActivePane;
        
        // If the current active pane is still present it is kept, but the styles are refreshed and
        // false is returned.
        if (panes.Contains(activePane))
        {
            OnActivePaneChanged();
            return false;
        }
        
        using var locker = SyncLock.Lock();
        
        if (activePane?.Layout is SplitLayout split)
        {
            // A pane with an equivalent SplitLayout takes over, so the active slot stays at the
            // same split position.
            if (panes.FirstOrDefault(i => i.Layout is SplitLayout s && s.IsEquivalent(split)) is {} p)
            {
                ActivePane = p;
                return true;
            }
        }
        
        // Otherwise the first pane becomes active, or null when there are none.
        ActivePane = panes.FirstOrDefault();
        return true;
    }
    
    public MediaPane? ActivePane
    {
        get => _activePane;
        set
        {
            if (!Notifier.SetProperty(ref _activePane, value, out _, false, nameof(ActivePane)))
                return;
            
            OnActivePaneChanged();
            Notifier.RaiseEvent(ActivePaneChanged);
        }
    }

    protected virtual void OnActivePaneChanged() => UpdateStyle();
    
    protected override void BindCanvas(Canvas canvas)
    {
        base.BindCanvas(canvas);
        UpdateStyle();
    }

    public void UpdateStyle()
    {
        var canvasContext = CanvasContext;
        
        // Nothing is styled until the child list exists and a canvas context is available;
        // BindCanvas runs this again once a canvas is bound.
        if (!IsChildrenCreated || canvasContext == null)
            return;
        
        var defaultStyle = new FilledStyle {Fill = Brushes.Transparent};
        // Deep-cloned, so filling in a missing Fill below does not change the shared settings.
        var activeStyle = canvasContext.Settings.ActivePaneBackgroundStyle?.Clone(deepCopy: true);
        
        if (activeStyle is FilledStyle activeFilledStyle && activeFilledStyle.Fill == null)
            activeFilledStyle.Fill = Brushes.Transparent;
        
        // Update container style with the default pane style.
        defaultStyle.CopyTo(Style, deepCopy: true);

        if (Children.ActivePanes is not { } panes)
            return;
            
        if (panes.Count < 2)
        {
            if (panes.Count == 1)
                defaultStyle.CopyTo(panes[0].Style, deepCopy: true);
            
            return;
        }
            
        // More than a single pane is active, distinguish single active pane vs the default style.
        var activePane = ActivePane;

        foreach (var pane in panes)
        {
            if (pane == activePane)
            {
                activeStyle?.CopyTo(pane.Style, deepCopy: true);
            }
            else
            {
                defaultStyle.CopyTo(pane.Style, deepCopy: true);
            }
        }
    }
}
