using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using OblaRo.Extensions;
using OblaRo.Graphics;
using OblaRo.Graphics.Composition;
using OblaRo.Graphics.Interaction;
using OblaRo.Logging;
using OblaRo.Presentation;
using OblaRo.Presentation.Composition;
using OblaRo.Presentation.Interaction;
using OblaRo.Spatial;
using OblaRo.Threading;
using OblaRo.ViewModels;
using OblaRo.ViewModels.Presentation;
using OblaRo.Views.Presentation;
using IDispatcher = OblaRo.Threading.IDispatcher;

namespace OblaRo.Controls.Composition;

/// <summary>
/// Grid that stacks the host's rendered output inside a centred black band. It maps mouse input
/// from element DIPs into render-target space, posts it to the host, and draws the host's
/// interaction state as indicators.
/// </summary>
public class CompositionElement : Grid, IHasDispatcher
{
    private readonly IDispatcher _dispatcher;

    public CompositionElement()
    {
        _dispatcher = new DispatcherProxy(Dispatcher, true);
        _background.Background = Brushes.Black;
        Children.Add(_background);
        // Later Grid children draw on top: background first, then render output, then indicators.
        Children.Add(_renderEl);
        Children.Add(_foregroundIndicators);

        _foregroundIndicators.DragRequested += ForegroundIndicators_DragRequested;

        _foregroundIndicators.TextEditRequested += (_, text) => _host?.Post(new TextEditMessage(text));
        _foregroundIndicators.TextEditCompleted += (_, commit) =>
            _host?.Post(new CompleteTextEditMessage(commit));
        // The host owns presentation state, so leaving pane layout editing only posts the message.
        _foregroundIndicators.PaneLayoutEditExitRequested += (_, _) =>
            _host?.Post(new SetPaneLayoutEditMessage(false, -1));

        // Clips indicators that fall outside the element so they don't paint over neighbouring
        // controls.
        ClipToBounds = true;

        Loaded += (_, _) =>
        {
            _isLoaded = true;
            // Attaches only once both a host is set and the element is loaded; AttachHost checks
            // both, so either order works.
            AttachHost();
        };
        Unloaded += (_, _) =>
        {
            _isLoaded = false;
            DetachHost();
        };
        SizeChanged += (_, _) => OnBoundsChanged();
    }

    private void AttachHost()
    {
        if (_isHostAttached || !_isLoaded || _host is not { } host) return;
        _isHostAttached = true;
        host.RenderTarget.ResolutionChanged += Target_ResolutionChanged;
        host.StateChanged += Host_StateChanged;
        _renderEl.Target = host.RenderTarget;
        LayoutUpdated += CompositionElement_LayoutUpdated;
        // Force relayout
        _knownElementSize = default;
        _knownHostSize = default;
        _knownViewportOffset = default;
        // Applies the host's current state right away instead of waiting for its next
        // StateChanged.
        OnHostStateChanged();
    }

    private void DetachHost()
    {
        if (!_isHostAttached) return;
        _isHostAttached = false;
        LayoutUpdated -= CompositionElement_LayoutUpdated;
        if (_host is { } host)
        {
            host.RenderTarget.ResolutionChanged -= Target_ResolutionChanged;
            host.StateChanged -= Host_StateChanged;
        }
        _renderEl.Target = null;
        // Resets the flag so a refresh queued before detach can't leave it at 1 and block every
        // refresh after a later attach.
        Interlocked.Exchange(ref _statePending, 0);
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        // Track whether the right button has travelled past the platform's
        // drag dead zone for the context-menu drag gesture.
        if (e.RightButton == MouseButtonState.Pressed)
        {
            var here = e.GetPosition(this);
            // Uses |= so the flag stays set once the threshold is crossed, until the next right
            // press or until the context menu consumes it.
            _rightDragExceeded |=
                Math.Abs(here.X - _rightDragOrigin.X) >= SystemParameters.MinimumHorizontalDragDistance ||
                Math.Abs(here.Y - _rightDragOrigin.Y) >= SystemParameters.MinimumVerticalDragDistance;
        }
        // Every move is posted, whatever the buttons.
        _host?.Post(new PointerActionMessage(e.ToPointerAction(this, _hostTransform, _interactionSource)));
    }

