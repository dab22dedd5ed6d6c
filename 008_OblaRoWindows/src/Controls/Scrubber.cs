/*
 * Turns a WPF Slider into a time scrubber whose Value is measured in seconds and whose width spans
 * the visible window in ViewRange. The ViewRange callback sets Minimum and Maximum to that window.
 * CurrentTime and Value feed each other through property callbacks, and a 0.001 s tolerance stops
 * them bouncing back and forth. The thumb is collapsed whenever the position falls outside the
 * view or its limits. OnRender paints the active-range background on the control and redraws a
 * template overlay with a zero line, tick labels, out-of-range shading and range borders. Hovering
 * sets PreviewTime, which moves a seek marker, and dragging with the right button pans ViewRange.
 */
#nullable enable

namespace OblaRo.Windows.Controls;

using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using OblaRo.Drawing;
using OblaRo.Extensions;
using OblaRo.Settings;
using OblaRo.Windows.Extensions;
using Brush = System.Windows.Media.Brush;
using Canvas = System.Windows.Controls.Canvas;
using Color = System.Windows.Media.Color;
using SolidColorBrush = System.Windows.Media.SolidColorBrush;
using OblaRo.Controls;
using OblaRo.Logging;

/// <summary>
/// The template has to supply a PART_Track; PART_PreviewPosition (a Grid placed with Canvas.Left)
/// and PART_Overlay (a VisualElement that hosts a DrawingVisual) are optional.
/// </summary>
public class Scrubber : System.Windows.Controls.Slider {
    /// <summary>
    /// The default is TimeRange.Empty. Each change re-derives Minimum and Maximum and decides
    /// whether the thumb is shown.
    /// </summary>
    public static readonly DependencyProperty ViewRangeProperty = DependencyProperty.Register(nameof(ViewRange), typeof(TimeRange), typeof(Scrubber), new FrameworkPropertyMetadata(TimeRange.Empty, FrameworkPropertyMetadataOptions.AffectsRender, HandleViewRangeChanged));

    /// <summary>
    /// The default spans zero to TimeSpan.MaxValue, so every time counts as active until a range is
    /// set.
    /// </summary>
    public static readonly DependencyProperty ActiveRangeProperty = DependencyProperty.Register(nameof(ActiveRange), typeof(TimeRange), typeof(Scrubber), new FrameworkPropertyMetadata(new TimeRange(TimeSpan.Zero, TimeSpan.MaxValue), FrameworkPropertyMetadataOptions.AffectsRender));

    public static readonly DependencyProperty TotalRangeProperty = DependencyProperty.Register(nameof(TotalRange), typeof(TimeRange), typeof(Scrubber), new FrameworkPropertyMetadata(new TimeRange(TimeSpan.Zero, TimeSpan.MaxValue), FrameworkPropertyMetadataOptions.AffectsRender));

    /// <summary>
    /// The change callback copies the time into Value, which is in seconds, and sets thumb
    /// visibility.
    /// </summary>
    public static readonly DependencyProperty CurrentTimeProperty = DependencyProperty.Register(nameof(CurrentTime), typeof(TimeSpan), typeof(Scrubber), new UIPropertyMetadata(TimeSpan.Zero, HandleCurrentTimeChanged));

    public static readonly DependencyProperty MediaOffsetProperty = DependencyProperty.Register(nameof(MediaOffset), typeof(TimeSpan), typeof(Scrubber), new UIPropertyMetadata(TimeSpan.Zero));

    /// <summary>
    /// A null value clears the seek marker; any other value places the marker and sets
    /// HasPreviewTime.
    /// </summary>
    public static readonly DependencyProperty PreviewTimeProperty = DependencyProperty.Register(nameof(PreviewTime), typeof(TimeSpan?), typeof(Scrubber), new UIPropertyMetadata(null, HandlePreviewTimeChanged));

    /// <summary>
    /// Only the PreviewTime callback, mouse leave, thumb drag start and pan start write this flag.
    /// </summary>
    public static readonly DependencyProperty HasPreviewTimeProperty = DependencyProperty.Register(nameof(HasPreviewTime), typeof(Boolean), typeof(Scrubber), new UIPropertyMetadata(false));

    /// <summary>
    /// When true, OnValueChanged also clamps to ActiveRange, and CurrentTime values outside
    /// ActiveRange collapse the thumb.
    /// </summary>
    public static readonly DependencyProperty IsPositionConstrainedToActiveRangeProperty = DependencyProperty.Register(nameof(IsPositionConstrainedToActiveRange), typeof(Boolean), typeof(Scrubber), new UIPropertyMetadata(false));

