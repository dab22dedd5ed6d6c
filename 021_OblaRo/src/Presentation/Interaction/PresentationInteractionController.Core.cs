using System.Collections.Immutable;
using OblaRo.Extensions;
using OblaRo.Graphics;
using OblaRo.Graphics.Composition;
using OblaRo.Graphics.Interaction;
using OblaRo.Graphics.Media;
using OblaRo.Graphics.Text;
using OblaRo.Presentation.Commands;
using OblaRo.Presentation.Composition;
using OblaRo.Presentation.Interaction.HighlightSnap;
using OblaRo.Services;
using OblaRo.Services.TextRecognition;
using OblaRo.Settings;
using OblaRo.Spatial;
namespace OblaRo.Presentation.Interaction;

using Composition = OblaRo.Graphics.Composition.Composition;

/// <summary>
/// The state, the message loop and the commits of the controller: each pointer action is routed to
/// the gesture of the active tool, gestures preview through the overlay, and a finished gesture is
/// attached to the host as one authored commit that <see cref="CommitApplied"/> hands to undo.
/// </summary>
[ServiceRegistration(CreationPolicy.PerDependency, typeof(IPresentationInteractionController))]
public partial class PresentationInteractionController
{
    // A click that places a stamp waits this long before committing, so the click can still turn
    // out to be the first half of a double-click.
    private const long StampCommitDelayMs = 500;
    private const float MagnifierZoomStep = 0.25f;
    private const float MagnifierZoomMin = 1f;
    private const float SpotlightOpacityStep = 0.05f;
    // A drag across the whole width (or height) of a model turns its camera by this much.
    private const float OrbitDegreesPerSurfaceSpan = 180f;
    // Each wheel notch away from the user brings the eye this much closer.
    private const float DollyFactorPerNotch = 0.9f;
    private const float HitPadding = 9f;

    /// <summary>Writes the snapping of highlights to the log when set.</summary>
    private static readonly bool SnapTrace;

    private readonly IComposer _composer;
    private readonly ITextMeasurer _textMeasurer;
    private readonly IPageWordsService _pageWords;
    private readonly ICanvasSettings _settings;
    private readonly AnnotationPlacer _placer;
    private CanvasToolSettings _toolSettings;
    private volatile bool _toolChanged;

    private InteractionSnapshot _snapshot = InteractionSnapshot.Empty;

    // Placement and building.
    private RubberbandGesture? _placementRubberband;
    private float? _placementLockedHeight;
    private FreehandGesture? _freehand;
    private ClickBuildGesture? _clickBuild;
    private ClickBuildGesture? _cropBuild;
    private Id<Visual>? _cropBuildTarget;
    private RegionOutcome _cropBuildOutcome;
    private long? _pendingStampCommit;
    private bool _stampScaleUnlocked;
    private Id<Visual>? _backoutIgnoredVisual;

    // Moves, handle drags and region selection.
    private DragState? _drag;
    private IndicatorDragKind _dragKind;
    private int _dragHandleIndex;
    private bool _dragAltMode;
    private bool _dragAngleSnap;
    private float? _resizeAspect;
    private Id<Visual>? _moveCandidate;
    private Point _lastMovePosition;
    private RubberbandGesture? _marquee;
    private LassoGesture? _lasso;
    private Id<Visual>? _regionSelectPortal;
    private ZoomGesture? _zoom;

    // Pans and cameras.
    private PanGesture? _pan;
    private PendingPan? _pendingPan;
    private PopupPanGesture? _popupPan;
    private CameraGesture? _camera;
    private PendingCamera? _pendingCamera;
    private TimelinePanGesture? _timelinePan;
    private TranscriptPanGesture? _textPan;
    private bool _spacePan;

    // Portals: the popup the current action was mapped through, and the popup a button gesture began over.
    private Id<Visual>? _actionPortal;
    private Id<Visual>? _portalGesture;

    // Text.
    private TextEditSession? _textEdit;
    private AdditionalVisual? _pendingTextVisual;

    private ImmutableArray<PendingCommit> _pendingCommits = [];

    // Pointer effects.
    private (PresentationTool Tool, Point Start, float Width, float Height)? _effectResize;
    private Point? _effectHold;
    private PointerWarp? _pendingPointerWarp;
    private int _pointerWarpSerial;

    // Highlight snapping.
    private MediaDescriptor.Image? _snapRequestedPage;
    private Id<Visual>? _snapSelectedUnion;
    private PageWords? _snapWords;
    private SnappablePage? _snapPage;
    private (int First, int Last)? _snapTraced;

    public PresentationInteractionController(IPresentationComposer composer, ITextMeasurer textMeasurer,
        IPageWordsService pageWords, IOblaRoContext oblaRoContext)
    {
        _composer = composer;
        _textMeasurer = textMeasurer;
        _pageWords = pageWords;
        _settings = oblaRoContext.AppSettings.Presentation;
        _placer = new AnnotationPlacer(composer);
        _toolSettings = _settings.ToolSettings;
        _toolSettings.ToolChanged += HandleToolChanged;
    }