    protected override void OnMouseDown(MouseButtonEventArgs e)
    {
        if (e.ChangedButton == MouseButton.Right)
        {
            _rightDragOrigin = e.GetPosition(this);
            _rightDragExceeded = false;
        }
        else if (e.ChangedButton == MouseButton.Left && e.ClickCount == 1)
        {
            // Arm the press trace before conversion and dispatch.
            InputTrace.BeginPress(nameof(CompositionElement));
        }
        _host?.Post(new PointerActionMessage(e.ToPointerAction(this, _hostTransform, _interactionSource)));
        // Marks after Post, so the trace covers only UI-thread work.
        InputTrace.Mark("press posted to the host (UI thread handler done)");
    }

    protected override void OnContextMenuOpening(ContextMenuEventArgs e)
    {
        // Suppresses the context menu when the right-button travel exceeded
        // the drag threshold (a drag gesture, not a click). The host still
        // receives the pointer action through [OnMouseMove] and decides what a
        // right-button drag means.
        if (_rightDragExceeded)
        {
            // Cleared so the next plain right click opens the menu again.
            _rightDragExceeded = false;
            e.Handled = true;
            return;
        }
        // Record the edited handle under the pointer before routing opens the menu,
        // so the right-clicked property editor's binding can bind to it.
        if (DataContext is ICanvasViewModel canvas)
            canvas.PendingIndicatorHandle = (e.OriginalSource as DependencyObject)
                ?.FindVisualAncestor<SelectionHandle>()?.ToHandleContext();
        // A presentation pane opens its own menu, bound through PlacementTarget as the media tree binds its menu.
        if (ContextMenu is not PresentationContextualMenuView && DataContext is IPresentationViewModel)
        {
            ContextMenu = new PresentationContextualMenuView();
            BindingOperations.SetBinding(ContextMenu, DataContextProperty, new Binding("PlacementTarget.DataContext.ContextualMenuModel") { RelativeSource = RelativeSource.Self });
        }
        base.OnContextMenuOpening(e);
    }

    protected override void OnMouseUp(MouseButtonEventArgs e)
    {
        _host?.Post(new PointerActionMessage(e.ToPointerAction(this, _hostTransform, _interactionSource)));
    }

    protected override void OnMouseLeave(MouseEventArgs e)
    {
        _host?.Post(new PointerInactiveMessage(e.ToPointerAction(this, _hostTransform, _interactionSource)));
    }

    protected override void OnMouseWheel(MouseWheelEventArgs e)
    {
        _host?.Post(new PointerActionMessage(e.ToPointerAction(this, _hostTransform, _interactionSource)));
    }

    /// <summary>
    /// Builds the element-to-target transform. Example: element 800x600 DIP, target 1920x1080.
    /// xratio is 0.4167, yratio is 0.5556, so zoom is 2.4. That gives a letterbox with offset (0,
    /// -180): element y = 75, the top of the 450-DIP band, maps to target y = 0.
    /// </summary>
    private void OnBoundsChanged()
    {
        if (_host is not { } host) return;

        var dipSize = new Spatial.Size((float)ActualWidth, (float)ActualHeight);
        var hostSize = host.RenderTarget.Resolution;
        var viewportOffset = HostCoordinates.GetTargetToSurfaceOffset(host);

        // Avoids dividing by zero. The known sizes stay unchanged, so a later non-empty size still
        // recomputes.
        if (dipSize.IsEmpty || hostSize.IsEmpty) return;
        // LayoutUpdated fires often, so nothing is done unless a size or the viewport offset
        // changed.
        if (_knownElementSize.IsEquivalent(dipSize) &&
            _knownHostSize.IsEquivalent(hostSize) &&
            _knownViewportOffset.IsEquivalent(viewportOffset)) return;
        _knownHostSize = hostSize;
        _knownElementSize = dipSize;
        _knownViewportOffset = viewportOffset;

        var xratio = dipSize.Width / hostSize.Width;
        var yratio = dipSize.Height / hostSize.Height;
        var zoom = 1 / Math.Min(xratio, yratio);
        Spatial.Vector offset;
        // Center a letter- or pillarboxed composition.
        if (xratio < yratio)
        {
            offset = zoom * new Spatial.Vector(0, -(dipSize.Height - hostSize.Height / zoom) / 2);
        }
        else
        {
            offset = zoom * new Spatial.Vector(-(dipSize.Width - hostSize.Width / zoom) / 2, 0);
        }
        // The viewport offset is in target units, so it is added after scaling.
        offset += viewportOffset;
        // Transform from element space to RenderTarget space.
        var hostTransform = new ScaleTranslateMatrix(new Spatial.Vector(zoom), offset);
        _hostTransform = hostTransform;
        UpdateChildBounds(dipSize, hostSize, hostTransform);
    }

