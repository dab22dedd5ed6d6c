#pragma warning disable CS1591

namespace OblaRo.Controls.Drawing.Indicators;

using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Reactive.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using OblaRo.Collections;
using OblaRo.Drawing;
using OblaRo.Drawing.Shapes;
using OblaRo.Extensions;
using OblaRo.Spatial;
using OblaRo.Threading;
using OblaRo.ViewModels;
using WpfExtensions = OblaRo.Extensions.WpfExtensions;

/// <summary>
///  The IndicatorContainer class is the WPF container that hosts
///  all indicators drawn over a CanvasControl.  It provides access
///  to commonly needed drawing functionality and coordinate system
///  conversion, as well as a binding for an IViewModel to facilitate
///  forwarding events through an intermediary.
/// </summary>
public partial class IndicatorContainer : ViewControl<ICanvasViewModel>
{
    private ICanvasList _content;

    public event EventHandler Changed;
    public event EventHandler<InteractionChangeEventArgs> IndicatorEdited;

    /// <summary>
    ///  A list of active selection indicators currently being
    ///  displayed in the container.
    /// </summary>
    List<SelectionIndicator> ActiveSelectionIndicators { get; } = [];

    /// <summary>
    ///  Gets the list of indicators in the container.
    /// </summary>
    IReadOnlyList<Indicator> Indicators => Children.OfType<Indicator>().ToArray();

    /// <summary>
    ///  Gets the active rubber band indicator in the container.
    /// </summary>
    RubberBandIndicator ActiveRubberBandIndicator { get; set; }

    /// <summary>
    ///  Gets the active hover indicator in the container.
    /// </summary>
    HoverIndicator ActiveHoverIndicator { get; set; }

    /// <summary>
    ///  Gets the active resizing indicator in the container.
    /// </summary>
    ResizingIndicator ActiveResizingIndicator { get; set; }

    /// <summary>
    ///  Gets the active placement indicator in the container.
    /// </summary>
    PlacementIndicator ActivePlacementIndicator { get; set; }

    /// <summary>
    ///  Gets whether or not the container is in selection mode,
    ///  allowing for rubber band drawing and selection.
    /// </summary>
    public bool IsSelectionEnabled => CanvasContext != null;

    /// <summary>
    ///  Gets or sets the content of the indicator container.
    /// </summary>
    public ICanvasList Content
    {
        get => _content;
        private set
        {
            ICanvasList previous = null;
            // SetProperty returns false when the value is unchanged, and in that case no rebinding
            // happens. The old handler is detached before the new one is attached, so only the
            // current content raises changes here.
            if (!Notifier.SetProperty(ref _content, value, ref previous)) return;

            if (previous != null) UnbindContent(previous);
            if (value != null) BindContent(value);
            OnPropertyChanged();
        }
    }

    /// <summary>
    ///  Instantiates a new instance of the IndicatorContainer class.
    /// </summary>
    public IndicatorContainer()
    {
        // Clipping keeps indicators that extend past the canvas from drawing outside the control.
        ClipToBounds = true;
        UseLayoutRounding = true;
        HorizontalAlignment = HorizontalAlignment.Stretch;
        VerticalAlignment = VerticalAlignment.Stretch;
    }

    /// <summary>
    ///  Returns the transformation matrix that converts coordinates from the
    ///  IndicatorContainer's parent CanvasControl to the user's content
    ///  canvas.
    /// </summary>
    public IScaleTranslateMatrix GetTransformToCanvas()
    {
        // When the container is not hosted in a CanvasControl, the identity matrix is used and
        // coordinates pass through unchanged.
        return (Parent as CanvasControl)?.GetTransformToCanvas()
            ?? ScaleTranslateMatrix.Identity;
    }

    /// <summary>
    ///  Invalidates the rendering of all child indicators and then
    ///  of this container.
    /// </summary>
    public override void InvalidateRender(bool validate)
    {
        foreach (Indicator indicator in Indicators)
            indicator.InvalidateRender(validate);

        base.InvalidateRender(validate);
    }