    /// <inheritdoc />
    public event EventHandler<InteractionCommit>? CommitApplied;

    /// <inheritdoc />
    public event EventHandler<TimelineBandGesture>? TimelineBandGestureRequested;

    /// <inheritdoc />
    public CanvasToolSettings ToolSettings
    {
        get => _toolSettings;
        set
        {
            if (ReferenceEquals(_toolSettings, value)) return;
            _toolSettings.ToolChanged -= HandleToolChanged;
            _toolSettings = value;
            _toolSettings.ToolChanged += HandleToolChanged;
            _toolChanged = true;
            OnPropertyChanged();
        }
    }

    /// <inheritdoc />
    public InteractionSnapshot Snapshot() => _snapshot;

    /// <inheritdoc />
    public ComposedOverlay ProcessMessages(IReadOnlyList<HostMessage> messages, CompositionState state,
        ICompositionHost host)
    {
        // A tool switch arrives from the settings' thread; its gestures are dropped here, on the
        // thread that owns them.
        if (_toolChanged)
        {
            _toolChanged = false;
            CancelToolScopedGestures();
        }

        ClearSettledCommit(state);
        _placer.Settle(state);

        foreach (var message in messages)
        {
            switch (message)
            {
                case PointerActionMessage m:
                    OnPointerAction(m.Action, state, host);
                    break;
                case PointerInactiveMessage m:
                    OnPointerInactive(m.Action, state, host);
                    break;
                case IndicatorDragMessage m:
                    OnIndicatorDrag(m, state, host);
                    break;
                case TextEditMessage m:
                    OnTextEdit(m.Text);
                    break;
                case CompleteTextEditMessage m:
                    CompleteTextEdit(m.Commit, state, host);
                    break;
                case SetPaneLayoutEditMessage m:
                    UpdateSnapshot(_snapshot with
                    {
                        PaneLayoutEdit = m.Enabled ? FindPane(state, m.PaneIndex < 0 ? ActivePaneIndex() : m.PaneIndex) : null,
                    });
                    break;
                case SetActivePaneMessage m:
                    SetActivePane(state, m.PaneIndex);
                    break;
                case CycleActiveRegionMessage m:
                    CycleActivePane(state, m.Delta);
                    break;
            }
        }

        // A stamp click that was not followed by a second click commits once its delay is over.
        if (_pendingStampCommit is { } due && Environment.TickCount64 >= due)
            FlushPendingStampCommit(state, host);

        UpdateSnapshot(_snapshot with { Indicator = ActiveIndicator(state), PointerWarp = _pendingPointerWarp });
        return new ComposedOverlay([.. PendingPatches(), .. PanPatches(), .. CameraPatches(), .. DragPatches()],
            BuildAdditionalVisuals());
    }

    private void HandleToolChanged(object? sender, EventArgs e) => _toolChanged = true;

    private void UpdateSnapshot(InteractionSnapshot snapshot) => _snapshot = snapshot;

    #region pointer routing

    private void OnPointerAction(PointerAction action, CompositionState state, ICompositionHost host)
    {
        action = ConvertSpacePan(action, state);
        var tool = ToolSettings.Tool;
        // The pan tool pans with the left button as the right button does with any tool.
        if (tool == PresentationTool.Pan && (action.ChangedButton == PointerButton.Left || action.IsLeftDrag))
            action = ConvertToRightButton(action);
        action = MapThroughPortal(action, state) ?? action;

        if (tool is PresentationTool.Magnifier or PresentationTool.Spotlight)
            UpdateEffectResize(action);

        UpdateSnapshot(SetPointerAction(action, state, _snapshot, host));
        // The handlers read the hover of this action, not of the frame before it.
        state = state with { Interaction = _snapshot };
        RequestSnapWords(_snapshot.HoveredMedia, tool);

        if (action.IsScroll)
            HandleScroll(action, state, host, tool);
        else if (action.IsRightClick && (_clickBuild ?? _cropBuild) is not null)
            HandleTool(action, state, host, tool); // a right click cancels the build
        else if (action.IsRightClick || action.IsRightDrag || (action.ChangedButton == PointerButton.Right && !action.IsRightButtonDown))
            HandleRightButton(action, state, host);
        else if (action.IsLeftDoubleClick)
            HandleDoubleClick(action, state, host, tool);
        else
            HandleLeftButton(action, state, host, tool);

        RequestSnapWordsForSelection(state);
    }

    private void HandleScroll(PointerAction action, CompositionState state, ICompositionHost host, PresentationTool tool)
    {
        if (TryZoomTimelineBand(action, state, host)) return;
        if (tool == PresentationTool.Magnifier) AdjustMagnifier(action);
        else if (tool == PresentationTool.Spotlight) AdjustSpotlight(action);
        else if (!TryWheelDolly(action.ScrollDelta, state, host))
            TryScrollTranscriptText(action.ScrollDelta, state, host);
    }