    /// <summary>
    /// Desires zero size and fills whatever it is arranged into. Children are still measured.
    /// </summary>
    protected override System.Windows.Size MeasureOverride(System.Windows.Size constraint)
    {
        base.MeasureOverride(constraint);
        return default;
    }

    /// <summary>
    /// Sizes layers to the fitted band. Example: a 16:9 target in an 800x600 element gives 800x450.
    /// The background is centred. The indicator layer sits top-left, and its geometry is placed by
    /// the inverse host transform.
    /// </summary>
    private void UpdateChildBounds(Spatial.Size dipSize, SizeI hostSize, ScaleTranslateMatrix hostTransform)
    {
        var w = hostSize.Aspect > dipSize.Aspect
            ? dipSize.Width
            : dipSize.Height * hostSize.Aspect.Ratio;
        var h = hostSize.Aspect > dipSize.Aspect
            ? dipSize.Width / hostSize.Aspect.Ratio
            : dipSize.Height;

        foreach (var elem in new IndicatorsElement[] { _foregroundIndicators })
        {
            elem.HorizontalAlignment = HorizontalAlignment.Left;
            elem.VerticalAlignment = VerticalAlignment.Top;
            elem.Width = w;
            elem.Height = h;
            elem.GeometryTransform = hostTransform.Inverse;
        }

        _background.HorizontalAlignment = HorizontalAlignment.Center;
        _background.VerticalAlignment = VerticalAlignment.Center;
        _background.Width = w;
        _background.Height = h;
    }

    /// <summary>
    /// Skips identical appearances so the cursor setters run only when the appearance changes.
    /// </summary>
    private void SetPointerAppearance(PointerAppearance pointer)
    {
        if (pointer == _appliedPointer) return;
        _appliedPointer = pointer;
        switch (pointer.Kind)
        {
            case PointerKind.Hidden:
                Cursor = Cursors.None;
                // ForceCursor keeps a child element's own cursor from showing through a hidden
                // pointer.
                ForceCursor = true;
                return;
            case PointerKind.Arrow:
            case PointerKind.Unknown:
                Cursor = Cursors.Arrow;
                ForceCursor = false;
                return;
        }
        // Falls back to the arrow when the factory has no cursor.
        Cursor = ToolCursorFactory.GetCursor(pointer, this) ?? Cursors.Arrow;
        ForceCursor = false;
    }