    public Scrubber() { }

    /// <summary>
    /// Caches the base Slider's private auto tooltip once reflection has found it.
    /// </summary>
    private ToolTip? _autoToolTip;
    private DrawingVisual? m_overlay;
    private Grid? m_seekMarker;
    private Thumb? m_thumb;
    /// <summary>
    /// Set by any left press on the control, not only on the thumb, and cleared on release or when
    /// the thumb loses capture. Only while it is set does OnValueChanged write CurrentTime.
    /// </summary>
    private Boolean m_isDownOnThumb;
    /// <summary>
    /// True for the duration of a right-button pan, so that hover previews are suppressed.
    /// </summary>
    private Boolean _isPanning;

    /// <summary>
    /// Each row is {tick interval ms, ms-per-inch threshold}, ordered coarsest first;
    /// GetTickIntervalMs takes the first row whose threshold is below the current scale. Example:
    /// 60 s over 960 px is 10 inches, or 6000 ms per inch. Every threshold down to 7500 fails, 5000
    /// passes, so ticks fall every 10000 ms.
    /// </summary>
    private static readonly Double[][] _tickIntervals = {
        new [] { 6000000d, 3000000d },
        new [] { 3000000d, 1500000d },
        new [] { 1800000d, 900000d },
        new [] { 900000d, 450000d },
        new [] { 600000d, 300000d },
        new [] { 300000d, 150000d },
        new [] { 180000d, 90000d },
        new [] { 90000d, 45000d },
        new [] { 60000d, 30000d },
        new [] { 30000d, 15000d },
        new [] { 15000d, 7500d },
        new [] { 10000d, 5000d },
        new [] { 5000d, 2500d },
        new [] { 3000d, 1500d },
        new [] { 2000d, 1000d },
        new [] { 1000d, 500d },
        new [] { 500d, 250d },
        new [] { 250d, 125d },
        new [] { 100d, 50d },
        new [] { 50d, 25d },
};

public TimeRange TotalRange {
    get => (TimeRange)this.GetValue(TotalRangeProperty);
    set => this.SetValue(TotalRangeProperty, value);
}

public TimeRange ActiveRange {
    get => (TimeRange)this.GetValue(ActiveRangeProperty);
    set => this.SetValue(ActiveRangeProperty, value);
}

public TimeRange ViewRange {
    get => (TimeRange)this.GetValue(ViewRangeProperty);
    set => this.SetValue(ViewRangeProperty, value);
}

public TimeSpan MediaOffset {
    get => (TimeSpan)this.GetValue(MediaOffsetProperty);
    set => this.SetValue(MediaOffsetProperty, value);
}

public TimeSpan CurrentTime {
    get => (TimeSpan)this.GetValue(CurrentTimeProperty);
    set => this.SetValue(CurrentTimeProperty, value);
}

public TimeSpan? PreviewTime {
    get => (TimeSpan?)this.GetValue(PreviewTimeProperty);
    set => this.SetValue(PreviewTimeProperty, value);
}

public Boolean HasPreviewTime {
    get => (Boolean)this.GetValue(HasPreviewTimeProperty);
    set => this.SetValue(HasPreviewTimeProperty, value);
}

public Boolean IsPositionConstrainedToActiveRange {
	get => (Boolean)this.GetValue(IsPositionConstrainedToActiveRangeProperty);
	set => this.SetValue(IsPositionConstrainedToActiveRangeProperty, value);
}

public static readonly DependencyProperty RangeBackgroundProperty = DependencyProperty.Register(nameof(RangeBackground), typeof(Brush), typeof(Scrubber), new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.AffectsRender));

public Brush? RangeBackground {
    get => (Brush?)this.GetValue(RangeBackgroundProperty);
    set => this.SetValue(RangeBackgroundProperty, value);
}

public static readonly DependencyProperty OutOfRangeForegroundProperty = DependencyProperty.Register(nameof(OutOfRangeForeground), typeof(Brush), typeof(Scrubber), new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.AffectsRender));

public Brush? OutOfRangeForeground {
    get => (Brush?)this.GetValue(OutOfRangeForegroundProperty);
    set => this.SetValue(OutOfRangeForegroundProperty, value);
}

public static readonly DependencyProperty RangeBorderThicknessProperty = DependencyProperty.Register(nameof(RangeBorderThickness), typeof(Thickness), typeof(Scrubber), new FrameworkPropertyMetadata(default(Thickness), FrameworkPropertyMetadataOptions.AffectsRender));