    /// <summary>
    /// The right button pans: the source under a callout popup, a model's centre of interest, a
    /// zoomed page, or else a manually scrolled transcript, whichever the press finds first.
    /// </summary>
    private void HandleRightButton(PointerAction action, CompositionState state, ICompositionHost host)
    {
        if (action.IsRightClick)
        {
            BeginPopupPan(action, state);
            if (_popupPan is not null) return;
            BeginModelCameraPan(action, state);
            if (_camera is not null) return;
            BeginPagePan(state);
            if (_pan is not null) _pan.LastPosition = action.Position;
            else BeginTranscriptPan(action, state);
        }
        else if (action.IsRightDrag)
        {
            if (_popupPan is { } popupPan)
            {
                popupPan.AccumulatedSurfaceDelta += action.Position - popupPan.LastPosition;
                popupPan.LastPosition = action.Position;
            }
            else if (_camera is { IsPan: true } camera)
            {
                camera.AccumulatedSurfaceDelta += action.Position - camera.LastPosition;
                camera.LastPosition = action.Position;
            }
            else if (_pan is { } pan)
            {
                pan.AccumulatedSurfaceDelta += action.Position - pan.LastPosition;
                pan.LastPosition = action.Position;
            }
            else if (_textPan is not null)
                DragTranscriptPan(action, state, host);
        }
        else
        {
            if (_popupPan is not null) CommitPopupPan(state, host);
            if (_camera is { IsPan: true }) CommitCameraGesture(state, host);
            if (_pan is not null) CommitPagePan(state, host);
            EndTranscriptPan(host);
        }
    }

    private void HandleDoubleClick(PointerAction action, CompositionState state, ICompositionHost host, PresentationTool tool)
    {
        // A double-click ends a build; its first click already placed the last vertex.
        if (TryCompleteClickBuild(state, host) || TryCompleteCropBuild(state, host)) return;

        // The first click of a double-click backs out of what it began: a stamp waiting to commit,
        // or an empty new label.
        if (_pendingStampCommit is not null)
        {
            _pendingStampCommit = null;
            _placer.Cancel();
            _placementRubberband = null;
        }
        if (_textEdit is { IsNew: true, Text.Length: 0 })
        {
            _textEdit = null;
            PublishTextEdit();
        }
        if (IsPointerEffectTool(tool)) return;

        if (TryBeginTextEdit(action, state)
            || TryDeleteCallout(action, state, host)
            || TryEraseAnnotation(action, state, host)
            || TryUnsplitToPane(action, state, host))
            return;
        TryResetModelCamera(action, state, host);
    }

    private void HandleLeftButton(PointerAction action, CompositionState state, ICompositionHost host, PresentationTool tool)
    {
        if (action.IsLeftClick)
        {
            // A new press is no double-click: a waiting stamp commits before anything else starts.
            FlushPendingStampCommit(state, host);
            _backoutIgnoredVisual = null;

            // A press away from an open label ends its edit.
            if (_textEdit is not null)
            {
                CompleteTextEdit(true, state, host);
                return;
            }

            if (TryPressTimelineBand(action, state, host))
            {
                BeginTimelinePan(action, state);
                return;
            }

            if (tool is PresentationTool.Select or PresentationTool.Callout)
                state = RaiseCalloutOnPress(action, state, host);
        }

        // A drag that began on the timeline band pans the band until the button is released.
        if (_timelinePan is not null)
        {
            if (action.IsLeftDrag) DragTimelinePan(action, host);
            else if (action.ChangedButton == PointerButton.Left && !action.IsLeftButtonDown) EndTimelinePan(host);
            return;
        }

        HandleTool(action, state, host, tool);
    }

