/*
 * Holds the canvas's current annotation tool and one settings object per tool, and keeps related
 * state in step whenever the tool changes. Assigning Tool is the path by which selection moves.
 * The assignment is gated by CanChangeTool and records PreviousTool. OnToolChanged then updates
 * each family's remembered tool and the most recent drawing tool, and raises property
 * notifications and ToolChanged. Colour changes reach OnColorChanged from the sub-settings'
 * ColorChanged events; it re-announces ActiveToolColor and briefly toggles Tool to Select and
 * back. SetDefaults and CopyTo pass through to every sub-settings object, while ActiveToolColor
 * reads and writes the colour of whichever settings object matches Tool.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

using OblaRo.Drawing;
using OblaRo.Extensions;
using OblaRo.Presentation;

namespace OblaRo.Settings
{
    /// <summary>
    /// Settings&lt;CanvasToolSettings&gt; supplies the base CopyTo/IsEquivalent contract and the
    /// Notifier/OnPropertyChanged plumbing used throughout. The twenty sub-settings objects are
    /// created once by their property initialisers and never replaced, so subscriptions made in the
    /// constructor stay attached for the object's lifetime.
    /// </summary>
    public class CanvasToolSettings : Settings<CanvasToolSettings>
    {
        #region Constructors

        /// <summary>
        /// Order matters here: defaults are applied to the sub-settings first, then OnColorChanged
        /// raises a notification for ActiveToolColor against the initial Tool (Select from the
        /// field initialiser). Only after that are the colour handlers attached, so resetting
        /// defaults does not trigger a colour refresh for each sub-settings object.
        /// </summary>
        public CanvasToolSettings ()
        {
            // Set defaults
            SetDefaults();

            // Refresh current tool
            OnColorChanged();

            // Handle color change
            HighlightSettings.ColorChanged += HandleColorChanged;
            // Fourteen sub-settings feed HandleColorChanged, the highlight one included. Callout,
            // invert, blur, magnifier, laser pointer and spotlight settings are not wired here, so
            // colour changes on those objects do not go through OnColorChanged from this
            // constructor.
            RectangleSettings.ColorChanged += HandleColorChanged;
            EllipseSettings.ColorChanged += HandleColorChanged;
            PolygonSettings.ColorChanged += HandleColorChanged;
            FilledRectangleSettings.ColorChanged += HandleColorChanged;
            FilledEllipseSettings.ColorChanged += HandleColorChanged;
            FilledPolygonSettings.ColorChanged += HandleColorChanged;
            ArrowSettings.ColorChanged += HandleColorChanged;
            FreehandSettings.ColorChanged += HandleColorChanged;
            LineSettings.ColorChanged += HandleColorChanged;
            TextSettings.ColorChanged += HandleColorChanged;
            ExhibitStickerSettings.ColorChanged += HandleColorChanged;
            RedactSettings.ColorChanged += HandleColorChanged;
            StampSettings.ColorChanged += HandleColorChanged;
        }

        #endregion

        #region Settings<T> Methods

        /// <summary>
        /// Being sealed, this override cannot be replaced by a subclass, and it is called from the
        /// constructor. It resets every sub-settings object and PreviousTool. Tool, CanChangeTool,
        /// the Active*Tool family choices and MostRecentDrawingTool keep their current values.
        /// </summary>
        public override sealed void SetDefaults ()
        {
            CalloutSettings.SetDefaults();
            InvertSettings.SetDefaults();
            BlurSettings.SetDefaults();
            HighlightSettings.SetDefaults();
            RectangleSettings.SetDefaults();
            EllipseSettings.SetDefaults();
            PolygonSettings.SetDefaults();
            FilledRectangleSettings.SetDefaults();
            FilledEllipseSettings.SetDefaults();
            FilledPolygonSettings.SetDefaults();
            ArrowSettings.SetDefaults();
            FreehandSettings.SetDefaults();
            LineSettings.SetDefaults();
            TextSettings.SetDefaults();
            ExhibitStickerSettings.SetDefaults();
            RedactSettings.SetDefaults();
            StampSettings.SetDefaults();
            LaserPointerSettings.SetDefaults();
            MagnifierSettings.SetDefaults();
            SpotlightSettings.SetDefaults();
            // Only PreviousTool is reset; the private setter means SetDefaults and the Tool setter
            // are the only writers inside this class, apart from CopyTo writing the destination's.
            PreviousTool = PresentationTool.Select;
        }

        /// <summary>
        /// Copies selection state first and then each sub-settings object, passing deepCopy through
        /// unchanged. The twenty CopyTo calls cover the same twenty objects that SetDefaults
        /// resets.
        /// </summary>
        public override void CopyTo (CanvasToolSettings destination, bool deepCopy = false)
        {
            // This assignment goes through the destination's Tool setter. If the destination's
            // CanChangeTool is false at this point it is dropped, because CanChangeTool is only
            // copied two lines later. When the value does change, the setter also runs
            // OnToolChanged on the destination and rewrites its PreviousTool and family tools.
            destination.Tool = Tool;
            // Runs after the Tool assignment so the source's PreviousTool overwrites the old tool
            // that the destination's Tool setter has just recorded.
            destination.PreviousTool = PreviousTool;
            destination.CanChangeTool = CanChangeTool;

            destination.ActiveZoomTool = ActiveZoomTool;
            destination.ActiveRectangleTool = ActiveRectangleTool;
            destination.ActiveEllipseTool = ActiveEllipseTool;
            destination.ActivePolygonTool = ActivePolygonTool;
            destination.ActiveLineTool = ActiveLineTool;
            destination.ActiveBlurTool = ActiveBlurTool;
            // The ActiveToolColor setter throws ArgumentNullException on null, so a source tool
            // without a colour is skipped. The value lands in whichever sub-settings object the
            // destination's current Tool selects, and a delayed ActiveToolColor notification is
            // queued on the destination.
            if (ActiveToolColor.HasValue)
                destination.ActiveToolColor = ActiveToolColor;
            destination.MostRecentDrawingTool = MostRecentDrawingTool;

            CalloutSettings.CopyTo(destination.CalloutSettings, deepCopy);
            HighlightSettings.CopyTo(destination.HighlightSettings, deepCopy);
            RectangleSettings.CopyTo(destination.RectangleSettings, deepCopy);
            EllipseSettings.CopyTo(destination.EllipseSettings, deepCopy);
            PolygonSettings.CopyTo(destination.PolygonSettings, deepCopy);
            FilledRectangleSettings.CopyTo(destination.FilledRectangleSettings, deepCopy);
            FilledEllipseSettings.CopyTo(destination.FilledEllipseSettings, deepCopy);
            FilledPolygonSettings.CopyTo(destination.FilledPolygonSettings, deepCopy);
            InvertSettings.CopyTo(destination.InvertSettings, deepCopy);
            RedactSettings.CopyTo(destination.RedactSettings, deepCopy);
            ArrowSettings.CopyTo(destination.ArrowSettings, deepCopy);
            FreehandSettings.CopyTo(destination.FreehandSettings, deepCopy);
            LineSettings.CopyTo(destination.LineSettings, deepCopy);
            BlurSettings.CopyTo(destination.BlurSettings, deepCopy);
            TextSettings.CopyTo(destination.TextSettings, deepCopy);
            ExhibitStickerSettings.CopyTo(destination.ExhibitStickerSettings, deepCopy);
            StampSettings.CopyTo(destination.StampSettings, deepCopy);
            LaserPointerSettings.CopyTo(destination.LaserPointerSettings, deepCopy);
            MagnifierSettings.CopyTo(destination.MagnifierSettings, deepCopy);
            SpotlightSettings.CopyTo(destination.SpotlightSettings, deepCopy);
        }

        /// <summary>
        /// Adds nothing of its own; equivalence is decided entirely by the base implementation with
        /// the given tolerance.
        /// </summary>
        public override bool IsEquivalent (object other, Tolerance tolerance)
        {
            return base.IsEquivalent(other, tolerance);
        }

        #endregion

        #region Events

        /// <summary>
        /// Raised at the end of OnToolChanged, after all property notifications, so handlers see
        /// the updated family tools, MostRecentDrawingTool and PreviousTool.
        /// </summary>
        public event EventHandler ToolChanged;

        #endregion

        #region Event Methods

        /// <summary>
        /// Called only from the Tool setter after the new value and PreviousTool are stored. Each
        /// family's Active*Tool is overwritten only when the new tool belongs to that family, so it
        /// remembers the last member picked. For example, choosing FilledRectangle sets
        /// ActiveRectangleTool to FilledRectangle, which also switches ActiveRectangleSettings to
        /// FilledRectangleSettings. Moving on to Select leaves it as FilledRectangle.
        /// </summary>
        protected void OnToolChanged ()
        {
            PresentationTool p = Tool;

            // Switch zoom tool
            if (IsAnyZoomToolSelected)
                ActiveZoomTool = p;

            // Switch rectangle tool
            if (IsAnyRectangleToolSelected)
                ActiveRectangleTool = p;

            // Switch ellipse tool
            if (IsAnyEllipseToolSelected)
                ActiveEllipseTool = p;

            // Switch polygon tool
            if (IsAnyPolygonToolSelected)
                ActivePolygonTool = p;

            // Switch line tool
            if (IsAnyLineToolSelected)
                ActiveLineTool = p;

            // Switch blur tool
            if (IsAnyBlurToolSelected)
                ActiveBlurTool = p;

            // Set most recent draw tool
            if (IsDrawingTool)
                MostRecentDrawingTool = Tool;

            // Notify properties changed
            OnPropertyChanged(nameof(IsAnyZoomToolSelected));
            // Every derived Is*Selected flag and ActiveToolColor depends on Tool, so each is
            // re-announced here; their setters do nothing, so these notifications are the only way
            // bound views learn of the change.
            OnPropertyChanged(nameof(IsZoomToolSelected));
            OnPropertyChanged(nameof(IsAnyRectangleToolSelected));
            OnPropertyChanged(nameof(IsAnyEllipseToolSelected));
            OnPropertyChanged(nameof(IsAnyPolygonToolSelected));
            OnPropertyChanged(nameof(IsAnyLineToolSelected));
            OnPropertyChanged(nameof(IsAnyBlurToolSelected));
            OnPropertyChanged(nameof(IsCalloutToolSelected));
            OnPropertyChanged(nameof(IsSelectToolSelected));
            OnPropertyChanged(nameof(IsHighlightToolSelected));
            OnPropertyChanged(nameof(IsTextToolSelected));
            OnPropertyChanged(nameof(IsRedactToolSelected));
            OnPropertyChanged(nameof(IsStampToolSelected));
            OnPropertyChanged(nameof(IsMagnifierToolSelected));
            OnPropertyChanged(nameof(IsLaserPointerToolSelected));
            OnPropertyChanged(nameof(IsSpotlightToolSelected));
            OnPropertyChanged(nameof(ActiveToolColor));

            // Raise event
            Notifier.RaiseEvent(ToolChanged);
        }

        /// <summary>
        /// Runs at construction and whenever a wired sub-settings object raises ColorChanged. The
        /// ActiveToolColor notification is raised first and unconditionally. The delayed toggle
        /// below only starts for tools that HasColor reports as coloured.
        /// </summary>
        void OnColorChanged ()
        {
            OnPropertyChanged(nameof(ActiveToolColor));

            // The tool is captured now, and each step of the toggle goes ahead only while Tool
            // still holds the value the previous step left, so a tool chosen during the wait is
            // kept. Setting Select after 250 ms and the captured tool after another 250 ms,
            // about 500 ms in all, makes every Tool listener run again with the new colour. Both
            // assignments go through the Tool setter. They are dropped while CanChangeTool is
            // false, and afterwards PreviousTool reads Select rather than the tool used before the
            // colour change.
            PresentationTool currentTool = Tool;
            // A tool without colour needs no refresh, so only the notification above is raised and
            // no timers are started.
            if (!currentTool.HasColor())
                return;

            // TaskScheduler.FromCurrentSynchronizationContext throws InvalidOperationException
            // when there is no current context. The check avoids that and falls back to the
            // ambient scheduler, for example when this runs from a thread-pool thread.
            TaskScheduler scheduler = SynchronizationContext.Current != null
                ? TaskScheduler.FromCurrentSynchronizationContext()
                : TaskScheduler.Current;

            // Toggle between select tool and current tool to refresh canvas settings after a delay
            Task.Delay(250).ContinueWith(
                                         t => {
                                             // The continuations run on the caller's
                                             // synchronization context when there is one, so
                                             // these Tool changes and their notifications arrive
                                             // on the caller's thread. Nothing awaits this chain.
                                             const PresentationTool temp = PresentationTool.Select;
                                             // The user picked another tool during the first 250
                                             // ms, so the toggle is abandoned and the second step
                                             // is never scheduled.
                                             if (Tool != currentTool)
                                                 return false;
                                             Tool = temp;
                                             // Reports whether the switch to Select took effect.
                                             // It is false when CanChangeTool blocked the setter,
                                             // and in that case the second delay is skipped.
                                             return Tool == temp;
                                         }, scheduler).ContinueWith(
                    t => {
                        // Schedules the return to the captured tool only after the first step has
                        // succeeded, keeping both steps 250 ms apart.
                        if (t.Result)
                            Task.Delay(250).ContinueWith(t2 => {
                                // Both conditions must hold, so nothing changed the tool in
                                // between. With Arrow captured, the first step leaves Tool Select
                                // and PreviousTool Arrow, and this step then restores Arrow,
                                // leaving PreviousTool Select. Any other selection in between
                                // stops the restore.
                                if (Tool == PresentationTool.Select && PreviousTool == currentTool)
                                    Tool = currentTool;
                            }, scheduler);
                    }, scheduler);
        }

        /// <summary>
        /// Adapter so one handler can serve the ColorChanged events of every sub-settings object;
        /// sender and arguments are ignored.
        /// </summary>
        void HandleColorChanged (object sender, EventArgs e)
        {
            OnColorChanged();
        }

        #endregion

        #region Event Handler Methods

        /// <summary>
        /// These handlers map a settings change to a tool switch, each going through the Tool
        /// setter and its CanChangeTool gate. The family handlers select the family's remembered
        /// tool, such as ActiveRectangleTool, rather than a fixed member.
        /// </summary>
        void HandleCalloutChanged (object sender, EventArgs e) => Tool = PresentationTool.Callout;

        void HandleHighlightChanged (object sender, EventArgs e) => Tool = PresentationTool.Highlight;

        void HandleRectangleChanged (object sender, EventArgs e) => Tool = ActiveRectangleTool;

        void HandleEllipseChanged (object sender, EventArgs e) => Tool = ActiveEllipseTool;

        void HandlePolygonChanged (object sender, EventArgs e) => Tool = ActivePolygonTool;

        void HandleLineChanged (object sender, EventArgs e) => Tool = ActiveLineTool;

        void HandleBlurChanged (object sender, EventArgs e) => Tool = ActiveBlurTool;

        void HandleTextChanged (object sender, EventArgs e) => Tool = PresentationTool.Text;

        void HandleRedactChanged (object sender, EventArgs e) => Tool = PresentationTool.Redact;

        void HandleStampChanged (object sender, EventArgs e) => Tool = PresentationTool.Stamp;

        #endregion

        #region Member Variables

        /// <summary>
        /// Backing state for Tool. Select is the value at construction, and SetDefaults does not
        /// reset it.
        /// </summary>
        PresentationTool _tool = PresentationTool.Select;
        /// <summary>
        /// Starts true so the Tool setter accepts changes until something clears this flag.
        /// </summary>
        bool _canChangeTool = true;

        /// <summary>
        /// Initial members for each family, used until OnToolChanged records a different choice.
        /// The line family starts on Freehand, not Line, and the blur family starts on Obscure.
        /// </summary>
        PresentationTool _activeZoomTool = PresentationTool.Zoom;
        PresentationTool _activeRectangleTool = PresentationTool.Rectangle;
        PresentationTool _activeEllipseTool = PresentationTool.Ellipse;
        PresentationTool _activePolygonTool = PresentationTool.Polyline;
        PresentationTool _activeLineTool = PresentationTool.Freehand;
        PresentationTool _activeBlurTool = PresentationTool.Obscure;

        /// <summary>
        /// Starting value of MostRecentDrawingTool before any drawing tool is chosen; SetDefaults
        /// does not reset it.
        /// </summary>
        PresentationTool _mostRecentDrawTool = PresentationTool.Ellipse;

        #endregion

        #region Properties

        public CalloutAnnotationSettings CalloutSettings { get; } = new CalloutAnnotationSettings();

        public HighlightAnnotationSettings HighlightSettings { get; } = new HighlightAnnotationSettings();

        public StrokedAnnotationSettings RectangleSettings { get; } = new StrokedAnnotationSettings();

        public StrokedAnnotationSettings EllipseSettings { get; } = new StrokedAnnotationSettings();

        public StrokedAnnotationSettings PolygonSettings { get; } = new StrokedAnnotationSettings();

        public FilledAnnotationSettings FilledRectangleSettings { get; } = new FilledAnnotationSettings();

        public FilledAnnotationSettings FilledEllipseSettings { get; } = new FilledAnnotationSettings();

        public FilledAnnotationSettings FilledPolygonSettings { get; } = new FilledAnnotationSettings();

        public InvertAnnotationSettings InvertSettings { get; } = new InvertAnnotationSettings();

        public RedactAnnotationSettings RedactSettings { get; } = new RedactAnnotationSettings();

        public LineAnnotationSettings ArrowSettings { get; } = new LineAnnotationSettings();

        public LineAnnotationSettings FreehandSettings { get; } = new LineAnnotationSettings();

        public LineAnnotationSettings LineSettings { get; } = new LineAnnotationSettings();

        public ObscureAnnotationSettings BlurSettings { get; } = new ObscureAnnotationSettings();

        public TextAnnotationSettings TextSettings { get; } = new TextAnnotationSettings();

        public ExhibitStickerSettings ExhibitStickerSettings { get; } = new ExhibitStickerSettings();

        public StampAnnotationSettings StampSettings { get; } = new StampAnnotationSettings();

        public MagnifierSettings MagnifierSettings { get; } = new MagnifierSettings();

        public LaserPointerSettings LaserPointerSettings { get; } = new LaserPointerSettings();

        public SpotlightSettings SpotlightSettings { get; } = new SpotlightSettings();

        /// <summary>
        /// True for the nine shape and line tools listed. Highlight, Text, Stamp and Redact are
        /// outside this set, so choosing them leaves MostRecentDrawingTool unchanged.
        /// </summary>
        public bool IsDrawingTool => Tool.EqualsAny(PresentationTool.Line, PresentationTool.Arrow, PresentationTool.Freehand, PresentationTool.Ellipse, PresentationTool.FilledEllipse, PresentationTool.Polyline, PresentationTool.FilledPolygon, PresentationTool.Rectangle, PresentationTool.FilledRectangle);

        public PresentationTool Tool
        {
            get => _tool;
            set
            {
                // While CanChangeTool is false, any assignment, including the colour toggle and
                // the change handlers, is dropped without an event or a PreviousTool update.
                if (!CanChangeTool)
                    return;

                PresentationTool odlTool;
                // When SetProperty reports no change, for instance when the tool is assigned again
                // unchanged, nothing else runs. PreviousTool then keeps the tool from before the
                // last real change.
                if (!Notifier.SetProperty(ref _tool, value, out odlTool, nameof(Tool)))
                    return;

                // PreviousTool is set before OnToolChanged so ToolChanged handlers already see the
                // tool being left.
                PreviousTool = odlTool;
                OnToolChanged();
                OnPropertyChanged(nameof(Tool));
                OnPropertyChanged(nameof(PreviousTool));
            }
        }

        public PresentationTool PreviousTool
        {
            get;
            private set;
        }

        /// <summary>
        /// Gates only the Tool setter; Active*Tool and ActiveToolColor can still be changed while
        /// it is false.
        /// </summary>
        public bool CanChangeTool
        {
            get => _canChangeTool;
            set => Notifier.SetProperty(ref _canChangeTool, value, nameof(CanChangeTool));
        }

        /// <summary>
        /// Every Is*Selected property below reads Tool, and its setter accepts and discards the
        /// value, so the selection can change only through Tool. OnToolChanged raises their change
        /// notifications.
        /// </summary>
        public bool IsZoomToolSelected
        {
            get { return Tool == PresentationTool.Zoom; }
            set { /* Don't set, only used by UI */ }
        }

        public bool IsAnyZoomToolSelected
        {
            // CropZoom counts as part of the zoom family here, though IsZoomToolSelected is true
            // for Zoom alone.
            get { return Tool == PresentationTool.Zoom || Tool == PresentationTool.CropZoom; }
            set { /* Don't set, only used by UI */ }
        }

        public bool IsCalloutToolSelected
        {
            get { return Tool == PresentationTool.Callout; }
            set { /* Don't set, only used by UI */ }
        }

        public bool IsHighlightToolSelected
        {
            get { return Tool == PresentationTool.Highlight; }
            set { /* Don't set, only used by UI */ }
        }

        public bool IsAnyLineToolSelected
        {
            // Line family membership matches the three cases ActiveLineSettings distinguishes.
            get { return Tool.EqualsAny(PresentationTool.Freehand, PresentationTool.Arrow, PresentationTool.Line); }
            set { /* Don't set, only used by UI */ }
        }

        public bool IsAnyBlurToolSelected
        {
            // Focus and Obscure form the blur family; ActiveBlurTool remembers which one was last
            // chosen.
            get { return Tool == PresentationTool.Focus || Tool == PresentationTool.Obscure; }
            set { /* Don't set, only used by UI */ }
        }

        public bool IsAnyRectangleToolSelected
        {
            get { return Tool == PresentationTool.Rectangle || Tool == PresentationTool.FilledRectangle; }
            set { /* Don't set, only used by UI */ }
        }

        public bool IsAnyEllipseToolSelected
        {
            get { return Tool == PresentationTool.Ellipse || Tool == PresentationTool.FilledEllipse; }
            set { /* Don't set, only used by UI */ }
        }

        public bool IsAnyPolygonToolSelected
        {
            get { return Tool == PresentationTool.Polyline || Tool == PresentationTool.FilledPolygon; }
            set { /* Don't set, only used by UI */ }
        }

        public bool IsTextToolSelected
        {
            get { return Tool == PresentationTool.Text; }
            set { /* Don't set, only used by UI */ }
        }

        public bool IsRedactToolSelected
        {
            get { return Tool == PresentationTool.Redact; }
            set { /* Don't set, only used by UI */ }
        }

        public bool IsSelectToolSelected
        {
            get { return Tool == PresentationTool.Select; }
            set { /* Don't set, only used by UI */ }
        }

        public bool IsStampToolSelected
        {
            get { return Tool == PresentationTool.Stamp; }
            set { /* Don't set, only used by UI */ }
        }

        public bool IsMagnifierToolSelected
        {
            get { return Tool == PresentationTool.Magnifier; }
            set { /* Don't set, only used by UI */ }
        }

        public bool IsLaserPointerToolSelected
        {
            get { return Tool == PresentationTool.LaserPointer; }
            set { /* Don't set, only used by UI */ }
        }

        public bool IsSpotlightToolSelected
        {
            get { return Tool == PresentationTool.Spotlight; }
            set { /* Don't set, only used by UI */ }
        }

        /// <summary>
        /// Chooses by the remembered family tool, not by Tool, so it still points at the filled
        /// variant after switching to Select. Its notification is raised from the
        /// ActiveRectangleTool setter.
        /// </summary>
        public StrokedAnnotationSettings ActiveRectangleSettings =>
            ActiveRectangleTool == PresentationTool.FilledRectangle ? FilledRectangleSettings : RectangleSettings;

        public StrokedAnnotationSettings ActiveEllipseSettings =>
            ActiveEllipseTool == PresentationTool.FilledEllipse ? FilledEllipseSettings : EllipseSettings;

        public StrokedAnnotationSettings ActivePolygonSettings =>
            ActivePolygonTool == PresentationTool.FilledPolygon ? FilledPolygonSettings : PolygonSettings;

        /// <summary>
        /// Arrow and Freehand get their own objects, and any other value, Line included, falls back
        /// to LineSettings. The StrokedAnnotationSettings return type holds because
        /// LineAnnotationSettings converts to it.
        /// </summary>
        public StrokedAnnotationSettings ActiveLineSettings
        {
            get
            {
                switch (ActiveLineTool)
                {
                    case PresentationTool.Arrow:
                        return ArrowSettings;
                    case PresentationTool.Freehand:
                        return FreehandSettings;
                    default:
                        return LineSettings;
                }
            }
        }

        /// <summary>
        /// Last tool selected from the zoom tools family.
        /// </summary>
        public PresentationTool ActiveZoomTool
        {
            // Plain notifying property with no dependent settings object, unlike the rectangle,
            // ellipse, polygon and line families.
            get => _activeZoomTool;
            set => Notifier.SetProperty(ref _activeZoomTool, value, nameof(ActiveZoomTool));
        }

        /// <summary>
        /// Last tool selected from the rectangle tools family.
        /// </summary>
        public PresentationTool ActiveRectangleTool
        {
            get => _activeRectangleTool;
            set
            {
                // When the value changes, the dependent ActiveRectangleSettings is re-announced
                // too, so views bound to it swap objects.
                PresentationTool oldTool;
                if (!Notifier.SetProperty(ref _activeRectangleTool, value, out oldTool, nameof(ActiveRectangleTool)))
                    return;

                OnPropertyChanged(nameof(ActiveRectangleSettings));
                OnPropertyChanged(nameof(ActiveRectangleTool));
            }
        }

        /// <summary>
        /// Last tool selected from the ellipse tools family.
        /// </summary>
        public PresentationTool ActiveEllipseTool
        {
            get => _activeEllipseTool;
            set
            {
                // Same pattern as ActiveRectangleTool: a real change re-announces
                // ActiveEllipseSettings as well.
                PresentationTool oldTool;
                if (!Notifier.SetProperty(ref _activeEllipseTool, value, out oldTool, nameof(ActiveEllipseTool)))
                    return;

                OnPropertyChanged(nameof(ActiveEllipseSettings));
                OnPropertyChanged(nameof(ActiveEllipseTool));
            }
        }

        /// <summary>
        /// Last tool selected from the polygon tools family.
        /// </summary>
        public PresentationTool ActivePolygonTool
        {
            get => _activePolygonTool;
            set
            {
                // A real change also re-announces ActivePolygonSettings, which picks
                // FilledPolygonSettings only for FilledPolygon.
                PresentationTool oldTool;
                if (!Notifier.SetProperty(ref _activePolygonTool, value, out oldTool, nameof(ActivePolygonTool)))
                    return;

                OnPropertyChanged(nameof(ActivePolygonSettings));
                OnPropertyChanged(nameof(ActivePolygonTool));
            }
        }

        /// <summary>
        /// Last tool selected from the line tools family.
        /// </summary>
        public PresentationTool ActiveLineTool
        {
            get => _activeLineTool;
            set
            {
                // A real change also re-announces ActiveLineSettings, which switches among
                // ArrowSettings, FreehandSettings and LineSettings.
                PresentationTool oldTool;
                if (!Notifier.SetProperty(ref _activeLineTool, value, out oldTool, nameof(ActiveLineTool)))
                    return;

                OnPropertyChanged(nameof(ActiveLineSettings));
                OnPropertyChanged(nameof(ActiveLineTool));
            }
        }

        /// <summary>
        /// Last tool selected from the blur tools family.
        /// </summary>
        public PresentationTool ActiveBlurTool
        {
            get => _activeBlurTool;
            // Written by OnToolChanged when Focus or Obscure is selected, and read by
            // HandleBlurChanged to pick the tool to return to.
            set => Notifier.SetProperty(ref _activeBlurTool, value, nameof(ActiveBlurTool));
        }

        /// <summary>
        /// The color of the active tool, if applicable.
        /// </summary>
        public Color? ActiveToolColor
        {
            // Most tools report their settings' PredominantColor, Redact reports its FillColor and
            // LaserPointer its Color. Select, Callout, Zoom and every other unlisted tool yield
            // null.
            get
            {
                switch (Tool)
                {
                    case PresentationTool.Freehand: return FreehandSettings.PredominantColor;
                    case PresentationTool.Line: return LineSettings.PredominantColor;
                    case PresentationTool.Arrow: return ArrowSettings.PredominantColor;
                    case PresentationTool.Highlight: return HighlightSettings.PredominantColor;
                    case PresentationTool.Rectangle: return RectangleSettings.PredominantColor;
                    case PresentationTool.FilledRectangle: return FilledRectangleSettings.PredominantColor;
                    case PresentationTool.Ellipse: return EllipseSettings.PredominantColor;
                    case PresentationTool.FilledEllipse: return FilledEllipseSettings.PredominantColor;
                    case PresentationTool.Polyline: return PolygonSettings.PredominantColor;
                    case PresentationTool.FilledPolygon: return FilledPolygonSettings.PredominantColor;
                    case PresentationTool.Text: return TextSettings.PredominantColor;
                    case PresentationTool.Stamp: return StampSettings.PredominantColor;
                    case PresentationTool.Redact: return RedactSettings.FillColor;
                    case PresentationTool.LaserPointer: return LaserPointerSettings.Color;
                    default: return null;
                }
            }
            // Writes to the same property the getter reads for the current Tool, so a value
            // written for Rectangle reads back through RectangleSettings. Null is rejected with
            // ArgumentNullException before the switch.
            set
            {
                if (value == null) throw new ArgumentNullException(nameof(ActiveToolColor));
                Color val = value.Value;

                switch (Tool)
                {
                    case PresentationTool.Freehand:
                        FreehandSettings.PredominantColor = val;
                        break;
                    case PresentationTool.Line:
                        LineSettings.PredominantColor = val;
                        break;
                    case PresentationTool.Arrow:
                        ArrowSettings.PredominantColor = val;
                        break;
                    case PresentationTool.Highlight:
                        HighlightSettings.PredominantColor = val;
                        break;
                    case PresentationTool.Rectangle:
                        RectangleSettings.PredominantColor = val;
                        break;
                    case PresentationTool.FilledRectangle:
                        FilledRectangleSettings.PredominantColor = val;
                        break;
                    case PresentationTool.Ellipse:
                        EllipseSettings.PredominantColor = val;
                        break;
                    case PresentationTool.FilledEllipse:
                        FilledEllipseSettings.PredominantColor = val;
                        break;
                    case PresentationTool.Polyline:
                        PolygonSettings.PredominantColor = val;
                        break;
                    case PresentationTool.FilledPolygon:
                        FilledPolygonSettings.PredominantColor = val;
                        break;
                    case PresentationTool.Text:
                        TextSettings.PredominantColor = val;
                        break;
                    case PresentationTool.Stamp:
                        StampSettings.PredominantColor = val;
                        break;
                    case PresentationTool.Redact:
                        RedactSettings.FillColor = val;
                        break;
                    case PresentationTool.LaserPointer:
                        LaserPointerSettings.Color = val;
                        break;
                    // A tool without a colour ignores the assignment and raises no notification.
                    default:
                        return;
                }

                // The change is announced 200 ms later from a thread-pool task that nothing
                // awaits, so PropertyChanged for ActiveToolColor arrives off the caller's thread,
                // unlike the OnColorChanged toggle.
                Task.Run(async () =>
                        {
                            await Task.Delay(200);
                            OnPropertyChanged(nameof(ActiveToolColor));
                        });
            }
        }

        /// <summary>
        /// Last drawing tool selected.
        /// </summary>
        public PresentationTool MostRecentDrawingTool
        {
            // Updated by OnToolChanged only for the nine tools in IsDrawingTool, so picking Select
            // or Text leaves the last shape or line tool here.
            get => _mostRecentDrawTool;
            set => Notifier.SetProperty(ref _mostRecentDrawTool, value, nameof(MostRecentDrawingTool));
        }

        #endregion
    }
}