public Thickness RangeBorderThickness {
    get => (Thickness)this.GetValue(RangeBorderThicknessProperty);
    set => this.SetValue(RangeBorderThicknessProperty, value);
}

public static readonly DependencyProperty RangeBorderBrushProperty = DependencyProperty.Register(nameof(RangeBorderBrush), typeof(Brush), typeof(Scrubber), new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.AffectsRender));

public Brush? RangeBorderBrush {
    get => (Brush?)this.GetValue(RangeBorderBrushProperty);
    set => this.SetValue(RangeBorderBrushProperty, value);
}

public static readonly DependencyProperty WaveformSourceProperty = DependencyProperty.Register(nameof(WaveformSource), typeof(String), typeof(Scrubber), new UIPropertyMetadata(null));

public static readonly DependencyProperty WaveformEffectProperty = DependencyProperty.Register(nameof(WaveformEffect), typeof(Effect), typeof(Scrubber), new UIPropertyMetadata(null));

public static readonly DependencyProperty WaveformRendererProperty = DependencyProperty.Register(nameof(WaveformRenderer), typeof(IWaveformBitmapRenderer), typeof(Scrubber), new UIPropertyMetadata(null));

public static readonly DependencyProperty WaveformSettingsProperty = DependencyProperty.Register(nameof(WaveformSettings), typeof(WaveformSettings), typeof(Scrubber), new UIPropertyMetadata(null));

public IWaveformBitmapRenderer? WaveformRenderer {
    get => (IWaveformBitmapRenderer?)this.GetValue(WaveformRendererProperty);
    set => this.SetValue(WaveformRendererProperty, value);
}

public WaveformSettings? WaveformSettings {
    get => (WaveformSettings?)this.GetValue(WaveformSettingsProperty);
    set => this.SetValue(WaveformSettingsProperty, value);
}

public String? WaveformSource {
    get => (String?)this.GetValue(WaveformSourceProperty);
    set => this.SetValue(WaveformSourceProperty, value);
}

public Effect? WaveformEffect {
    get => (Effect?)this.GetValue(WaveformEffectProperty);
    set => this.SetValue(WaveformEffectProperty, value);
}

/// <summary>
/// Slider keeps its auto tooltip in a private field, so it is read by reflection. While the field
/// is still null, the lookup repeats on each access until a tooltip exists.
/// </summary>
private ToolTip? AutoToolTip {
    get {
        if (_autoToolTip == null) {
            System.Reflection.FieldInfo staticField = typeof(Slider).GetField("_autoToolTip", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic) !;
            _autoToolTip = staticField.GetValue(this) as ToolTip;
        }
        return _autoToolTip;
    }
}

/// <summary>
/// Handlers are detached from the previous thumb first, so reapplying the template never leaves a
/// thumb subscribed twice.
/// </summary>
public override void OnApplyTemplate() {
    base.OnApplyTemplate();
    if (m_thumb != null) {
        m_thumb.DragStarted -= HandleThumbDragStarted;
        m_thumb.DragDelta -= HandleThumbDragDelta;
        m_thumb.MouseMove -= HandleThumbMouseMove;
        m_thumb.MouseEnter -= HandleThumbMouseEnter;
        m_thumb.LostMouseCapture -= HandleThumbLostMouseCapture;
    }
    // The null-forgiving cast means a template without PART_Track throws here.
    m_thumb = (GetTemplateChild("PART_Track") as Track) !.Thumb;
    m_seekMarker = GetTemplateChild("PART_PreviewPosition") as Grid;
    if (m_thumb != null) {
        m_thumb.DragDelta += HandleThumbDragDelta;
        m_thumb.DragStarted += HandleThumbDragStarted;
        m_thumb.MouseMove += HandleThumbMouseMove;
        m_thumb.MouseEnter += HandleThumbMouseEnter;
        m_thumb.LostMouseCapture += HandleThumbLostMouseCapture;
    }
    // Reuses a DrawingVisual already hosted in the overlay, or installs a new one. OnRender
    // redraws this single visual on every pass.
    VisualElement? overlayHost = GetTemplateChild("PART_Overlay") as VisualElement;
    if (overlayHost != null) {
        m_overlay = overlayHost.Child as DrawingVisual;
        if (m_overlay == null) {
            m_overlay = new DrawingVisual();
            overlayHost.Child = m_overlay;
        }
    }
}

/// <summary>
/// The base runs first so its tooltip exists, then the content is replaced with the formatted
/// CurrentTime.
/// </summary>
protected override void OnThumbDragStarted(DragStartedEventArgs e) {
    base.OnThumbDragStarted(e);
    FormatAutoToolTipContent();
}