    /// <summary>Routes a left-button action or a pointer move to the gesture of the tool.</summary>
    private void HandleTool(PointerAction action, CompositionState state, ICompositionHost host, PresentationTool tool)
    {
        var tools = ToolSettings;
        switch (tool)
        {
            case PresentationTool.Select:
                HandleMove(action, state, host);
                if (action.IsLeftClick) UpdateClickSelection(action, state);
                break;
            case PresentationTool.Callout:
                // A press on a popup moves it; anywhere else it draws the callout's source, a
                // rectangle, or with the alternate modifier a polygon click by click.
                if (action.IsLeftClick && _cropBuild is null)
                {
                    HandleMove(action, state, host);
                    if (_moveCandidate is not null) break;
                    if (action.HasAlternateDrawingModeModifier) HandleCropBuild(action, state, RegionOutcome.Callout);
                    else HandleZoom(action, state, host, RegionOutcome.Callout);
                }
                else if (_moveCandidate is not null) HandleMove(action, state, host);
                else if (_cropBuild is not null) HandleCropBuild(action, state, RegionOutcome.Callout);
                else HandleZoom(action, state, host, RegionOutcome.Callout);
                break;
            case PresentationTool.Zoom:
                HandleZoom(action, state, host);
                break;
            case PresentationTool.CropZoom:
                if (_cropBuild is not null || (action.IsLeftClick && action.HasAlternateDrawingModeModifier))
                    HandleCropBuild(action, state);
                else HandleZoom(action, state, host, RegionOutcome.Crop);
                break;
            case PresentationTool.Rectangle:
            case PresentationTool.FilledRectangle:
                HandlePlacement(action, state, host, StrokeFactory(tool, ActiveSettings(tools, tool)), false,
                    aspect: SquareAspect(action));
                break;
            case PresentationTool.Ellipse:
            case PresentationTool.FilledEllipse:
                HandlePlacement(action, state, host, StrokeFactory(tool, ActiveSettings(tools, tool)), false,
                    aspect: SquareAspect(action), shape: e => new Geometry.Ellipse(e));
                break;
            case PresentationTool.Redact:
                HandlePlacement(action, state, host, FillFactory("Redact", tools.RedactSettings), false,
                    aspect: SquareAspect(action));
                break;
            case PresentationTool.Invert:
                HandlePlacement(action, state, host, FillFactory("Invert", tools.InvertSettings), false,
                    aspect: SquareAspect(action));
                break;
            case PresentationTool.Obscure:
            case PresentationTool.Focus:
                HandlePlacement(action, state, host, BackdropFactory(tool, tools.BlurSettings), true,
                    aspect: SquareAspect(action));
                break;
            case PresentationTool.Highlight:
            {
                var (aspect, lockedHeight) = HighlightPlacementConstraint(action);
                var snapping = IsSnapEnabled(out var snap);
                HandlePlacement(action, state, host, HighlightFactory(tools.HighlightSettings), false,
                    aspect, lockedHeight,
                    snapper: snapping ? (anchor, current) => TrySnapHighlight(state, anchor, current, snap) : null);
                break;
            }
            case PresentationTool.Line:
            case PresentationTool.Arrow:
                HandleLinePlacement(action, state, host, StrokeFactory(tool, ActiveSettings(tools, tool)));
                break;
            case PresentationTool.Polyline:
            case PresentationTool.FilledPolygon:
                HandleClickBuild(action, state, host, StrokeFactory(tool, ActiveSettings(tools, tool)),
                    closed: tool == PresentationTool.FilledPolygon);
                break;
            case PresentationTool.Freehand:
                HandleFreehand(action, state, host, StrokeFactory(tool, tools.FreehandSettings));
                break;
            case PresentationTool.Stamp:
                if (tools.StampSettings.Stamp is { } stamp)
                    HandleStampPlacement(action, state, host, StampFactory(stamp, tools.StampSettings), stamp,
                        tools.StampSettings.Size);
                break;
            case PresentationTool.Text:
                HandleTextPlacement(action, state);
                break;
        }
    }

    private static StrokedAnnotationSettings ActiveSettings(CanvasToolSettings tools, PresentationTool tool) => tool switch
    {
        PresentationTool.Rectangle => tools.RectangleSettings,
        PresentationTool.FilledRectangle => tools.FilledRectangleSettings,
        PresentationTool.Ellipse => tools.EllipseSettings,
        PresentationTool.FilledEllipse => tools.FilledEllipseSettings,
        PresentationTool.FilledPolygon => tools.FilledPolygonSettings,
        PresentationTool.Polyline => tools.PolygonSettings,
        PresentationTool.Arrow => tools.ArrowSettings,
        PresentationTool.Freehand => tools.FreehandSettings,
        _ => tools.LineSettings,
    };

    /// <summary>
    /// A stroked shape of the tool's kind; the filled tools fill it too, lines and freehand strokes
    /// take the joints of their settings, and an arrow gets its head where the line begins.
    /// </summary>
    private static IPlacementFactory StrokeFactory(PresentationTool tool, StrokedAnnotationSettings settings)
    {
        var kind = tool switch
        {
            PresentationTool.FilledRectangle => "Rectangle",
            PresentationTool.FilledEllipse => "Ellipse",
            PresentationTool.FilledPolygon => "Polygon",
            _ => tool.ToString(),
        };
        var joints = settings is LineAnnotationSettings line ? JointStyleOf(line) : StrokeJointStyle.Rounded;
        var stroke = settings.StrokeThickness > 0f
            ? new Stroke(new Brush.SolidColor(settings.StrokeColor.ToObsidian()), settings.StrokeThickness, joints)
            : Stroke.None;
        Brush fill = settings is FilledAnnotationSettings filled
            ? new Brush.SolidColor(filled.FillColor.ToObsidian())
            : Brush.Empty.Instance;
        var decorations = tool == PresentationTool.Arrow
            ? new LineDecorations(LineDecoration.Arrowhead.Default, null)
            : LineDecorations.None;
        return new StrokedAnnotationFactory(SemanticKeys.Annotation(kind), stroke, fill,
            settings.BlendMode.ToObsidian(), settings.Opacity, decorations);
    }