    /// <summary>
    ///  Returns a string that represents the current view model.
    /// </summary>
    public override string ToString() => this.ToDiagnostic(ViewModel);

    /// <summary>
    ///  Asynchronously clears an indicator containers of all indicators
    ///  and shapes
    /// </summary>
    public async Task Clear()
    {
        if (!Dispatcher.CheckAccess())
        {
            // InvokeAsync with an async delegate yields a DispatcherOperation wrapping a Task. The
            // outer await gets that Task and the inner await waits for the clear itself to finish.
            // Indicator state and Children are only touched on this control's dispatcher thread.
            await await Dispatcher.InvokeAsync(Clear);
            return;
        }

        // Order matters due to bi-direction binding between
        // select and rubber band indicators
        await ClearSelected();
        await ClearRubberBand();
        await SetHovered(null);
        await SetPlacement(null);
        // Clear raises Changed once more, in addition to any events raised by the individual
        // clears above.
        OnChanged();
    }

    /// <summary>
    ///  Clears all rubber band indicators from the container.
    /// </summary>
    public async Task ClearRubberBand()
    {
        if (!Dispatcher.CheckAccess())
        {
            await await Dispatcher.InvokeAsync(ClearRubberBand);
            return;
        }

        using (TimedLocker.Lock(SyncRoot, true))
        {
            RemoveIndicator(ActiveRubberBandIndicator);
        }
    }

    /// <summary>
    ///  Clears all selection indicators from the container.
    /// </summary>
    public async Task ClearSelected()
    {
        if (!Dispatcher.CheckAccess())
        {
            await await Dispatcher.InvokeAsync(ClearSelected);
            return;
        }

        using (TimedLocker.Lock(SyncRoot, true))
        {
            // RemoveIndicator also removes from ActiveSelectionIndicators, so this loop works on a
            // copy rather than the live list.
            SelectionIndicator[] indicators = [.. ActiveSelectionIndicators];
            ActiveSelectionIndicators.Clear();
            // The active list is emptied before the view model's selection is cleared. Any removal
            // handler queued by that clear then finds no indicator left to remove.
            ViewModel?.SelectedContent.Clear();
            // Returning inside the using still releases the lock. When nothing was selected,
            // Changed is not raised.
            if (indicators.Length == 0) return;

            foreach (SelectionIndicator indicator in indicators)
                RemoveIndicator(indicator);
        }

        // Changed is raised after the lock is released, so listeners never run while SyncRoot is
        // held.
        OnChanged();
    }

    /// <summary>
    ///  Clears all hover indicators from the container.
    /// </summary>
    public async Task ClearHovered()
    {
        if (!Dispatcher.CheckAccess())
        {
            await await Dispatcher.InvokeAsync(ClearHovered);
            return;
        }

        using (TimedLocker.Lock(SyncRoot, true))
        {
            // The active reference is cleared before removal. When there was no hover indicator,
            // Changed is not raised.
            HoverIndicator indicator = ActiveHoverIndicator;
            ActiveHoverIndicator = null;
            ViewModel?.HoveredContent.Clear();
            if (indicator == null) return;

            RemoveIndicator(indicator);
        }

        OnChanged();
    }

    /// <summary>
    ///  Adds a hover indicator for the specified visual to the container, replacing the active
    ///  one. If <strong>null</strong>, the active hover indicator is cleared.
    /// </summary>
    public async Task<HoverIndicator> SetHovered(ItemVisual<CanvasDrawing> hovering)
    {
        if (!Dispatcher.CheckAccess())
        {
            return await await Dispatcher.InvokeAsync(
                () => SetHovered(hovering));
        }

        using (TimedLocker.Lock(SyncRoot, true))
        {
            HoverIndicator indicator = ActiveHoverIndicator;
            if (indicator != null)
            {
                if (indicator.Target == hovering) return indicator;

                RemoveIndicator(indicator);
            }

            ICanvasViewModel vm = ViewModel;
            if (hovering is null
                || vm is null
                || !IsSelectionEnabled)
            {
                return null;
            }

            indicator = new HoverIndicator(hovering, vm);
            AddIndicator(indicator);
            return indicator;
        }
    }