    /// <summary>
    /// Only the view a gesture or selection came from shows its hover, indicator, selection and
    /// text-edit markers.
    /// </summary>
    private void UpdateIndicators(CompositionState state)
    {
        var interaction = state.Interaction;
        var pointerFromHere = interaction.PointerOrigin is { } po && po == _interactionSource;
        var selectionFromHere = interaction.SelectionOrigin is { } so && so == _interactionSource;

        // During an indicator drag only geometry is refreshed. Hover, indicator and text-edit
        // state stay as they were until the commit clears the flag.
        if (_draggingIndicator)
        {
            _foregroundIndicators.UpdateSelectedGeometry(
                IndicatorVisual.Create(interaction.Selected, state.Frame, interaction.SelectedPortal));
            // While dragging, a hovered callout popup keeps live geometry.
            if (interaction.Hovered is { } draggedHover && draggedHover.IsCalloutPopup())
                _foregroundIndicators.UpdateHoveredCalloutGeometry(
                    IndicatorVisual.Create(draggedHover, state.Frame, false, interaction.HoveredPortal));

            // Pane layout editing keeps live geometry while dragging.
            if (interaction.PaneLayoutEdit is { } draggedEdit)
                _foregroundIndicators.UpdatePaneLayoutEditGeometry(
                    IndicatorVisual.Create(draggedEdit, state.Frame, true, null));
            return;
        }

        // Only the view that started pane layout editing shows its indicators.
        var isActivePane = (DataContext as IPresentationViewModel)?.IsPaneLayoutEditOrigin ?? true;
        var layoutEdit = isActivePane
            ? IndicatorVisual.Create(interaction.PaneLayoutEdit, state.Frame, true, null)
            : null;
        _foregroundIndicators.SetPaneLayoutEdit(layoutEdit, interaction.ActivePaneBackground);

        var selected = selectionFromHere
            ? IndicatorVisual.Create(interaction.Selected, state.Frame, interaction.SelectedPortal)
            : ImmutableArray<IndicatorVisual>.Empty;
        // Keeps the previous selection markers in one case only: this view owns a non-empty
        // selection, all its visuals exist in the composition, and this frame produced no
        // indicator visuals. Otherwise the markers are replaced.
        if (!selected.IsEmpty || !interaction.Selected.Any() || !selectionFromHere ||
            !IsSelectionInComposition(interaction.Selected, state.Composition))
        {
            _foregroundIndicators.SetSelected(selected);
        }
        
        var hov = interaction.Hovered;
        // A selected visual gets no hover ring on top of its selection markers.
        var isSelected = hov != null && interaction.Selected.Any(s => s.Id == hov.Id);
        var hover  = pointerFromHere && !isSelected
            ? IndicatorVisual.Create(interaction.Hovered, state.Frame, false, interaction.HoveredPortal)
            : null;
        // A callout popup hover uses a rigid rect Indicator — morphing its host-anchored
        // popup edges into another visual's (e.g. the kebab) looked broken.
        bool isCalloutHover = hover is not null && interaction.Hovered?.IsCalloutPopup() == true;
        _foregroundIndicators.Hovered = isCalloutHover ? null : hover;
        _foregroundIndicators.HoveredCallout = isCalloutHover ? hover : null;
        _foregroundIndicators.Indicator = pointerFromHere ? interaction.Indicator : null;

        // Only the source view of a text edit owns its visuals; other views just paint
        // the element text as-is.
        var te = interaction.TextEdit?.Origin is { } teo && teo == _interactionSource
            ? interaction.TextEdit
            : null;
        var teTransform = te is { } tea ? TextEditTransform(tea, state.Frame) : null;
        // When the text edit has no transform (no portal view, parent absent from the frame), the
        // edit visuals are cleared.
        _foregroundIndicators.SetTextEdit(teTransform is not null ? te : null, teTransform.GetValueOrDefault());
    }

    /// <summary>
    /// Prefers the portal's view transform; otherwise uses the parent layout's surface transform.
    /// Returns null when neither is found.
    /// </summary>
    private static Matrix? TextEditTransform(TextEditState te, FrameResult frame)
    {
        if (te.Portal is { } portal && IndicatorVisual.ViewThroughPortal(frame, portal) is var (portalTransform, _))
            return portalTransform;
        return frame.GetLayout(te.ParentId, out bool found) is var l && found
            ? l.SurfaceTransform
            : null;
    }
    
    private static bool IsSelectionInComposition(IReadOnlyList<OblaRo.Graphics.Visual> selected, OblaRo.Graphics.Composition.Composition composition) =>
        selected.All(v => composition.Root.FindVisual(v.Id) != null);

    private void OnHostStateChanged()
    {
        // Bounds come first so the pointer warp below uses the current host transform.
        OnBoundsChanged();
        // Reads the Host property; with no host, the empty state clears the indicators.
        var state = Host?.State ?? CompositionState.Empty;
        SetPointerAppearance(state.Interaction.PointerApperance);
        UpdateIndicators(state);
        ApplyPointerWarp(state.Interaction);
    }