    private static IPlacementFactory FillFactory(string kind, FilledAnnotationSettings settings) =>
        new FilledAnnotationFactory(SemanticKeys.Annotation(kind), settings.FillColor.ToObsidian(),
            settings.BlendMode.ToObsidian(), settings.Opacity);

    private static IPlacementFactory HighlightFactory(HighlightAnnotationSettings settings) =>
        new FilledAnnotationFactory(SemanticKeys.Annotation("Highlight"), settings.FillColor.ToObsidian(),
            settings.BlendMode.ToObsidian(), settings.Opacity,
            settings.UseRoundedCorners ? settings.RoundedCornerRadius : null);

    /// <summary>Obscure blurs or pixelates the region; focus does so to everything around it.</summary>
    private static IPlacementFactory BackdropFactory(PresentationTool tool, ObscureAnnotationSettings settings) =>
        new BackdropAnnotationFactory(SemanticKeys.Annotation(tool.ToString()), settings.Effect, settings.EffectStrength,
            settings.IsFillVisible ? settings.FillColor.ToObsidian() : Colors.Transparent,
            settings.BlendMode.ToObsidian(), invert: tool == PresentationTool.Focus);

    private static IPlacementFactory StampFactory(Geometry.Path stamp, StampAnnotationSettings settings) =>
        new StampAnnotationFactory(SemanticKeys.Annotation("Stamp"), stamp, settings.FillColor.ToObsidian(),
            settings.BlendMode.ToObsidian(), settings.Opacity);

    /// <summary>
    /// A press on a visual selects it, unless it is selected already, which keeps the selection for a
    /// group move; the multi-select modifier toggles it instead. A press on nothing clears the
    /// selection, which a marquee or lasso then fills.
    /// </summary>
    private void UpdateClickSelection(PointerAction action, CompositionState state)
    {
        var pressed = _moveCandidate is { } id ? state.Composition.Root.FindVisual(id) : null;
        var selected = _snapshot.Selected;
        var isSelected = pressed is not null && selected.Any(v => v.Id == pressed.Id);
        ImmutableArray<Visual> next;
        if (pressed is null)
            next = action.HasMultiSelectModifier ? selected : [];
        else if (action.HasMultiSelectModifier)
            next = isSelected ? [.. selected.Where(v => v.Id != pressed.Id)] : selected.Add(pressed);
        else
            next = isSelected ? selected : [pressed];
        UpdateSnapshot(_snapshot with
        {
            Selected = next,
            SelectedPortal = next.IsEmpty ? null : _actionPortal,
            SelectionOrigin = action.Source,
        });
    }

    #endregion

    #region hover and pointer effects

    /// <summary>
    /// The snapshot as the pointer action leaves it: what is under the pointer, the effect drawn
    /// around it and its appearance. Without an action the pointer has left the surface.
    /// </summary>
    private InteractionSnapshot SetPointerAction(PointerAction? action, CompositionState state,
        InteractionSnapshot snapshot, ICompositionHost host)
    {
        InteractionSnapshot next;
        if (action is null)
        {
            next = snapshot with
            {
                Hovered = null, HoveredPane = null, HoveredMedia = null, HoveredPortal = null,
                PointerPosition = null, PointerEffect = PointerEffect.None.Instance,
                PointerApperance = PointerAppearance.Default,
            };
        }
        else
        {
            var tool = ToolSettings.Tool;
            var position = action.Position;
            var frame = state.Frame;
            Func<Visual, bool>? hoverable = tool switch
            {
                PresentationTool.Select => v => v.IsAnnotation() || v.IsExhibitSticker(),
                PresentationTool.Callout => v => v.IsCalloutPopup(),
                _ => null,
            };
            var effect = PointerEffectFor(tool, action);
            next = snapshot with
            {
                Hovered = hoverable is null ? null : FrameHitTester.HitTest(frame, position, HitPadding, hoverable),
                HoveredMedia = FrameHitTester.HitTest(frame, position, 0f, v => v.IsMedia()),
                HoveredPane = FrameHitTester.HitTest(frame, position, 0f, v => v.IsPane()),
                HoveredPortal = _actionPortal,
                PointerPosition = position,
                PointerOrigin = action.Source,
                PointerEffect = effect,
                PointerApperance = effect.IsPointerVisible
                    ? new PointerAppearance(PointerKind.Select, ToolSettings.ActiveToolColor?.ToObsidian())
                    : new PointerAppearance(PointerKind.Hidden),
            };
        }

        // An effect is drawn by the host's renderer, which has to redraw as it follows the pointer.
        if (!Equals(next.PointerEffect, snapshot.PointerEffect))
            host.Invalidate();
        return next;
    }