    /// <summary>
    ///  Adds a placement indicator to the container.
    /// </summary>
    public async Task<PlacementIndicator> SetPlacement(ItemVisual<CanvasDrawing> placing)
    {
        if (!Dispatcher.CheckAccess())
        {
            return await await Dispatcher.InvokeAsync(
                () => SetPlacement(placing));
        }

        using (TimedLocker.Lock(SyncRoot, true))
        {
            PlacementIndicator indicator = ActivePlacementIndicator;
            if (indicator != null)
            {
                // When asked for the same target, the existing indicator is returned unchanged and
                // is not re-added. Passing null removes the current indicator and returns null.
                if (indicator.Target == placing) return indicator;

                RemoveIndicator(indicator);
                indicator = null;
            }

            ICanvasViewModel vm = ViewModel;
            // Null is also returned when there is no view model or no canvas context. In that case
            // nothing is displayed.
            if (placing is null
                || vm is null
                || !IsSelectionEnabled)
            {
                return null;
            }

            indicator = new PlacementIndicator(placing, vm);
            AddIndicator(indicator);
            return indicator;
        }
    }

    /// <summary>
    ///  Asynchronously adds a rubber band indicator for the specified <strong>Shape</strong> to
    ///  the container.  If <strong>null</strong>, the active rubber band indicator will be
    ///  cleared.
    /// </summary>
    public async Task<RubberBandIndicator> SetRubberBand(
        Shape shape,
        ILayoutTransforms transforms)
    {
        ICanvasViewModel vm = ViewModel;
        if (shape is null
            || vm is null
            || !IsSelectionEnabled)
        {
            await ClearRubberBand();
            return null;
        }

        // The proxy is built on the canvas context's dispatcher, which may differ from this
        // control's. The indicator is then added on this control's dispatcher, so the work crosses
        // both threads in that order.
        ItemVisual<CanvasDrawing> proxy =
            await CanvasContext.Dispatcher.InvokeAsyncChecked(
                () => RubberBandIndicator.CreateTargetProxy(
                        shape,
                        transforms,
                        CanvasContext));

        return await Dispatcher.InvokeAsyncChecked(
            async () => await SetRubberBandInternal(proxy, null));
    }

    /// <summary>
    ///  Asynchronously adds a rubber band indicator for the specified <strong>pendingVisual</strong> to
    ///  the container.  If <strong>null</strong>, the active rubber band indicator will be
    ///  cleared.
    /// </summary>
    public async Task<RubberBandIndicator> SetRubberBand(
        ItemVisual<CanvasDrawing> pendingVisual,
        ILayoutTransforms transforms)
    {
        ICanvasViewModel vm = ViewModel;
        Shape shape = pendingVisual?.Item.Shape;
        if (shape is null
            || vm is null
            || !IsSelectionEnabled)
        {
            await ClearRubberBand();
            return null;
        }

        ItemVisual<CanvasDrawing> proxy =
            await CanvasContext.Dispatcher.InvokeAsyncChecked(
                () => RubberBandIndicator.CreateTargetProxy(
                        shape,
                        transforms,
                        CanvasContext));

        return await Dispatcher.InvokeAsyncChecked(
            async () => await SetRubberBandInternal(proxy, pendingVisual));
    }

    private async Task<RubberBandIndicator> SetRubberBandInternal(
        ItemVisual<CanvasDrawing> targetProxy,
        ItemVisual<CanvasDrawing> pendingVisual)
    {
        // Any earlier rubber band is removed first, so at most one is ever active.
        await ClearRubberBand();

        using (TimedLocker.Lock(SyncRoot, true))
        {
            // The view model and selection mode are checked again here because they may change
            // between the two dispatcher hops in SetRubberBand.
            ICanvasViewModel vm = ViewModel;
            if (targetProxy is null
                || vm is null
                || !IsSelectionEnabled)
            {
                return null;
            }

            var indicator = new RubberBandIndicator(
                targetProxy,
                pendingVisual,
                vm);

            AddIndicator(indicator);
            return indicator;
        }
    }