protected override void OnThumbDragDelta(DragDeltaEventArgs e) {
    base.OnThumbDragDelta(e);
    FormatAutoToolTipContent();
}

/// <summary>
/// The null-forgiving thumb access assumes the template has been applied. Hover previews are
/// skipped while the thumb is dragged or the view is panned.
/// </summary>
protected override void OnMouseMove(MouseEventArgs e) {
    base.OnMouseMove(e);
    if (!m_thumb!.IsDragging && !_isPanning) {
        Point point = e.GetPosition(this);
        SetPreviewValueFromX(point.X);
    }
}

/// <summary>
/// Hides the marker but leaves PreviewTime as it was.
/// </summary>
protected override void OnMouseLeave(MouseEventArgs e) {
    base.OnMouseLeave(e);
    HasPreviewTime = false;
}

/// <summary>
/// The pan task is not awaited; HandleFaulted takes care of any failure under the UI log aspect.
/// </summary>
protected override void OnMouseRightButtonDown(MouseButtonEventArgs e) {
    base.OnMouseRightButtonDown(e);
    BeginPan(e.GetPosition(this).X).HandleFaulted(LogAspect.UI);
}

/// <summary>
/// The flag is raised before the base handler runs, so any value change the base makes during this
/// press is treated as user-driven in OnValueChanged.
/// </summary>
protected override void OnPreviewMouseLeftButtonDown(MouseButtonEventArgs e) {
    m_isDownOnThumb = true;
    base.OnPreviewMouseLeftButtonDown(e);
}
protected override void OnPreviewMouseLeftButtonUp(MouseButtonEventArgs e) {
    m_isDownOnThumb = false;
    base.OnPreviewMouseLeftButtonUp(e);
}

/// <summary>
/// Clamps the new value, first to TotalRange and then, when required, to ActiveRange, after
/// converting it to Single seconds. The thumb is shown only when the clamped time lies strictly
/// inside the view and clamping did not move it by more than 0.001 s. Example: TotalRange 0–100 s
/// and a new value of 150 give valueSeconds 100, so constrained is true and the thumb collapses.
/// </summary>
protected override void OnValueChanged(Double oldValue, Double newValue) {
    base.OnValueChanged(oldValue, newValue);
    TimeRange view = ViewRange;
    TimeRange total = TotalRange;
    TimeRange active = ActiveRange;
    Single valueSeconds = (Single)newValue;
    valueSeconds = valueSeconds.Constrain((Single)total.Begin.TotalSeconds, (Single)total.End.TotalSeconds);
    if (IsPositionConstrainedToActiveRange) {
        valueSeconds = valueSeconds.Constrain((Single)active.Begin.TotalSeconds, (Single)active.End.TotalSeconds);
    }
    Boolean constrained = Math.Abs(newValue - valueSeconds) > 0.001;
    TimeSpan valueRaw = TimeSpan.FromSeconds(valueSeconds);
    Boolean thumbShouldBeVisible = view.Begin != valueRaw && view.End != valueRaw && view.Contains(valueRaw);
    SetThumbVisible(thumbShouldBeVisible && !constrained);
    // For a user-driven change, the clamped time is written back. Assigning Value re-enters this
    // method with an already clamped value, so that second pass finds nothing to constrain.
    if (thumbShouldBeVisible && m_isDownOnThumb) {
        CurrentTime = valueRaw;
        Value = valueSeconds;
    }
}