    private PointerEffect PointerEffectFor(PresentationTool tool, PointerAction action) => tool switch
    {
        PresentationTool.Spotlight => SpotlightEffect(action.Position),
        PresentationTool.Magnifier => MagnifierEffect(action.Position),
        PresentationTool.LaserPointer => new PointerEffect.LaserPointer(action.Position,
            ToolSettings.LaserPointerSettings.Color.ToObsidian(),
            // Holding the button down leaves a longer trail.
            action.IsLeftButtonDown ? ToolSettings.LaserPointerSettings.HeldTrailPersistence : 1f),
        _ => PointerEffect.None.Instance,
    };

    #endregion

    #region panes

    private static Visual? FindPane(CompositionState state, int paneIndex) =>
        state.Composition.Root.FindFirstVisual(v => v.IsPanes())?.Children
            .FirstOrDefault(p => p.Key.TryGetPaneIndex(out var index) && index == paneIndex);

    private int ActivePaneIndex() =>
        _snapshot.ActivePane is { } pane && pane.Key.TryGetPaneIndex(out var index) ? index : 0;

    private void SetActivePane(CompositionState state, int paneIndex)
    {
        var pane = FindPane(state, paneIndex);
        // The active pane is marked only while there is more than one pane to tell apart.
        var marked = pane is not null && state.Composition.Root.FindFirstVisual(v => v.IsPanes())?.Children.Length > 1;
        UpdateSnapshot(_snapshot with
        {
            ActivePane = pane,
            ActivePaneBackground = marked && _settings.ActivePaneBackgroundStyle.ToObsidian() is { } style
                                          && style.Fill is Brush.SolidColor fill
                ? new PaneIndicatorAppearance(fill.Color, style.Stroke.Thickness)
                : null,
        });
    }

    /// <summary>Moves the active pane by <paramref name="delta"/> steps, wrapping at either end.</summary>
    private void CycleActivePane(CompositionState state, int delta)
    {
        var indices = state.Composition.Root.FindFirstVisual(v => v.IsPanes())?.Children
            .Select(p => p.Key.TryGetPaneIndex(out var index) ? index : -1).Where(i => i >= 0).OrderBy(i => i).ToArray() ?? [];
        if (indices.Length == 0) return;
        var at = Math.Max(0, Array.IndexOf(indices, ActivePaneIndex()));
        var next = ((at + delta) % indices.Length + indices.Length) % indices.Length;
        SetActivePane(state, indices[next]);
    }

    #endregion

    #region commits

    /// <summary>
    /// Attaches an authored composition and announces it for undo. A transient commit folds into
    /// the previous entry of its kind; a change refreshes the selection from the attached tree.
    /// </summary>
    private void AttachCommit(Composition detached, Composition attached, ICompositionHost host, UserAction action,
        bool isChange = true, bool transient = false)
    {
        host.Attach(attached);
        if (isChange)
        {
            var hovered = _snapshot.Hovered is { } h ? attached.Root.FindVisual(h.Id) : null;
            UpdateSnapshot(_snapshot with
            {
                Selected = [.. _snapshot.Selected.Select(v => attached.Root.FindVisual(v.Id)).OfType<Visual>()],
                Hovered = hovered,
            });
        }
        CommitApplied?.Invoke(this, new InteractionCommit(detached, attached, host, action) { FoldsIntoPrevious = transient });
    }

    private void CommitPlacement(CompositionState state, ICompositionHost host)
    {
        _pendingStampCommit = null;
        if (_placer.Commit(state) is not { } placed) return;
        AttachCommit(placed.Detached, placed.Attached, host,
            new UserAction(UserActionType.AnnotationAdded, placed.Visual.AnnotationKind()));
        // A double-click right after this placement looks past it.
        _backoutIgnoredVisual = placed.Visual.Id;
    }

    /// <summary>
    /// Ends a drag: its edits are applied one after the other and attached as one commit, and they
    /// keep showing until the composition does.
    /// </summary>
    private void CommitDrag(CompositionState state, ICompositionHost host)
    {
        if (_drag is not { } drag) return;
        var edits = DragEdits(drag);
        var kind = _dragKind;
        _drag = null;
        _resizeAspect = null;
        // A press that never moved records no undo step.
        if (drag.AccumulatedSurfaceDelta.IsEquivalentToZeroVector()) return;

        var current = state.Composition;
        var applied = ImmutableArray.CreateBuilder<PendingCommit>();
        foreach (var edit in edits)
        {
            Composition? next = null;
            var ok = edit.Layout is { } layout
                ? _composer.TryApply(current, new SetVisualLayoutCommand(edit.VisualId, layout), out next)
                : edit.Geometry is { } geometry
                  && _composer.TryApply(current, new SetVisualGeometryCommand(edit.VisualId, geometry, edit.ClippingMask), out next);
            if (!ok || next is null) continue;
            current = next;
            applied.Add(edit);
        }
        if (applied.Count == 0) return;

        var label = state.Composition.Root.FindVisual(drag.VisualId)?.AnnotationKind();
        AttachCommit(state.Composition, current, host, new UserAction(
            kind is IndicatorDragKind.Move or IndicatorDragKind.Body ? UserActionType.AnnotationMoved : UserActionType.AnnotationChanged,
            label));
        _pendingCommits = applied.ToImmutable();
    }

