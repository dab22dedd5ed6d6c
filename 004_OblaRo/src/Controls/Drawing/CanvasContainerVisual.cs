using OblaRo.Collections;
using OblaRo.Collections.Specialized;
using OblaRo.Drawing;
using OblaRo.Drawing.Effects;
using OblaRo.Extensions;
using OblaRo.Logging;
using OblaRo.Spatial;
using System.Windows.Media;
using System.Windows.Threading;

namespace OblaRo.Controls.Drawing;
/// <summary>
/// Encapsulates a renderable set of <see cref="Canvas"/> instances.
/// </summary>
public partial class CanvasContainerVisual : CanvasVisual
{
    private ICanvasList _canvasList;

    /// <summary>
    /// Initializes a new instance of the <see cref="CanvasContainerVisual"/> class.
    /// </summary>
    public CanvasContainerVisual(ICanvasContext canvasContext) : base(canvasContext)
    {
        CacheContext = new();
        //Note: caching with presentation systems like WPF is less efficient as the front buffer is already cached natively by the platform
        CacheContext.CacheOnRender = false;
    }

    //Note: this is to work around locked presentation renderers and other things that "scout" ahead in their own threads and pull data into other threads.
    // The performance penalty is acceptable until something better comes around for threading safety and performance.
    // That's is, better than output stalls due to attempting to iterate collections being modified from all kinds of external sources.
    public void RefreshContent(bool refreshAll = false)
    {
        //Note: we need to sync our current set of rendered items with all that's available
        Dispatcher.InvokeAsyncChecked(() =>
        {
            //Note: this sort of thing is safe as long as it's done from the thread that owns the visual/vectors.
            // Considering it's the wrong thread that caused issues rather than the correct one, it's a safe bet.
            if (IsAttached)
                RefreshSize();

            //Note: since we can't bind to collection changes on the visual element because of threading issues (dispatcher debugging aggressively causes crashes on unchecked cross-threaed usage)
            // we need to re-sync the collections on a per-request basis.  In the end, it's pretty safe.
            var readOnlyCanvases = CanvasList?.ReadOnly ?? ReadOnlyArray<CanvasDrawing>.Empty;
            // Snapshot the canvases that already have visuals, so the diff below does not
            // enumerate Children while it is being changed.
            var appliedCanvases = Children.OfType<CanvasDrawingVisual>().Select(c => c.Item).ToReadOnly();

            if (refreshAll)
            {
                // A full refresh first removes every current visual, then treats nothing as
                // applied, so every canvas in the list gets a new visual. For example, with list
                // {A,B} and visuals {B,C}, a normal sync adds A and removes C, while a full
                // refresh removes B and C and then adds A and B.
                OnItemsChanged(ReadOnlyArray<CanvasDrawing>.Empty, appliedCanvases);
                appliedCanvases = ReadOnlyArray<CanvasDrawing>.Empty;
            }

            // Except is a set difference, so a canvas that appears twice in the list yields at
            // most one addition.
            var added = readOnlyCanvases.Except(appliedCanvases).ToReadOnly();
            var removed = appliedCanvases.Except(readOnlyCanvases).ToReadOnly();

            OnItemsChanged(added, removed);
        }, DispatcherPriority.Normal);

        // This runs at once on the calling thread, without waiting for the queued sync above to
        // finish.
        InvalidateRender(true, true);
    }

    /// <summary>
    /// Binds the canvas list and all its observable members to the visual element.
    /// </summary>
    /// <remarks>
    /// In order to correctly implement and debug binding, please
    /// refer to <seealso cref="BindCanvasListTests"/>.
    /// </remarks>
    protected virtual void BindCanvasList(ICanvasList list)
    {
        list.ItemsChanged += HandleListItemsChanged;
        list.ItemsTransitionBegin += HandleListItemsTransitionBegin;
        CanvasContext.SizeChanged += HandleSizeChanged;
        OnRendererChanged();
    }

    /// <summary>
    /// Unbinds the canvas list and all its observable members from the visual element.
    /// </summary>
    /// <remarks>
    /// In order to correctly implement and debug binding, please
    /// refer to <seealso cref="BindCanvasListTests"/>.
    /// </remarks>
    protected virtual void UnbindCanvasList(ICanvasList list)
    {
        // This must mirror BindCanvasList handler for handler, or the list and context keep
        // references to this visual.
        CanvasContext.SizeChanged -= HandleSizeChanged;
        list.ItemsChanged -= HandleListItemsChanged;
        list.ItemsTransitionBegin -= HandleListItemsTransitionBegin;
    }

    /// <inheritdoc />
    protected override void OnAttached()
    {
        base.OnAttached();
        RefreshContent(refreshAll: true);
    }

    /// <inheritdoc />
    protected override void OnDetached()
    {
        base.OnDetached();
        RefreshContent(refreshAll: true);
    }

    /// <summary>
    /// Called when a presentation renderer instance changes.
    /// </summary>
    protected void OnRendererChanged()
    {
        InvalidateRender(true, true);
    }