/// <summary>
/// The active ∩ view span becomes pixel x and width w. Example: view 10–30 s, active 15–40 s, width
/// 400 gives begin 15 and end 30, so x = 5/20·400 = 100 and w = 400 − 100 = 300.
/// </summary>
protected override void OnRender(DrawingContext drawingContext) {
    base.OnRender(drawingContext);
    Double actual_width = ActualWidth;
    Double actual_height = ActualHeight;
    if (actual_width <= 0 || actual_height <= 0) {
        return;
    }
    TimeRange active = ActiveRange;
    TimeRange view = ViewRange;
    Double begin = Math.Max(active.Begin.TotalSeconds, view.Begin.TotalSeconds);
    Double end = Math.Min(active.End.TotalSeconds, view.End.TotalSeconds);
    Double duration = view.Duration.TotalSeconds;
    Double x = (begin - view.Begin.TotalSeconds) / duration * actual_width;
    Double w = ((end - view.Begin.TotalSeconds) / duration * actual_width) - x;
    // With no overlap, end falls before begin and the width would be negative, so it is floored at
    // zero.
    w = Math.Max(0, w);
    Rect inRange = new (x, 0, w, actual_height);
    Brush? inRangeBackground = RangeBackground;
    if (inRangeBackground != null) {
        // OnRender output sits beneath the template's visual children, so this fill stays behind
        // the track and thumb.
        drawingContext.DrawRectangle(inRangeBackground, null, inRange);
    }
    // Without an overlay host, only the background is drawn.
    if (m_overlay == null) {
        return;
    }
    using DrawingContext context = m_overlay.RenderOpen();
    Double leftOutOfRangeW = x;
    Double rightOutOfRangeW = actual_width - (x + w);
    Boolean leftOutOfRange = leftOutOfRangeW > 0;
    Boolean rightOutOfRange = rightOutOfRangeW > 0;
    Rect leftOutOfRangeRect = leftOutOfRange ? new Rect(0, 0, leftOutOfRangeW, actual_height) : Rect.Empty;
    Rect rightOutOfRangeRect = rightOutOfRange ? new Rect(x + w, 0, rightOutOfRangeW, actual_height) : Rect.Empty;
    WaveformSettings? waveformSettings = WaveformSettings;
    // The zero line covers only the in-range span, at half height.
    if (waveformSettings?.ShowZeroLine ?? false) {
        Pen? pen = waveformSettings.ZeroLine.ToWpfPen();
        if (pen != null) {
            Point start = new Point(x, actual_height / 2);
            Point end2 = new Point(x + w, actual_height / 2);
            context.DrawLine(pen, start, end2);
        }
    }
    // Ticks are drawn only when the settings supply a tick line that converts to a pen.
    Pen? tickLinePen = WaveformSettings?.TickLine?.ToWpfPen();
    if (tickLinePen != null) {
        // Scale is measured in milliseconds per inch at 96 DIPs per inch. FormatTickLabel receives
        // this scale, so its finer formats apply when less than 1000 ms spans an inch.
        Double msPerInch = view.Duration.TotalMilliseconds / (actual_width / 96); // 96dpi
        Double tick_interval = GetTickIntervalMs(msPerInch);
        TextStyle textStyle = new TextStyle() { FontSize = 11 };
        // Ticks are counted from zero, so labels land on whole multiples of the interval; only
        // those within the view are drawn.
        for (Double ms = 0; ms < active.End.TotalMilliseconds; ms += tick_interval) {
            if (ms >= view.Begin.TotalMilliseconds && ms <= view.End.TotalMilliseconds) {
                // ms/1000 converts to seconds, to match duration. Example: view 10–30 s, width
                // 400, tick at 20000 ms gives (10000/20/1000)·400 = 200.
                Double tickX = ((ms - view.Begin.TotalMilliseconds) / duration / 1000) * actual_width;
                Point start = new Point(tickX, 0);
                Point end2 = new Point(tickX, actual_height);
                context.DrawLine(tickLinePen, start, end2);

                FormattedText formattedText = FormatText(textStyle, FormatTickLabel(TimeSpan.FromMilliseconds(ms), msPerInch), new SolidColorBrush(Color.FromArgb(0x77, 0xFF, 0xFF, 0xFF)), 1);
                // The label sits 2 px right of its tick and 12 px above the bottom edge.
                Point p = new Point(tickX + 2, actual_height - 12);
                context.DrawText(formattedText, p);
            }
        }
    }
    // Shading is drawn after the ticks, so it dims them outside the active range.
    Brush? outOfRangeBackground = OutOfRangeForeground;
    if (outOfRangeBackground != null) {
        if (leftOutOfRange) {
            context.DrawRectangle(outOfRangeBackground, null, leftOutOfRangeRect);
        }
        if (rightOutOfRange) {
            context.DrawRectangle(outOfRangeBackground, null, rightOutOfRangeRect);
        }
    }
    Thickness rangeBorderThickness = RangeBorderThickness;
    Brush? rangeBorderBrush = RangeBorderBrush;
    // Side borders need their active edge inside the view; top and bottom need only some overlap.
    Boolean beginBorderVisible = rangeBorderThickness.Left > 0 && view.Contains(active.Begin);
    Boolean endBorderVisible = rangeBorderThickness.Right > 0 && view.Contains(active.End);
    Boolean topBorderVisible = rangeBorderThickness.Top > 0 && view.Overlaps(active);
    Boolean bottomBorderVisible = rangeBorderThickness.Bottom > 0 && view.Overlaps(active);
    Boolean anyBordersVisible = beginBorderVisible || endBorderVisible || topBorderVisible || bottomBorderVisible;
    // A disabled control draws no borders.
    if (IsEnabled && anyBordersVisible && rangeBorderBrush != null) {
        Brush borderShadowBackground = new SolidColorBrush(Color.FromArgb(0x88, 0, 0, 0)); 
        if (beginBorderVisible) {
            // x + L/2 − L equals x − L/2, which centres the begin border on the range edge. The
            // shadow is 2 px wider on each side and is drawn first, underneath.
            Rect beginBorderRect = new Rect((x + (rangeBorderThickness.Left / 2)) - rangeBorderThickness.Left, 0, rangeBorderThickness.Left, actual_height);
            Rect beginBorderShadowRect = new Rect(beginBorderRect.X - 2, beginBorderRect.Top, beginBorderRect.Width + 4, beginBorderRect.Height);
            context.DrawRectangle(borderShadowBackground, null, beginBorderShadowRect);
            context.DrawRectangle(rangeBorderBrush, null, beginBorderRect);
        }
        if (endBorderVisible) {
            Rect endBorderRect = new Rect(((x + w) - (rangeBorderThickness.Right / 2)), 0, rangeBorderThickness.Right, actual_height);
            Rect endBorderShadowRect = new Rect(endBorderRect.X - 2, endBorderRect.Top, endBorderRect.Width + 4, endBorderRect.Height);
            context.DrawRectangle(borderShadowBackground, null, endBorderShadowRect);
            context.DrawRectangle(rangeBorderBrush, null, endBorderRect);
        }
        if (topBorderVisible) {
            Double topBorderX = x;
            Double topBorderW = w;
            // Top and bottom borders are shortened by half of each visible side border, so they
            // run between the side borders. Example: L = R = 4, x = 100, w = 300 gives a begin
            // border at 98–102, a top at 102–398 and an end border at 398–402.
            if (beginBorderVisible) {
                topBorderX += rangeBorderThickness.Left / 2;
                topBorderW -= rangeBorderThickness.Left / 2;
            }
            if (endBorderVisible) {
                topBorderW -= rangeBorderThickness.Right / 2;
            }
            Rect topBorderRect = new Rect(topBorderX, 0, topBorderW, rangeBorderThickness.Top);
            context.DrawRectangle(rangeBorderBrush, null, topBorderRect);
        }
        if (bottomBorderVisible) {
            Double bottomBorderX = x;
            Double bottomBorderW = w;
            if (beginBorderVisible) {
                bottomBorderX += rangeBorderThickness.Left / 2;
                bottomBorderW -= rangeBorderThickness.Left / 2;
            }
            if (endBorderVisible) {
                bottomBorderW -= rangeBorderThickness.Right / 2;
            }
            Rect bottomBorderRect = new Rect(bottomBorderX, actual_height - rangeBorderThickness.Bottom, bottomBorderW, rangeBorderThickness.Bottom);
            context.DrawRectangle(rangeBorderBrush, null, bottomBorderRect);
        }
    }
}