    // Applies a pending pointer warp for this view. The serial makes the request
    // idempotent.
    private void ApplyPointerWarp(InteractionSnapshot interaction)
    {
        var warp = interaction.PointerWarp;
        if (warp is null || warp.Serial == _appliedPointerWarp) return;
        // Records the serial before the ownership check, so a warp skipped while another view owns
        // the pointer, or while hidden, is never applied later.
        _appliedPointerWarp = warp.Serial;

        // Only the view the pointer gesture came from warps, so a mouse over another
        // view is not dragged across the screen.
        var owner = interaction.PointerOrigin;
        bool visible = IsVisible;
        if (owner != _interactionSource || !visible) return;
        try
        {
            // Converts target coordinates back to element DIPs, then to screen pixels.
            var maskLocal = warp.Position.Transform(_hostTransform.Inverse).ToWpfPoint();
            var screen = PointToScreen(maskLocal);
            PointerWarper.MoveTo(screen.X, screen.Y);
        }
        catch (InvalidOperationException) { /* not connected to a presentation source yet */ }
    }

    private void ForegroundIndicators_DragRequested(object sender, IndicatorDragMessage msg)
    {
        // A commit message ends the drag; any other drag message starts or continues it.
        _draggingIndicator = !msg.IsCommit;
        _host?.Post(msg);
    }

    private void CompositionElement_LayoutUpdated(object sender, EventArgs e)
    {
        OnBoundsChanged();
    }

    private void Target_ResolutionChanged(object sender, EventArgs e)
    {
        // Runs on the element's dispatcher because OnBoundsChanged reads layout properties. Faults
        // are logged.
        Dispatcher.InvokeAsync(OnBoundsChanged).Task.HandleFaulted(LogAspect.UISystemHost);
    }

    private void Host_StateChanged(object sender, EventArgs e)
    {
        // Coalesces bursts: three StateChanged events before the dispatch runs produce one
        // refresh.
        if (Interlocked.CompareExchange(ref _statePending, 1, 0) != 0) return;
        Dispatcher.InvokeAsync(() =>
        {
            // Cleared before reading state, so a change raised during the refresh queues another
            // one.
            Interlocked.Exchange(ref _statePending, 0);
            OnHostStateChanged();
            InputTrace.Mark("UI state refresh applied (cursor + indicators)");
        }).Task.HandleFaulted(LogAspect.UISystemHost);
    }

    public static readonly DependencyProperty HostProperty = DependencyProperty.Register(
        nameof(Host), typeof(IPresentationHost), typeof(CompositionElement),
        new FrameworkPropertyMetadata(default(IPresentationHost),
            FrameworkPropertyMetadataOptions.AffectsRender, OnHostChanged));

    private static void OnHostChanged(DependencyObject o, DependencyPropertyChangedEventArgs args)
    {
        var self = (CompositionElement)o;
        // Detach from an OLD host so its render target + state subscriptions end with it.
        self.DetachHost();
        self._host = args.NewValue as IPresentationHost;
        // Re-attach only when a host arrives.
        self.AttachHost();
        self.InvalidateVisual();
    }

    public IPresentationHost Host
    {
        get { return (IPresentationHost)GetValue(HostProperty); }
        set { SetValue(HostProperty, value); }
    }

    IDispatcher IHasDispatcher.Dispatcher => _dispatcher;

    private readonly Border _background = new();
    private readonly RenderElement _renderEl = new();
    private readonly IndicatorsElement _foregroundIndicators = new();

    private IPresentationHost? _host;
    private SizeI _knownHostSize;
    private Spatial.Size _knownElementSize;
    private Spatial.Vector _knownViewportOffset;

    /// <summary>
    /// Identity until the first non-empty bounds pass.
    /// </summary>
    private IScaleTranslateMatrix _hostTransform = ScaleTranslateMatrix.Identity;
    private bool _draggingIndicator;

    /// <summary>
    /// Identifies this view as the source of the interactions it posts.
    /// </summary>
    private readonly Id<InteractionSource> _interactionSource = Id<InteractionSource>.NextId();

    // Tracks whether we are currently plumbed into the host's render target
    // and state-change events, so re-entrant Loaded/Unloaded don't double-subscribe.
    private bool _isLoaded;
    private bool _isHostAttached;

    // Right-button drag tracking for the context-menu drag gesture.
    private System.Windows.Point _rightDragOrigin;
    private bool _rightDragExceeded;

    // Last cursor applied to the view, so the cursor setters only run when it changes.
    private PointerAppearance? _appliedPointer;

    // Last applied pointer-warp serial for this view, so each warp is applied once.
    private int _appliedPointerWarp;

    // Coalesces burst-fired Host.StateChanged through a single pending dispatch.
    private int _statePending;
}