    /// <summary>
    ///  Sets the resizing indicator to the indicator's container.
    /// </summary>
    public async Task<ResizingIndicator> SetResizing(
        ItemVisual<CanvasDrawing> resizing)
    {
        if (!Dispatcher.CheckAccess())
        {
            return await await Dispatcher.InvokeAsync(
                () => SetResizing(resizing));
        }

        using (TimedLocker.Lock(SyncRoot, true))
        {
            ICanvasViewModel vm = ViewModel;
            ResizingIndicator indicator = ActiveResizingIndicator;
            if (indicator != null)
            {
                // The same rule applies as for placement. The same target is kept, a different or
                // null target replaces or clears the indicator, and the result is null without a
                // view model or canvas context.
                if (indicator.Target == resizing) return indicator;

                RemoveIndicator(indicator);
                indicator = null;
            }

            if (resizing is null
                || vm is null
                || !IsSelectionEnabled)
            {
                return null;
            }

            indicator = new ResizingIndicator(resizing, vm);
            AddIndicator(indicator);
            return indicator;
        }
    }

    /// <summary>
    ///  Called whenever the ViewModel is changed.
    /// </summary>
    protected override void BindViewModel(ICanvasViewModel viewModel)
    {
        base.BindViewModel(viewModel);

        // Content Changed
        viewModel.VisibleChanged += HandleContentChanged;
        viewModel.ContentChanged += HandleViewModelContentChanged;
        viewModel.SelectedContent.ItemsRemoved += HandleSelectedContentRemoved;
        viewModel.HoveredContent.ItemsRemoved += HandleHoveredContentRemoved;
        viewModel.CanvasContext.ResolutionChanged += HandleResolutionChanged;
        // Content is assigned after the subscriptions are in place, which binds its
        // DescendantCollectionChanged handler.
        Content = viewModel.Content;
    }

    /// <summary>
    ///  Called whenever the current ViewModel is removed.
    /// </summary>
    protected override void UnbindViewModel(ICanvasViewModel viewModel)
    {
        base.UnbindViewModel(viewModel);

        viewModel.ContentChanged -= HandleViewModelContentChanged;
        viewModel.VisibleChanged -= HandleContentChanged;
        viewModel.SelectedContent.ItemsRemoved -= HandleSelectedContentRemoved;
        viewModel.HoveredContent.ItemsRemoved -= HandleHoveredContentRemoved;
        viewModel.CanvasContext.ResolutionChanged -= HandleResolutionChanged;
    }

    /// <summary>
    ///  Called whenever the Content is changed to bind to the new content.
    /// </summary>
    protected void BindContent(ICanvasList content)
    {
        content.DescendantCollectionChanged += HandleContentChanged;
    }

    /// <summary>
    ///  Called whenever the Content is changed to unbind from the current
    ///  content.
    /// </summary>
    protected void UnbindContent(ICanvasList content)
    {
        content.DescendantCollectionChanged -= HandleContentChanged;
    }