/// <summary>
/// Lays out a tick label in the style's font.
/// </summary>
private static FormattedText FormatText(TextStyle style, String text, Brush brush, Double pixelsPerDip) {
    // An empty family falls back to the system message font and a non-positive size to 12. Style,
    // weight and stretch are always normal.
    TextFormat format = style.Format;
    Typeface typeface = new Typeface(string.IsNullOrEmpty(format.FontFamily) ? SystemFonts.MessageFontFamily : new FontFamily(format.FontFamily),
        FontStyles.Normal, FontWeights.Normal, FontStretches.Normal);
    return new FormattedText(text, System.Globalization.CultureInfo.CurrentCulture, FlowDirection.LeftToRight, typeface,
        format.FontSize > 0 ? format.FontSize : 12, brush, pixelsPerDip);
}

/// <summary>
/// Under one minute the label is in seconds: up to two decimals when under 10 s or on a fine scale,
/// otherwise whole seconds with group separators. Longer times use m:ss or h:mm:ss, and on a fine
/// scale they add hundredths with the trailing zero dropped. Example: 65.5 s gives "1:05" and ff
/// "50", which becomes "5", so the label is "1:05.5"; ff "00" becomes "0" and is omitted.
/// </summary>
private String FormatTickLabel(TimeSpan t, Double tickIntervalMs) {
    if (t.TotalMinutes < 1) {
        if (t.TotalSeconds < 10 || tickIntervalMs < 1000) {
            return t.TotalSeconds.ToString("0.##") + "s";
        } else {
            return t.TotalSeconds.ToString("N0") + "s";
        }
    } else {
        String prefix = t.TotalHours >= 1 ? t.ToString(@"h\:mm\:ss") : t.ToString(@"m\:ss");
        if (tickIntervalMs < 1000) {
            String ms = t.ToString(@"ff");
            if (ms.EndsWith("0")) {
                ms = ms.Substring(0, 1);
            }
            if (ms != "0") {
                prefix += "." + ms;
            }
        }
        return prefix;
    }
}