    /// <summary>
    /// Ends a region drawn over media: a zoom shows only the region, a crop also masks the page to
    /// it, and a callout makes it the source of a popup.
    /// </summary>
    private void CommitZoom(CompositionState state, ICompositionHost host)
    {
        if (_zoom is not { } zoom) return;
        _zoom = null;
        var region = zoom.Rubberband.Bounds;
        if (zoom.Rubberband.IsEmpty) return;

        if (zoom.Outcome == RegionOutcome.Callout)
        {
            CommitCallout(zoom.Target, new Geometry.Rectangle(region, ToolSettings.CalloutSettings.PopupCornerRadius), state, host);
            return;
        }

        // Regions smaller than the minimum zoom size are taken as slips.
        if (region.Width < _settings.MinZoomSize.Width || region.Height < _settings.MinZoomSize.Height) return;
        var visual = state.Composition.Root.FindVisual(zoom.Target);
        var layout = state.Frame.GetLayout(zoom.Target, out var layoutResolved);
        var rendered = state.Frame.GetRender(zoom.Target, out var renderResolved);
        if (visual is null || !layoutResolved || !renderResolved || rendered.HitGeometry is Geometry.Empty) return;
        var page = rendered.HitGeometry.Bounds;
        if (page.Width <= 0 || page.Height <= 0) return;

        // Surface to content, normalized by the page: on a page 200 wide, content x 50 to 150
        // gives the range 0.25 to 0.75.
        var content = new Geometry.Rectangle(region).Transform(layout.SurfaceTransform.Invert());
        var bounds = content.Bounds;
        var left = Math.Clamp((bounds.Left - page.Left) / page.Width, 0f, 1f);
        var top = Math.Clamp((bounds.Top - page.Top) / page.Height, 0f, 1f);
        var right = Math.Clamp((bounds.Right - page.Left) / page.Width, 0f, 1f);
        var bottom = Math.Clamp((bounds.Bottom - page.Top) / page.Height, 0f, 1f);
        if (right - left <= 0 || bottom - top <= 0) return;

        var fit = (visual.Layout as Layout.Fit ?? new Layout.Fit()) with
        {
            FitRange = new Viewport(new Extent(left, top, right - left, bottom - top)),
        };
        var mask = zoom.Outcome == RegionOutcome.Crop ? content : visual.ClippingMask;
        if (_composer.TryApply(state.Composition, new CropVisualCommand(zoom.Target, mask, fit), out var next))
            AttachCommit(state.Composition, next, host, new UserAction(IsTimeBased(visual)
                ? UserActionType.VideoZoomed : UserActionType.PageZoomed), isChange: false);
    }

    private void EndTranscriptPan(ICompositionHost host)
    {
        if (_textPan is not { } pan) return;
        _textPan = null;
        // The drag attached each step as it went; the whole drag becomes one step of undo.
        if (pan.Origin is { } origin && pan.Attached is { } attached)
            AttachCommit(origin, attached, host, new UserAction(UserActionType.TranscriptScrolled), transient: false);
    }

    private bool TryEraseAnnotation(PointerAction action, CompositionState state, ICompositionHost host)
    {
        var hit = FrameHitTester.HitTest(state.Frame, action.Position, HitPadding, BackoutProbe);
        if (hit is null || !hit.IsAnnotation() || !CanErase(hit)
            || !_composer.TryApply(state.Composition, new RemoveVisualCommand(hit.Id), out var next))
            return false;
        AttachCommit(state.Composition, next, host, new UserAction(UserActionType.AnnotationRemoved, hit.AnnotationKind()));
        return true;
    }

    /// <summary>
    /// Double-click erasing is a setting; another one requires the tool of the annotation's kind to
    /// be active for it.
    /// </summary>
    private bool CanErase(Visual visual) =>
        _settings.UseDoubleClickToEraseAnnotations && visual.IsAnnotation() && !visual.IsCallout()
        && (!_settings.IsToolRequiredToDoubleClickToErase || ToolSettings.Tool.IsToolForAnnotationKind(visual.AnnotationKind()));

    private bool CanEraseCallouts =>
        _settings.UseDoubleClickToEraseAnnotations
        && (!_settings.IsToolRequiredToDoubleClickToErase || ToolSettings.Tool == PresentationTool.Callout);

    private static UserAction PanAction(CompositionState state, Id<Visual> target) =>
        new(IsTimeBased(state.Composition.Root.FindVisual(target)) ? UserActionType.VideoPanned : UserActionType.PagePanned);

    private static bool IsTimeBased(Visual? visual) =>
        visual is not null && visual.Key.TryGetMediaDescriptor(out var media) && media.IsTimeBased();

    #endregion

    #region drag edits