    /// <summary>
    /// Called when there's a change in the bound <see cref="CanvasList"/>.
    /// </summary>
    protected virtual void OnItemsChanged(IReadOnlyArray<CanvasDrawing> added, IReadOnlyArray<CanvasDrawing> removed)
    {
        //Note: this can happen due to threading issues
        if (added.Count == 0 && removed.Count == 0)
            return;

        var newCount = removed.Count + added.Count;
        //note: this represents impossible math so something's way off
        Guard.IsBetween(0, int.MaxValue, newCount);
        Guard.DoesNotContainNull(added);
        Guard.DoesNotContainNull(removed);

        foreach (var item in added)
        {
            // Skip canvases that already have a visual, so one canvas never gets two visuals.
            var existingVisual = Children.OfType<CanvasDrawingVisual>().FirstOrDefault(c => c.Item == item);
            if (existingVisual != null)
                continue;

            Children.Add(new CanvasDrawingVisual(item, CanvasContext));
        }

        foreach (var item in removed)
        {
            var visualChildren = Children.OfType<CanvasDrawingVisual>();
            var removedItem = visualChildren.FirstOrDefault(c => c.Item == item);
            // A removal for a canvas with no visual is ignored.
            if (removedItem == null)
                continue;

            Children.Remove(removedItem);
        }

        InvalidateRender(true, true);
    }

    private void RefreshSize()
    {
        var desiredSize = CanvasContext.Size;
        // A zero width or height keeps the previous Size.
        if (desiredSize.Width.IsEquivalent(0) || desiredSize.Height.IsEquivalent(0))
            return;

        // Changes within the 0.5 tolerance leave Size untouched.
        if (desiredSize.IsEquivalent(Size, Tolerance.Offset(0.5f)))
            return;

        this.Size = desiredSize;
    }

    private void HandleSizeChanged(object sender, ValueChangeEventArgs<Size> e)
    {
        RefreshSize();
    }

    private void HandleListItemsChanged(object sender, CollectionChangeEventArgs<Canvas> e)
    {
        try
        {
            // Exceptions from the sync are caught here and passed to Handle, instead of reaching
            // the list that raised the event.
            OnItemsChanged(e.Added, e.Removed);
        }
        catch (Exception ex)
        {
            ex.Handle(LogAspect.View);
        }
    }

    /// <summary>
    /// Plays the transition from the visual of the outgoing canvas to a new visual of the incoming
    /// one; without a visual for the outgoing canvas the list change alone swaps them.
    /// </summary>
    private void HandleListItemsTransitionBegin(object? sender, TransitionEventArgs e)
    {
        var from = Children.OfType<CanvasDrawingVisual>().FirstOrDefault(c => c.Item == e.From);
        if (from is null || e.To is null)
            return;

        BeginContentTransition(from, new CanvasDrawingVisual(e.To, CanvasContext), e).HandleFaulted(LogAspect.View);
    }

    private void HandleListPresentationRendererChanged(object sender, ChangeEventArgs<object> e)
    {
        OnRendererChanged();
    }

    /// <summary>
    /// Get or set the <see cref="Size"/> of the <see cref="CanvasList"/>.
    /// </summary>
    protected Size Size { get; set; }

    /// <summary>
    /// Get the <see cref="Canvas"/> that's currently active.
    /// </summary>
    public CanvasDrawingVisual ActiveCanvasVisual
    {
        get
        {
            var activeCanvas = CanvasList?.ActiveCanvas;
            if (activeCanvas == null)
                return null;

            // This returns null while the active canvas has no visual yet, for example before a
            // queued sync runs.
            return Children.OfType<CanvasDrawingVisual>().FirstOrDefault(c => c.Item == activeCanvas);
        }
    }

    /// <summary>
    /// Get or set the bound <see cref="ICanvasList"/> for the container.
    /// </summary>
    /// <remarks>
    /// To write unit tests and validate changes to this property, please read through
    /// <seealso cref="BindCanvasListTests"/>.
    /// </remarks>
    public ICanvasList CanvasList
    {
        get => _canvasList;
        set
        {
            // Set returns false when the value is unchanged, so assigning the same list neither
            // rebinds nor refreshes.
            if (!PropertyHelper.Set(ref _canvasList, value, out var oldValue))
                return;

            // Unbind the old list before binding the new one. Otherwise the context size handler
            // would be subscribed twice.
            if (oldValue != null)
                UnbindCanvasList(oldValue);
            if (value != null)
                BindCanvasList(value);

            RefreshContent(refreshAll: true);
        }
    }
    /// <summary>
    /// Gets or sets the <see cref="Transform"/> to be applied during rendering, this is exclusive
    /// to the operation of this element in particular.
    /// </summary>
    public System.Windows.Media.Transform Transform
    {
        get => VisualTransform;
        set => VisualTransform = value;
    }

    /// <summary>
    /// Gets or sets if the visual container is attached.
    /// </summary>
    public new bool IsAttached
    {
        get => base.IsAttached;
        set
        {
            // Assigning the current value does nothing, so the attach and detach hooks never run
            // twice in a row.
            if (value == IsAttached)
                return;

            if (value)
                OnAttaching();
            else
                OnDetaching();

            // OnAttaching and OnDetaching see the old flag, while OnAttached and OnDetached see
            // the new one.
            base.IsAttached = value;

            if (value)
                OnAttached();
            else
                OnDetached();
        }
    }
}