/// <summary>
/// When the scale is at or below every threshold (25 ms per inch or less), it falls back to the
/// finest interval, 50 ms.
/// </summary>
private Double GetTickIntervalMs(Double msPerInch) {
    foreach (Double[] tuple in _tickIntervals) {
        if (msPerInch > tuple[1]) {
            return tuple[0];
        }
    }
    return _tickIntervals.Last()[0];
}

private void FormatAutoToolTipContent() {
    ToolTip? autoToolTip = AutoToolTip;
    if (autoToolTip != null) {
        // The format shows CurrentTime in hours, minutes, seconds and hundredths.
        String content = String.Format(@"{0:hh\:mm\:ss\.ff}", CurrentTime);
        autoToolTip.Content = content;
    }
}

/// <summary>
/// Panning needs mouse capture; without it, nothing happens. The pan ends when the
/// TaskCompletionSource completes on a left or right release, on lost capture, or on a zero or NaN
/// width.
/// </summary>
private async Task BeginPan(Double fromX) {
    if (!CaptureMouse()) {
        return;
    }
    TaskCompletionSource<Boolean> tcs = new ();
    Boolean didMove = false;
    MouseEventHandler mouseMoveHandler = (s, m) => {
        Double x = m.GetPosition(this).X;
        Double dx = x - fromX;
        Double width = this.ActualWidth;
        if (Double.IsNaN(width) || width == 0d) {
            tcs.TrySetResult(false);
        }
        // Moves under one pixel are ignored and fromX stays put, so slow drags accumulate until
        // they reach a full pixel.
        if (Math.Abs(dx) < 1) {
            return;
        }
        fromX = x;
        didMove = true;
        Double delta = dx / width;
        TimeRange range = ViewRange;
        // The view shifts against the pointer in proportion to its own duration. Example: view
        // 0–60 s, width 600, drag right 100 px gives delta 1/6 and dts −10 s, so the view becomes
        // −10–50 s.
        TimeSpan dts = TimeSpan.FromSeconds(-range.Duration.TotalSeconds * delta);

        TimeRange nextRange = new TimeRange(range.Begin + dts, range.End + dts);
        ViewRange = nextRange;
    };
    MouseButtonEventHandler mouseUpHandler = (s, e) => {
        tcs.TrySetResult(didMove);
        // The release is marked handled only after a real drag, so a plain right click still
        // reaches other handlers.
        e.Handled = didMove;
    };
    MouseEventHandler lostCaptureHandler = (s, e) => {
        // Losing capture means the release may never arrive here, so the pan ends now.
        tcs.TrySetResult(didMove);
    };
    try {
        HasPreviewTime = false;
        _isPanning = true;
        MouseMove += mouseMoveHandler;
        MouseRightButtonUp += mouseUpHandler;
        MouseLeftButtonUp += mouseUpHandler;
        LostMouseCapture += lostCaptureHandler;
        // ConfigureAwait(true) keeps the finally block on the UI thread, where dependency
        // properties and events may be touched.
        await tcs.Task.ConfigureAwait(true);
    } finally {
        this.MouseMove -= mouseMoveHandler;
        MouseRightButtonUp -= mouseUpHandler;
        MouseLeftButtonUp -= mouseUpHandler;
        LostMouseCapture -= lostCaptureHandler;
        _isPanning = false;
    }
    // Capture is released only after the handlers are gone, so the LostMouseCapture raised here no
    // longer reaches the pan.
    ReleaseMouseCapture();
}

private void SetPreviewValueFromX(Double x) {
    Double width = ActualWidth;
    if (width == 0) return;
    Double ratio = x / width;
    // Maps x linearly over Minimum..Maximum. Example: width 400, range 10–30, x = 100 gives ratio
    // 0.25 and 15 s. Times outside TotalRange clear the preview.
    TimeSpan value = TimeSpan.FromSeconds(Minimum + (ratio * (Maximum - Minimum)));
    if (value >= TotalRange.Begin && value <= TotalRange.End) {
        PreviewTime = value;
    } else {
        PreviewTime = null;
    }
}