    /// <summary>
    /// A visual's geometry as laid out: layout bounds are resolved to the rectangle they stand for,
    /// content fills the visual's bounds.
    /// </summary>
    private static Geometry EffectiveGeometry(Visual visual, LayoutResult layout) => visual.Geometry switch
    {
        Geometry.LayoutBounds bounds => bounds.Resolve(layout.LocalBounds),
        Geometry.Content => new Geometry.Rectangle(layout.LocalBounds),
        var geometry => geometry,
    };

    /// <summary>
    /// The selected visuals that move together, with their surface bounds; null unless at least two
    /// of them are laid out.
    /// </summary>
    private GroupDrag? BeginGroup(CompositionState state)
    {
        var members = ImmutableArray.CreateBuilder<GroupDrag.Member>();
        Extent? all = null;
        foreach (var selected in _snapshot.Selected)
        {
            var visual = state.Composition.Root.FindVisual(selected.Id);
            var layout = state.Frame.GetLayout(selected.Id, out var found);
            if (visual is null || !found) continue;
            var geometry = EffectiveGeometry(visual, layout);
            members.Add(new GroupDrag.Member(visual.Id, geometry, layout.SurfaceTransform, layout.SurfaceTransform.Invert()));
            var surface = geometry.Transform(layout.SurfaceTransform).Bounds;
            all = all is { } b ? Extent.GetBounds([b.TopLeft, b.BottomRight, surface.TopLeft, surface.BottomRight]) : surface;
        }
        return members.Count > 1 && all is { } bounds ? new GroupDrag(bounds, members.ToImmutable()) : null;
    }

    /// <summary>
    /// What the drag does to the composition so far: a geometry, layout or mask per visual, as a
    /// preview now and as the commit at its end.
    /// </summary>
    private ImmutableArray<PendingCommit> DragEdits(DragState drag)
    {
        var edits = ImmutableArray.CreateBuilder<PendingCommit>();
        if (drag.Group is { } group)
        {
            var kind = _dragKind == IndicatorDragKind.Body ? IndicatorDragKind.Move : _dragKind;
            var transform = GeometryEditor.GroupSurfaceTransform(group.OriginalSurfaceBounds, kind, _dragHandleIndex,
                drag.AccumulatedSurfaceDelta, _resizeAspect);
            foreach (var member in group.Members)
                edits.Add(new PendingCommit(member.Id, GeometryEditor.ApplyGroupTransform(member.OriginalGeometry,
                    member.LocalToSurface, transform, member.SurfaceToLocal)));
            return edits.ToImmutable();
        }

        var edited = EditedDragGeometry(drag);
        if (IsPopupShapeEditActive(drag))
        {
            // The popup stays; its edit reshapes the source, and the veil and overlay follow it.
            var popup = drag.PopupShapeEdit!;
            var region = edited.Transform(popup.PopupToRegion);
            edits.Add(new PendingCommit(popup.RegionId, region));
            if (popup.VeilId is { } veil) edits.Add(new PendingCommit(veil, region));
            if (popup.SourceOverlayId is { } overlay) edits.Add(new PendingCommit(overlay, region));
            return edits.ToImmutable();
        }

        if (drag.PaneAnchor is { } anchor)
        {
            edits.Add(new PendingCommit(drag.VisualId, Layout: MoveAnchor(anchor, drag.OriginalGeometry.Bounds, edited.Bounds)));
            return edits.ToImmutable();
        }

        edits.Add(new PendingCommit(drag.VisualId, edited, ClippingMask: drag.MaskTracksGeometry ? edited : null));
        foreach (var child in DependentChildPatches(drag, edited))
            edits.Add(new PendingCommit(child.VisualId, child.Geometry));
        return edits.ToImmutable();
    }

    /// <summary>
    /// Carries an edit of a pane's bounds onto its anchor: a pane 200 wide anchored 0.5 wide that
    /// moves 100 right moves its anchor 0.25 right.
    /// </summary>
    private static Layout.Anchored MoveAnchor(Layout.Anchored anchor, Extent from, Extent to)
    {
        if (from.Width <= 0 || from.Height <= 0) return anchor;
        var a = anchor.NormalizedBounds;
        var sx = a.Width / from.Width;
        var sy = a.Height / from.Height;
        return anchor with
        {
            NormalizedBounds = new Extent(a.X + (to.Left - from.Left) * sx, a.Y + (to.Top - from.Top) * sy,
                to.Width * sx, to.Height * sy),
        };
    }

    private ImmutableArray<VisualPatch> DragPatches() => _drag is { } drag
        ? [.. DragEdits(drag).Select(e => new VisualPatch(e.VisualId, e.Geometry, e.Layout, e.ClippingMask))]
        : ImmutableArray<VisualPatch>.Empty;

    /// <summary>Committed edits keep showing until the composition shows them.</summary>
    private ImmutableArray<VisualPatch> PendingPatches() => _drag is null
        ? [.. _pendingCommits.Select(p => new VisualPatch(p.VisualId, p.Geometry, p.Layout, p.ClippingMask))]
        : ImmutableArray<VisualPatch>.Empty;

    #endregion
}