    /// <summary>
    ///  Adds an <see cref="Indicator"/> to the container.
    /// </summary>
    protected void AddIndicator(Indicator indicator)
    {
        ICanvasViewModel vm = ViewModel;

        // Adding an indicator that is already a child fails the guard, so each indicator is added
        // only once.
        Guard.IsFalse(Children.Contains(indicator), "exists");
        Children.Add((UIElement)indicator);

        switch (indicator)
        {
            case HoverIndicator hi:
                ActiveHoverIndicator = hi;

                // Sync de list
                vm?.HoveredContent.SetItems(hi.Item);
                break;

            case RubberBandIndicator rbi:
                // This only replaces the active reference and never removes the indicator it
                // replaces. Callers must remove the previous active indicator first, as the Set
                // methods do. The equality check stops the same instance from subscribing
                // BeginEdit twice.
                if (ActiveRubberBandIndicator == indicator) break;

                rbi.BeginEdit += HandleIndicatorBeginEdit;
                ActiveRubberBandIndicator = rbi;
                break;

            case ResizingIndicator ri:
                if (ActiveResizingIndicator == indicator) break;

                ri.BeginEdit += HandleIndicatorBeginEdit;
                ActiveResizingIndicator = ri;
                break;

            case PlacementIndicator pi:
                if (ActivePlacementIndicator == indicator) break;

                pi.BeginEdit += HandleIndicatorBeginEdit;
                ActivePlacementIndicator = pi;
                break;

            case SelectionIndicator si:
                if (!ActiveSelectionIndicators.Contains(indicator))
                {
                    si.BeginEdit += HandleIndicatorBeginEdit;
                    ActiveSelectionIndicators.Add(si);
                }

                // Sync de list
                vm?.SelectedContent.SetItems(si.Item);
                break;
        }
    }

    /// <summary>
    ///  Removes an <see cref="Indicator"/> from the container.
    /// </summary>
    protected void RemoveIndicator(Indicator indicator)
    {
        // Null is accepted so callers can pass an Active property that may be empty without
        // checking it first.
        if (indicator is null) return;

        ICanvasViewModel vm = ViewModel;

        // The indicator must still be a child here. A second removal of the same indicator fails
        // the guard.
        Guard.IsTrue(Children.Contains(indicator), "exists");
        Children.Remove(indicator);

        switch (indicator)
        {
            case HoverIndicator hi:
                if (ActiveHoverIndicator == hi)
                    ActiveHoverIndicator = null;

                // Sync de list
                vm?.HoveredContent.Remove(hi.Item);
                break;

            case RubberBandIndicator rbi:
                rbi.BeginEdit -= HandleIndicatorBeginEdit;

                if (ActiveRubberBandIndicator == rbi)
                    ActiveRubberBandIndicator = null;

                break;

            case ResizingIndicator ri:
                ri.BeginEdit -= HandleIndicatorBeginEdit;

                if (ActiveResizingIndicator == ri)
                    ActiveResizingIndicator = null;

                break;

            case PlacementIndicator pi:
                pi.BeginEdit -= HandleIndicatorBeginEdit;

                if (ActivePlacementIndicator == pi)
                    ActivePlacementIndicator = null;

                break;

            case SelectionIndicator si:
                si.BeginEdit -= HandleIndicatorBeginEdit;
                ActiveSelectionIndicators.Remove(si);

                // Sync de list
                vm?.SelectedContent.Remove(si.Item);
                break;
        }
    }

    /// <summary>
    ///  Try to retrieve an ItemVisual associated with a CanvasItem that is
    ///  currently in the Content.
    /// </summary>
    protected bool TryGetVisual(
        CanvasDrawing item, out ItemVisual<CanvasDrawing> visual)
    {
        if (item is null)
        {
            visual = null;
            return false;
        }

        ICanvasList content = Content;
        // A null anywhere in this chain gives no visual. Only the first matching descendant of the
        // active canvas visual is returned.
        visual = content?
            .GetCanvasVisual()?
            .ActiveCanvasVisual?
            .FindDescendants<ItemVisual<CanvasDrawing>>(
                p => p.Item == item)
            .FirstOrDefault();

        return visual != null;
    }

    /// <summary>
    ///  Raises the change event.
    /// </summary>
    protected void OnChanged()
    {
        Changed?.Invoke(this, EventArgs.Empty);
    }

    protected override void OnBoundsChanged()
    {
        base.OnBoundsChanged();

        // Expect the next render to update
        InvalidateRender(false);
    }

    /// <summary>
    ///  Creates the appropriate SelectionIndicator type
    ///  based on the specified <strong>ItemVisual</strong>.
    /// </summary>
    private SelectionIndicator CreateSelectionIndicator(
        ItemVisual<CanvasDrawing> visual, ICanvasViewModel vm)
    {
        // TextBoundary shapes get the text-specific indicator. An item with no shape gets the
        // plain one.
        if (visual.Item?.Shape is TextBoundary)
            return new TextSelectionIndicator(visual, vm);

        return new SelectionIndicator(visual, vm);
    }