private void SetThumbVisible(Boolean visible) {
    if (m_thumb != null) {
        // Collapsed, not Hidden, so the thumb takes up no layout space while it is not shown.
        m_thumb.Visibility = visible ? Visibility.Visible : Visibility.Collapsed;
    }
}

private void HandleThumbDragDelta(Object sender, DragDeltaEventArgs e) {
    FormatAutoToolTipContent();
}

private void HandleThumbDragStarted(Object sender, DragStartedEventArgs e) {
    // Starting a drag replaces the hover preview.
    HasPreviewTime = false;
    FormatAutoToolTipContent();
}

/// <summary>
/// Keeps the hover preview working while the pointer is over the thumb, except during a drag.
/// </summary>
private void HandleThumbMouseMove(Object sender, MouseEventArgs e) {
    if (!m_thumb!.IsDragging) {
        Point pos = e.GetPosition(this);
        SetPreviewValueFromX(pos.X);
    }
}

private void HandleThumbMouseEnter(Object sender, MouseEventArgs e) {
    // When a press that began elsewhere on the control slides onto the thumb, a synthetic
    // left-button-down is raised on the thumb, so it starts dragging without a second click.
    if (e.LeftButton == MouseButtonState.Pressed && m_isDownOnThumb) {
        MouseButtonEventArgs ev = new MouseButtonEventArgs(e.MouseDevice, e.Timestamp, MouseButton.Left) { RoutedEvent = UIElement.MouseLeftButtonDownEvent };
        (sender as Thumb) !.RaiseEvent(ev);
    }
}

private void HandleThumbLostMouseCapture(Object sender, EventArgs e) {
    m_isDownOnThumb = false;
}

/// <summary>
/// Value is moved to CurrentTime before the new Minimum and Maximum are applied. The thumb shows
/// only when the new view contains CurrentTime.
/// </summary>
private static void HandleViewRangeChanged(DependencyObject sender, DependencyPropertyChangedEventArgs e) {
    Scrubber scrubber = (Scrubber)sender;
    TimeRange range = (TimeRange)e.NewValue;
    if (range.Contains(scrubber.CurrentTime)) {
        scrubber.Value = scrubber.CurrentTime.TotalSeconds;
        scrubber.SetThumbVisible(true);
    } else {
        scrubber.SetThumbVisible(false);
    }
    Double min = range.Begin.TotalSeconds;
    Double max = range.End.TotalSeconds;
    scrubber.Minimum = min;
    scrubber.Maximum = max;
}

private static void HandleCurrentTimeChanged(DependencyObject sender, DependencyPropertyChangedEventArgs e) {
    Scrubber scrubber = (Scrubber)sender;
    TimeSpan ts = (TimeSpan)e.NewValue;
    // The 0.001 s tolerance stops the loop between this callback and OnValueChanged, which writes
    // CurrentTime back.
    if (Math.Abs(scrubber.Value - ts.TotalSeconds) > 0.001) { // Setting Value triggers handler
        // A time outside the view, outside TotalRange, or outside ActiveRange while constrained
        // leaves Value unchanged and only collapses the thumb.
        if (scrubber.ViewRange.Contains(ts) && scrubber.TotalRange.Contains(ts) && (!scrubber.IsPositionConstrainedToActiveRange || scrubber.ActiveRange.Contains(ts))) {
            scrubber.Value = ts.TotalSeconds;
            scrubber.SetThumbVisible(true);
        } else {
            scrubber.SetThumbVisible(false);
        }
    }
}

private static void HandlePreviewTimeChanged(DependencyObject sender, DependencyPropertyChangedEventArgs e) {
    Scrubber scrubber = (Scrubber)sender;
    TimeSpan? previewTime = e.NewValue as TimeSpan?;
    Double seconds = previewTime?.TotalSeconds ?? Double.NaN;
    Double width = scrubber.ActualWidth;
    if (!Double.IsNaN(seconds) && width > 0) {
        // The same linear map as the slider. Example: range 10–30 s, width 400, preview 25 s gives
        // 15/20·400 = 300.
        Double x = ((seconds - scrubber.Minimum) / (scrubber.Maximum - scrubber.Minimum)) * width;
        // The null-forgiving marker access assumes PART_PreviewPosition was found. Canvas.Left
        // takes effect only if the marker's parent is a Canvas.
        Canvas.SetLeft(scrubber.m_seekMarker!, x);
        scrubber.HasPreviewTime = true;
    } else {
        scrubber.HasPreviewTime = false;
    }
}
}