    /// <summary>
    ///  Responds to HoveredContent collection changes.
    /// </summary>
    private void HandleHoveredContentRemoved(
        object sender, ItemsEventArgs<CanvasDrawing> e)
    {
        // Removal is posted to the dispatcher at Normal priority, so indicator changes happen on
        // this control's thread and after the event handler returns.
        Dispatcher.InvokeAsyncChecked(() =>
        {
            foreach (CanvasDrawing item in e.Items)
            {
                // Each removed item must be non-null, because Equals is called on it. With no
                // active hover indicator, the comparison against null never matches.
                if (!item.Equals(ActiveHoverIndicator?.Item)) continue;

                RemoveIndicator(ActiveHoverIndicator);
                // Only one hover indicator exists, so the first match ends the search.
                break;
            }
        }, DispatcherPriority.Normal);
    }

    /// <summary>
    ///  Responds to SelectedContent collection changes.
    /// </summary>
    private void HandleSelectedContentRemoved(
        object sender, ItemsEventArgs<CanvasDrawing> e)
    {
        Dispatcher.InvokeAsyncChecked(() =>
        {
            // The matches are copied first because removing them changes the list being filtered.
            SelectionIndicator[] removals = [.. ActiveSelectionIndicators
                .Where(i => e.Items.Contains(i.Target.Item))];

            foreach (SelectionIndicator indicator in removals)
            {
                ActiveSelectionIndicators.Remove(indicator);
                RemoveIndicator(indicator);
            }

            // Changed is raised even when no selection indicator matched the removed items.
            OnChanged();
        }, DispatcherPriority.Normal);
    }

    /// <summary>
    ///  Responds to changes of the content, its visibility and the canvas resolution: the
    ///  indicators are drawn again for the new layout.
    /// </summary>
    private void HandleContentChanged(object sender, EventArgs e)
    {
        Dispatcher.InvokeAsyncChecked(() =>
        {
            foreach (Indicator indicator in Children.OfType<Indicator>())
                indicator.InvalidateRender(true);
        }, DispatcherPriority.Normal);
    }

    private void HandleResolutionChanged(object sender, ValueChangeEventArgs<SizeI> e)
        => HandleContentChanged(sender, e);

    /// <summary>
    ///  Responds to Content changes on the view model.
    /// </summary>
    private void HandleViewModelContentChanged(
        object sender, ItemEventArgs<ICanvasList> e) => Content = e.Item;

    /// <summary>
    ///  Responds to IndicatorChanged events raised by the indicators in the
    ///  container.
    /// </summary>
    private void HandleIndicatorBeginEdit(object sender, EventArgs e)
    {
        ICanvasViewModel vm = ViewModel;
        if (vm is null) return;

        if (sender is ResizingIndicator)
        {
            // Sometimes hyperlink hover indicators can linger,
            // so let's make sure we're getting a clean slate!
            vm.SelectedContent.Clear();
            vm.HoveredContent.Clear();
        }

        // EndEdit is subscribed once per edit and removed again when it fires, so each completed
        // edit is reported once. Without a view model, the edit is not tracked and IndicatorEdited
        // is not raised for it.
        if (sender is ManipulationIndicator i)
            i.EndEdit += HandleIndicatorEndEdit;
    }

    /// <summary>
    ///  Responds to IndicatorChanged events raised by the indicators in the
    ///  container.
    /// </summary>
    private void HandleIndicatorEndEdit(
        object sender, InteractionChangeEventArgs e)
    {
        if (sender is ManipulationIndicator i)
        {
            i.EndEdit -= HandleIndicatorEndEdit;
            // The edit is forwarded with this container as the sender and the indicator's original
            // arguments.
            IndicatorEdited?.Invoke(this, e);
        }
    }
}
