/*
 * Shows a window of transcript lines that scrolls in step with a timeline, with an optional
 * emphasized band over some of the rows. Each ScrollingTextRange in Ranges gets a
 * ScrollingTextRangeContainer in a normal text container. When emphasized lines are set, it also
 * gets a twin in an emphasized text container; both text containers sit in clipping containers
 * sized to LineCount rows. A property animation moves the normal text container's Y between key
 * frames built from each line's video start and stop times, and each Y change reruns UpdateParts.
 * UpdateParts sizes the clipping areas, mask, fills and shape, then UpdateText creates missing
 * containers, rebuilds key frames when containers changed, and attaches only the text drawings
 * near the visible window. Changes to Ranges run UpdateText directly, while shape, transform,
 * canvas binding and Y changes go through UpdateParts, which a flag under SyncLock keeps from
 * running re-entrantly.
 */
using OblaRo.Collections;
using OblaRo.Drawing.Animation;
using OblaRo.Drawing.Shapes;
using OblaRo.Extensions;
using OblaRo.Models;
using OblaRo.Settings;
using OblaRo.Spatial;
using OblaRo.Transcripts;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace OblaRo.Drawing;

public class ScrollingTextDrawing : DrawingContainer, ITimelineTarget, IHasTimeline
{
    // Backing fields
    private bool _isUpdatingParts;
    /// <summary>
    /// False until SyncTextContainers has matched containers to Ranges; only Ranges_ItemsChanged
    /// sets it back to false, so setting changes alone do not recreate existing containers.
    /// </summary>
    private bool _isRangesSynched;
    /// <summary>
    /// Range layout of the normal clipping container; its current width is the available text width
    /// read by UpdateParts and SyncTextContainers, and UpdateParts sets its bounds to LineCount
    /// rows tall.
    /// </summary>
    private RangeLayout TextClippingContainerLayout { get; } = new RangeLayout();
    /// <summary>
    /// Gets the same bounds as the normal clipping layout, so both layers share one area and the
    /// emphasized band comes only from its Mask.
    /// </summary>
    private RangeLayout EmphasizedTextClippingContainerLayout { get; } = new RangeLayout();
    /// <summary>
    /// Any change to this list runs UpdateText right away; an empty list makes UpdateParts and
    /// UpdateText return without work.
    /// </summary>
    public ObservableList<ScrollingTextRange> Ranges { get; } = [];
    public ScrollingTextSettings Settings { get; } = new();
    /// <summary>
    /// Multiplier on the measured natural line height wherever a row height is computed, e.g. 20 ×
    /// 1.5 gives 30-unit rows.
    /// </summary>
    private float LineSpacing => Settings.LineSpacing;



    // Subordinate drawings
    private CanvasDrawing<FilledStyle> TextClippingContainer { get; }
    private CanvasDrawing<FilledStyle> EmphasizedTextClippingContainer { get; }
    private FilledStyle BackgroundStyle { get; }
    private FilledStyle EmphasizedBackgroundStyle { get; }

    // Animations
    private IPropertyAnimation<PositionedLayout, IBoxed<float>> ScrollAnimation { get; }

    // Properties used to calculate text layout and container dimensions
    private TextMetrics LineMetrics { get; set; }
    /// <summary>
    /// Width of the digit 8 in the text format; zero means not measured yet, and page-number widths
    /// are digit counts times this value.
    /// </summary>
    private float DigitWidth { get; set; }
    /// <summary>
    /// Width of a colon in the text format; zero means not measured yet.
    /// </summary>
    private float PageLineSeparatorWidth { get; set; }
    /// <summary>
    /// A nonzero value makes GetLineMetrics return it as is instead of measuring the longest lines.
    /// </summary>
    private float MaxLineWidth { get; set; }


    /// <summary>
    /// Settings get their defaults before anything reads them. Each layer is a clipping container
    /// holding a ScrollingTextContainer; the emphasized layer has the higher ZIndex and starts
    /// hidden until UpdateParts finds EmphasizedLineCount above zero.
    /// </summary>
    public ScrollingTextDrawing(ICanvasContext canvasContext)
        : base(canvasContext)
    {
        // Initialize settings
        Settings.SetDefaults();

        // Initialize canvas drawing properties
        CanUserPan = false;
        CanUserDrag = false;

        // Initialize text clipping container and text container
        TextClippingContainer = new DrawingContainer(canvasContext)
        {
            ZIndex = 30,
            Layout = TextClippingContainerLayout
        };

        TextContainer = new ScrollingTextContainer(canvasContext);
        TextClippingContainer.Children.Add(TextContainer);
        Children.Add(TextClippingContainer);

        // Initialize the emphasized clipping container and text container
        EmphasizedTextClippingContainer = new DrawingContainer(canvasContext)
        {
            IsVisible = false,
            ZIndex = 40,
            Layout = EmphasizedTextClippingContainerLayout
        };

        EmphasizedTextContainer = new ScrollingTextContainer(canvasContext);
        EmphasizedTextClippingContainer.Children.Add(EmphasizedTextContainer);
        Children.Add(EmphasizedTextClippingContainer);

        // References to the containers' own styles, so UpdateParts can change their background
        // fills in place.
        BackgroundStyle = TextClippingContainer.Style;
        EmphasizedBackgroundStyle = EmphasizedTextClippingContainer.Style;

        // Setup animations
        ScrollAnimation = PropertyAnimation.Create<PositionedLayout, IBoxed<float>>(AnimatableProperty.PositionedLayoutY);
        // Only the normal text container is animated; the emphasized container follows it through
        // OnTextContainerLayoutChanged.
        ScrollAnimation.Target = TextContainer.Layout;

        // Register event handlers
        TextContainer.Layout.Changed += TextContainerLayout_Changed;
        RenderStateChanged += ScrollingText_RenderStateChanged;
        Ranges.ItemsChanged += Ranges_ItemsChanged;
    }

    public override Extent GetForegroundBounds()
    {
        // The whole layout area counts as foreground, whatever lines are drawn.
        return Transforms.LayoutBounds;
    }

    protected override void BindCanvas(Canvas canvas)
    {
        base.BindCanvas(canvas);
        // Layout work waits for a bound canvas; UpdateText needs Canvas.CanvasContext and returns
        // without it.
        UpdateParts();
    }

    protected override Layout CreateDefaultLayout()
    {
        return new RangeLayout();
    }

    public override CanvasDrawing CloneEmpty()
    {
        // A fresh drawing with default settings and no ranges; nothing from this instance is
        // copied.
        return new ScrollingTextDrawing(CanvasContext);
    }

    public TextMetrics GetLineMetrics(ICanvasContext canvasContext)
    {
        // Returns only the line metrics, but still measures and caches the digit and colon widths
        // and runs the longest-line measurement as a side effect.
        GetLineMetrics(canvasContext, out var lineMetrics, out _, out _, out _);
        return lineMetrics;
    }

    protected void GetLineMetrics(ICanvasContext canvasContext, out TextMetrics lineMetrics, out float digitWidth,
        out float pgLnSeparatorWidth, out float maxLineWidth)
    {
        var textStyle = Settings.TextStyle;

        // Start from cached values; each one is measured only when its cache is null or zero.
        lineMetrics = LineMetrics;
        digitWidth = DigitWidth;
        pgLnSeparatorWidth = PageLineSeparatorWidth;
        maxLineWidth = MaxLineWidth;

        const string baseline = "ABCDEFGHIJKLMNOPQRSTUVWXYZ-abcdefghijklmnopqrstuvwxyz-1234567890";
        // Line height comes from a sample of letters, hyphens and digits, measured once and cached
        // in LineMetrics.
        lineMetrics ??= canvasContext.MediaProvider.GetTextMetrics(baseline, textStyle.Format);
        LineMetrics = lineMetrics;

        float size;

        if (digitWidth == 0.0f)
        {
            const string digit = "8";
            var digitMetrics = canvasContext.MediaProvider.GetTextMetrics(digit, textStyle.Format);
            DigitWidth = size = digitMetrics.NaturalSize.Width;
            digitWidth = size;
        }

        if (pgLnSeparatorWidth == 0.0f)
        {
            const string pageNumberSeparatorStr = ":";
            var pageNumberLineMetrics =
                canvasContext.MediaProvider.GetTextMetrics(pageNumberSeparatorStr, textStyle.Format);
            PageLineSeparatorWidth = size = pageNumberLineMetrics.NaturalSize.Width;
            pgLnSeparatorWidth = size;
        }

        // A nonzero max width ends the method here.
        if (maxLineWidth != 0.0f) return;

        const int maxLines = 10;

        var lines = Ranges
            .SelectMany(r => r.Lines)
            .ToList();

        // Speaker outdent only counts when positive and at least one line has a speaker caption;
        // then caption lines are left out of the candidates and the outdent is added to every
        // measured width.
        var hasSpeakerCaptions = Settings.SpeakerOutdent > 0.0f &&
                                 lines.Any(l => l.HasSpeakerCaption());
        // Lines are ranked by the character count of page-line text plus prefixed text, and only
        // the top 10 are measured, so a line outside those 10 is never measured even if its glyphs
        // are wider.
        var longestLines = lines
            .Where(l => !hasSpeakerCaptions || !l.HasSpeakerCaption())
            .OrderByDescending(l => l.PageLine.ToString().Length + l.PrefixedText.Length)
            .Take(maxLines)
            .ToList();

        // Largest page is the last line's page of each range, 1 for an empty range and 1 with no
        // ranges; it sets how many digit slots page numbers are padded to.
        var docMaxPage = Ranges
            .Select(r => r.Lines.LastOrDefault()?.Page ?? 1)
            .DefaultIfEmpty(1)
            .Max();

        foreach (var line in longestLines)
        {
            size = canvasContext.MediaProvider.GetTextMetrics(line.PrefixedText, textStyle.Format).NaturalSize.Width;

            if (hasSpeakerCaptions)
                size += Settings.SpeakerOutdent;

            if (Settings.IncludePageLines)
            {
                // With page lines on, the width is the page number padded to the max page's digit
                // count, then the colon, two more digit widths, the gap and the text. Example: max
                // page 120, page 7, digit width 8: pageWidth 8, leadingSpaceWidth 24 − 8 = 16, so
                // the page part is 24 wide for any page.
                var widthOffset = 2.0f * digitWidth;
                var pageWidth = line.Page.CountDigits() * digitWidth;
                var leadingSpaceWidth = docMaxPage.CountDigits() * digitWidth - pageWidth;
                var _ = line.PageLine.ToString();
                var pageLineGapWidth = Settings.PageLineGapWidth;
                size = leadingSpaceWidth + pageWidth + pgLnSeparatorWidth + widthOffset + pageLineGapWidth + size;
            }

            // maxLineWidth ends as the largest of the measured widths.
            if (size > maxLineWidth)
                maxLineWidth = size;
        }
    }

    protected override void OnShapeChanging()
    {
        base.OnShapeChanging();
        // Shape changes rerun the layout so the clipping and text follow the new size.
        UpdateParts();
    }

    protected override void OnTransformChanged(LayoutTransformChanges changes)
    {
        UpdateParts();
        base.OnTransformChanged(changes);
    }

    /// <summary>
    /// Lays out both clipping layers for LineCount rows, sets the emphasized band mask, copies
    /// background fills, keeps Shape a rectangle over the layout bounds, and then calls UpdateText.
    /// A call made while another is in progress returns at once, which breaks the loop UpdateText →
    /// Y change → OnTextContainerLayoutChanged → UpdateParts.
    /// </summary>
    private void UpdateParts()
    {
        // Records whether this call set the busy flag, so the finally block clears only a flag
        // this call owns.
        var ownsUpdate = false;
        try
        {
            var canvasContext = CanvasContext;
            // With no context or no ranges there is nothing to lay out, and the flag stays
            // untouched.
            if (canvasContext == null || Ranges.Count == 0) return;

            using (var _ = TimedLocker.Lock(SyncLock))
            {
                // Checked and set under SyncLock so two threads cannot both enter; the lock is
                // released before the work starts.
                if (_isUpdatingParts) return;
                _isUpdatingParts = true;
                ownsUpdate = true;
            }

            using (TextContainer.Layout.BeginNotifySuspensionScope())
            {
                var _ = Settings.Padding;
                var textClippingContainerWidth = TextClippingContainerLayout.Range.FullSize.Width;
                // A zero clipping width ends the update; the finally block still clears the flag.
                if (textClippingContainerWidth == 0.0f) return;

                // Example: natural height 20 and LineSpacing 1.5 give rows of 30, and LineCount 5
                // gives a window 150 tall.
                var lineHeight = GetLineMetrics(canvasContext).NaturalLineHeight * LineSpacing;
                var lineCountHeight = lineHeight * Settings.LineCount;
                var emphasizedLineCountHeight = lineHeight * Settings.EmphasizedLineCount;

                if (emphasizedLineCountHeight > 0.0f)
                {
                    EmphasizedTextClippingContainer.IsVisible = true;

                    // The band starts half the leftover rows down. When LineCount and
                    // EmphasizedLineCount differ in parity, half a row is added for a single
                    // emphasized line and subtracted otherwise, so the band lands on whole rows.
                    // With rows of 20: LineCount 4 and 1 emphasized give 30 + 10 = 40, the third
                    // row; LineCount 5 and 2 emphasized give 30 − 10 = 20, rows two and three.
                    var emphasizedLinesTopOffset =
                        lineHeight * ((Settings.LineCount - Settings.EmphasizedLineCount) / 2.0f);

                    if (Settings.LineCount % 2 == 1 && Settings.EmphasizedLineCount % 2 == 0 || Settings.LineCount % 2 == 0 && Settings.EmphasizedLineCount % 2 == 1)
                    {
                        emphasizedLinesTopOffset +=
                            Settings.EmphasizedLineCount == 1 ? lineHeight / 2.0f : -lineHeight / 2.0f;
                    }

                    var extent =
                        new Extent(0.0f, emphasizedLinesTopOffset, textClippingContainerWidth,
                            emphasizedLineCountHeight);
                    var size = new Size(textClippingContainerWidth, lineCountHeight);
                    // The mask limits the emphasized layer to the band rows.
                    EmphasizedTextClippingContainer.Mask = new Rectangle(extent);
                }
                else
                {
                    EmphasizedTextClippingContainer.IsVisible = false;
                }

                // Both layers clip to the same full window, LineCount rows tall, at the
                // container's current width.
                var clippingExtent = new Extent(0.0f, 0.0f, textClippingContainerWidth, lineCountHeight);
                var clippingSize = new Size(textClippingContainerWidth, lineCountHeight);
                TextClippingContainerLayout.Range.SetBounds(clippingExtent, clippingSize);
                EmphasizedTextClippingContainerLayout.Range.SetBounds(clippingExtent, clippingSize);

                var fill = Settings.EmphasizedBackgroundFill;
                // A null setting leaves the current fill alone, since null?.IsEquivalent yields
                // null rather than false; an equivalent fill is not reassigned.
                if (fill?.IsEquivalent(EmphasizedBackgroundStyle.Fill) == false)
                    EmphasizedBackgroundStyle.Fill = fill;

                fill = Settings.BackgroundFill;
                if (fill?.IsEquivalent(BackgroundStyle.Fill) == false)
                    BackgroundStyle.Fill = fill;

                // Shape is replaced only when it is not a rectangle matching the layout bounds;
                // any re-entrant UpdateParts call stops at the busy flag.
                if (Shape is not Rectangle rectangle || !rectangle.Bounds.IsEquivalent(Transforms.LayoutBounds))
                    Shape = new Rectangle(Transforms.LayoutBounds);

                // Runs while the busy flag is still held, so Y changes it causes do not restart
                // this method.
                UpdateText();
            }
        }
        finally
        {
            using (TimedLocker.Lock(SyncLock))
            {
                if (ownsUpdate)
                    _isUpdatingParts = false;
            }
        }
    }

    /// <summary>
    /// Does work only while ranges are unsynched. It drops containers whose range left the list,
    /// adds a normal container for each new range, and adds an emphasized one when
    /// EmphasizedLineCount is positive. It sorts both lists when anything changed and returns
    /// whether they did, which decides whether UpdateText rebuilds key frames.
    /// </summary>
    private bool SyncTextContainers(IReadOnlyArray<ScrollingTextRange> ranges,
        List<ScrollingTextRangeContainer> normalContainers,
        List<ScrollingTextRangeContainer> emphasizedContainers, ICanvasContext canvasContext)
    {
        var updated = false;

        if (!_isRangesSynched)
        {
            GetLineMetrics(canvasContext, out var lineMetrics, out var digitWidth, out var pgLnSeparatorWidth,
                out var maxLineWidth);

            var lineHeight = lineMetrics.NaturalLineHeight;
            var spacedLineHeight = lineHeight * LineSpacing;
            // Each row is as wide as the whole drawing and one spaced row tall.
            var lineSize = new Size(Transforms.LayoutSize.Width, spacedLineHeight);
            var textRangeSize = TextClippingContainerLayout.Range.FullSize.Width;
            var leftIndent = Settings.Padding.Left;
            // The target width is the widest measured line but at least the default transcript
            // width, capped at the clipping width. With spare room the indent is half the spare
            // width or the left padding, whichever is larger; without room it is 0 and the padding
            // is ignored. Example: clipping 800, target 500: indent max(padding, 150).
            var desiredTextRangeSize = Math.Min(textRangeSize, Math.Max(maxLineWidth, Constants.TranscriptLineWidthDefault));
            leftIndent = textRangeSize > desiredTextRangeSize
                ? Math.Max(leftIndent, (textRangeSize - desiredTextRangeSize) / 2.0f)
                : 0.0f;

            var textPos = new Point(leftIndent, (spacedLineHeight - lineHeight) / 2.0f);

            // Marked synched before the work, so later calls do nothing until Ranges changes
            // again.
            _isRangesSynched = true;

            if (0 < normalContainers.RemoveAll(r => !ranges.Contains(r.Range)))
                updated = true;

            if (0 < emphasizedContainers.RemoveAll(r => !ranges.Contains(r.Range)))
                updated = true;

            foreach (var range in ranges)
            {
                // A new range gets the text style; it is cloned with the highlighter colour as
                // text fill when highlighter colours are on and the range has a highlighter.
                if (normalContainers.All(c => c.Range != range))
                {
                    var style = Settings.TextStyle;

                    if (Settings.UseHighlighterColor && range.Highlighter != null)
                    {
                        style = (TextStyle)style.Clone(true);
                        style.Fill = new SolidColorBrush(range.Highlighter.Color);
                    }

                    var rangeContainer = new ScrollingTextRangeContainer(range, style, Settings.IncludePageLines,
                        lineSize, textPos, digitWidth, pgLnSeparatorWidth, Settings.PageLineGapWidth, Settings.SpeakerOutdent,
                        canvasContext);
                    normalContainers.Add(rangeContainer);
                    updated = true;
                }

                // Emphasized containers are made only when there are emphasized lines, and only
                // for ranges without one.
                if (Settings.EmphasizedLineCount <= 0 || emphasizedContainers.Any(c => c.Range == range)) continue;

                TextStyle emphasizedStyle = Settings.EmphasizedTextStyle;
                Brush backgroundFill = null;

                // With a highlighter, the emphasized text is black on a background of the
                // highlighter colour; otherwise the container's background fill is null.
                if (Settings.UseHighlighterColor && range.Highlighter != null)
                {
                    emphasizedStyle = (TextStyle)emphasizedStyle.Clone(true);
                    emphasizedStyle.Fill = new SolidColorBrush("#000");
                    backgroundFill = new SolidColorBrush(range.Highlighter.Color);
                }

                var emphasizedContainer = new ScrollingTextRangeContainer(range, emphasizedStyle, Settings.IncludePageLines,
                    lineSize, textPos, digitWidth, pgLnSeparatorWidth, Settings.PageLineGapWidth, Settings.SpeakerOutdent,
                    canvasContext);
                emphasizedContainer.Style.Fill = backgroundFill;
                emphasizedContainers.Add(emphasizedContainer);
                updated = true;
            }

            if (updated)
            {
                // Both lists use the same ordering, so that index i names the same range in each;
                // RebuildKeyframes and SyncTextDrawings pair them by index.
                normalContainers.Sort(SortContainers);
                emphasizedContainers.Sort(SortContainers);
            }
        }

        return updated;
    }

    /// <summary>
    /// Orders by range start time, then by scene display order; Comparer&lt;int?&gt;.Default puts a
    /// range without a scene before one with a scene.
    /// </summary>
    private static int SortContainers(ScrollingTextRangeContainer x, ScrollingTextRangeContainer y)
    {
        var result = TimeSpan.Compare(x.Range.TimeRange.Begin, y.Range.TimeRange.Begin);
        if (result != 0)
            return result;
        result = Comparer<int?>.Default.Compare(x.Range.Scene?.DisplayOrder, y.Range.Scene?.DisplayOrder);
        return result != 0 ? result : 0;
    }


    /// <summary>
    /// Stacks the containers top to bottom and rebuilds the scroll key frames. Each line of a
    /// flagged range adds an eased frame shortly after its video start and a hold frame just before
    /// its stop, both at the Y that brings it to the current-line slot. Y then moves up one row for
    /// the next line.
    /// </summary>
    private void RebuildKeyframes(IReadOnlyArray<ScrollingTextRange> ranges,
        List<ScrollingTextRangeContainer> normalContainers, List<ScrollingTextRangeContainer> emphasizedContainers,
        ICanvasContext canvasContext)
    {
        var lineHeight = GetLineMetrics(canvasContext).NaturalLineHeight * LineSpacing;

        // The transition duration places the eased frame after the line start, and the offset
        // moves both frames earlier; without smooth scrolling both are zero and easing is None.
        var compensationMs = Settings.LineTransitionDuration.TotalMilliseconds;
        var compensationOffset = Settings.LineTransitionOffset.TotalMilliseconds;
        EasingFunction easing = Easing.Linear;

        // Only ranges flagged UseForKeyFrames produce frames. The start Y is minus the rows of all
        // ranges before the first flagged one, e.g. 12 earlier lines at row 20 give −240.
        var firstRange = ranges.FirstOrDefault(r => r.UseForKeyFrames);
        var rangeStartIndex = ranges.IndexOf(firstRange);
        var positionY = -ranges.Take(rangeStartIndex).ToReadOnly().Sum(r => r.Lines.Count) * lineHeight;

        if (!Settings.UseSmoothScrolling)
        {
            compensationMs = compensationOffset = 0.0;
            easing = Easing.None;
        }

        // Middle brings the current line to the middle row: LineCount 5 with rows of 20 adds 50 −
        // 10 = 40, the top of the third row; LineCount 4 also adds 40. Top adds 64, and other
        // positions leave the line at the top edge.
        if (Settings.CurrentLinePosition == ScrollingTextCurrentLinePosition.Middle)
        {
            positionY += Settings.LineCount % 2 == 0 ? lineHeight * Settings.LineCount / 2.0f :
                (lineHeight * Settings.LineCount / 2.0f) - (lineHeight / 2.0f);
        }
        else if (Settings.CurrentLinePosition == ScrollingTextCurrentLinePosition.Top)
        {
            positionY += 64.0f;
        }

        // With no range marked for key frames, the frames are replaced by one frame at zero.
        // Otherwise the frames are replaced through SetItems after they are built.
        var any = firstRange != null;
        List<AnimatablePropertyKeyFrame<PositionedLayout, IBoxed<float>>> keyFrames = null;

        // Two frames hold the start Y from time zero until the first flagged range begins.
        if (any)
        {
            keyFrames = [
                ScrollAnimation.CreateKeyFrame(positionY.Box(), TimeSpan.Zero),
                ScrollAnimation.CreateKeyFrame(positionY.Box(), firstRange!.TimeRange.Begin)
            ];
        }
        else
        {
            ScrollAnimation.KeyFrames.SetItems(new List<AnimatablePropertyKeyFrame<PositionedLayout, IBoxed<float>>>
            {
                ScrollAnimation.CreateKeyFrame(positionY.Box(), TimeSpan.Zero)
            }.AsReadOnlyArray());
        }

        var totalHeight = 0.0f;
        // Every range, flagged or not, is stacked at the running height, and its emphasized twin
        // gets the same Y.
        for (var i = 0; i < normalContainers.Count; i++)
        {
            var rangeContainer = normalContainers[i];
            var emphasizedContainer = emphasizedContainers.Count > 0 ? emphasizedContainers[i] : null;
            var range = rangeContainer.Range;
            rangeContainer.Layout.Y = totalHeight;
            if (emphasizedContainer != null)
            {
                emphasizedContainer.Layout.Y = totalHeight;
            }

            totalHeight += range.Lines.Count * lineHeight;
            // Unflagged ranges take up rows but add no frames and do not move Y.
            if (!range.UseForKeyFrames)
            {
                continue;
            }

            for (var lineIndex = 0; lineIndex < range.Lines.Count; lineIndex++)
            {
                var current = range.Lines[lineIndex];
                // The eased frame is clamped between the line start and one ms before the hold
                // frame. Example: start 1000, stop 1300, duration 500 give eased 1500 and hold
                // 1299, so eased becomes 1298; an offset of 100 then puts the frames at 1198 and
                // 1199.
                var easedFrameMs = current.VideoStartTime.TotalMilliseconds + compensationMs;
                var holdFrameMs = current.VideoStopTime.TotalMilliseconds - 1.0;
                if (easedFrameMs < current.VideoStartTime.TotalMilliseconds)
                {
                    easedFrameMs = current.VideoStartTime.TotalMilliseconds;
                }
                else if (easedFrameMs >= holdFrameMs)
                {
                    easedFrameMs = holdFrameMs - 1.0;
                }

                easedFrameMs -= compensationOffset;
                holdFrameMs -= compensationOffset;
                if (any)
                {
                    keyFrames.Add(ScrollAnimation.CreateKeyFrame(positionY.Box(), TimeSpan.FromMilliseconds(easedFrameMs), easing));
                    keyFrames.Add(ScrollAnimation.CreateKeyFrame(positionY.Box(),
                        TimeSpan.FromMilliseconds(holdFrameMs)));
                }

                // Between this hold frame and the next line's eased frame, the value moves one row
                // up.
                positionY -= lineHeight;
            }
        }

        if (any)
        {
            // The new list replaces all earlier frames at once.
            ScrollAnimation.KeyFrames.SetItems(keyFrames.AsReadOnlyArray());
        }
    }

    /// <summary>
    /// Keeps only lines near the visible window attached. Containers wholly outside the window lose
    /// all their children. In visible ones, drawings returned for the window widened by 10 on each
    /// side are shown and attached when their row overlaps the window, and hidden and detached when
    /// not.
    /// </summary>
    private void SyncTextDrawings(List<ScrollingTextRangeContainer> normalContainers,
        List<ScrollingTextRangeContainer> emphasizedContainers, ICanvasContext canvasContext)
    {
        var lineHeight = GetLineMetrics(canvasContext).NaturalLineHeight * LineSpacing;
        var textRangeHeight = lineHeight * Settings.LineCount;
        // The window is the LineCount rows starting at minus the container Y; e.g. Y −400, rows
        // 20, LineCount 5 give 400 to 500.
        var visibleRange = new Range(-TextContainer.Layout.Y, -TextContainer.Layout.Y + textRangeHeight);
        var addDrawings = new List<TextDrawing>();
        var removeDrawings = new List<TextDrawing>();
        const int forSyncPadding = 10;
        for (var i = 0; i < normalContainers.Count; i++)
        {
            var rangeContainer = normalContainers[i];
            // Paired by index, and absent when no emphasized containers exist.
            var emphasizedContainer = emphasizedContainers.Count > 0 ? emphasizedContainers[i] : null;
            var rangeHeight = lineHeight * rangeContainer.Range.Lines.Count;
            var emphasizedRangeHeight = lineHeight * emphasizedContainer?.Range.Lines.Count ?? 0.0f;
            // A container counts as visible when its stack span touches the window; a bottom edge
            // equal to the window top still counts.
            var containerVisible = rangeContainer.Layout.Y + rangeHeight >= visibleRange.Begin &&
                                   rangeContainer.Layout.Y < visibleRange.End;
            var emphasizedContainerVisible = emphasizedContainer != null &&
                                             emphasizedContainer.Layout.Y + emphasizedRangeHeight >= visibleRange.Begin &&
                                             emphasizedContainer.Layout.Y < visibleRange.End;

            if (!containerVisible)
            {
                rangeContainer.Children.Clear();
            }

            if (!emphasizedContainerVisible)
            {
                emphasizedContainer?.Children.Clear();
            }

            if (!(containerVisible || emphasizedContainerVisible))
            {
                continue;
            }

            if (containerVisible)
            {
                addDrawings.Clear();
                removeDrawings.Clear();
                var range = new Range(visibleRange.Begin - forSyncPadding, visibleRange.End + forSyncPadding);
                foreach (var textDrawing in rangeContainer.GetDrawings(range))
                {
                    var layout = (PositionedLayout)textDrawing.Layout;
                    var lineTop = rangeContainer.Layout.Y + layout.Y;
                    // Normal rows are tested with 10 extra below the row, so a row just under the
                    // window stays attached; emphasized rows use the exact row height.
                    var lineRange = new Range(lineTop, lineTop + lineHeight + 10.0f);
                    textDrawing.IsVisible = lineRange.Overlaps(visibleRange);
                    if (textDrawing.IsVisible && textDrawing.Parent != rangeContainer)
                    {
                        addDrawings.Add(textDrawing);
                    }
                    else if (!textDrawing.IsVisible && textDrawing.Parent == rangeContainer)
                    {
                        removeDrawings.Add(textDrawing);
                    }
                }

                rangeContainer.Children.AddRange(addDrawings.ToReadOnly<CanvasDrawing>());
                rangeContainer.Children.RemoveRange(removeDrawings.ToReadOnly<CanvasDrawing>());
            }

            if (!emphasizedContainerVisible) continue;

            addDrawings.Clear();
            removeDrawings.Clear();
            var emphasizedRange = new Range(visibleRange.Begin - forSyncPadding, visibleRange.End + forSyncPadding);
            foreach (var textDrawing in emphasizedContainer!.GetDrawings(emphasizedRange))
            {
                var layout = (PositionedLayout)textDrawing.Layout;
                var lineTop = emphasizedContainer.Layout.Y + layout.Y;
                var lineRange = new Range(lineTop, lineTop + lineHeight);
                textDrawing.IsVisible = lineRange.Overlaps(visibleRange);
                if (textDrawing.IsVisible && textDrawing.Parent != emphasizedContainer)
                {
                    addDrawings.Add(textDrawing);
                }
                else if (!textDrawing.IsVisible && textDrawing.Parent == emphasizedContainer)
                {
                    removeDrawings.Add(textDrawing);
                }
            }

            emphasizedContainer.Children.AddRange(addDrawings.ToReadOnly<CanvasDrawing>());
            emphasizedContainer.Children.RemoveRange(removeDrawings.ToReadOnly<CanvasDrawing>());
        }
    }

    /// <summary>
    /// Under SyncLock, reconciles containers with Ranges and rebuilds key frames and Y when they
    /// changed. It then attaches the visible lines and installs the container lists as children
    /// when they differ from the current ones.
    /// </summary>
    private void UpdateText()
    {
        using var _ = TimedLocker.Lock(SyncLock);

        var canvasContext = Canvas?.CanvasContext;
        var ranges = Ranges.ReadOnly;
        if (ranges.Count == 0 || canvasContext == null) return;

        // Copies of the current children that the sync edits in place; they go back through
        // SetItems at the end.
        var normalContainers = TextContainer.Children.OfType<ScrollingTextRangeContainer>().ToList();
        var emphasizedContainers = EmphasizedTextContainer.Children.OfType<ScrollingTextRangeContainer>().ToList();

        if (SyncTextContainers(ranges, normalContainers, emphasizedContainers, canvasContext))
        {
            RebuildKeyframes(ranges, normalContainers, emphasizedContainers, canvasContext);
            // After a rebuild, Y jumps to the animation's value at the current timeline position,
            // and the emphasized layer is aligned by calling the layout handler directly.
            if (ScrollAnimation.TryGetInterpolatedValue(Timeline.Position, out var value))
            {
                TextContainer.Layout.Y = value.Value;
                OnTextContainerLayoutChanged();
            }
        }

        // Visibility depends on the current Y, so this runs on every update, whether or not
        // containers changed.
        SyncTextDrawings(normalContainers, emphasizedContainers, canvasContext);

        // Children are replaced only when order or content differs, avoiding needless collection
        // changes.
        if (!TextContainer.Children.IsSequenceEquivalent(normalContainers.AsReadOnlyArray()))
        {
            TextContainer.Children.SetItems(normalContainers.AsReadOnlyArray());
        }

        if (!EmphasizedTextContainer.Children.IsSequenceEquivalent(emphasizedContainers.AsReadOnlyArray()))
        {
            EmphasizedTextContainer.Children.SetItems(emphasizedContainers.AsReadOnlyArray());
        }
    }

    /// <summary>
    /// Copies the text container's Y to the emphasized container when emphasized lines exist and a
    /// context is present, then reruns UpdateParts, which returns at the busy flag when called from
    /// inside UpdateParts.
    /// </summary>
    private void OnTextContainerLayoutChanged()
    {
        var textContainerY = TextContainer.Layout.Y;
        var canvasContext = CanvasContext;

        if (canvasContext != null && Settings.EmphasizedLineCount > 0)
        {
            var lineHeight = GetLineMetrics(canvasContext).NaturalLineHeight * LineSpacing;
            var emphasizedLinesTopOffset = lineHeight * (Settings.LineCount - Settings.EmphasizedLineCount) / 2.0f;
            if (Settings.LineCount % 2 != Settings.EmphasizedLineCount % 2)
            {
                emphasizedLinesTopOffset += Settings.EmphasizedLineCount == 1 ? lineHeight / 2.0f : -lineHeight / 2.0f;
            }

            EmphasizedTextContainer.Layout.Y = textContainerY;
        }

        UpdateParts();
    }

    private ScrollingTextContainer EmphasizedTextContainer { get; }
    public ScrollingTextContainer TextContainer { get; }
    public float TextWidth { get; private set; }
    /// <summary>
    /// Forwards to the scroll animation, so setting it changes which timeline drives scrolling.
    /// </summary>
    public ITimeline Timeline
    {
        get => ScrollAnimation.Timeline;
        set => ScrollAnimation.Timeline = value;
    }
    public new ICanvasContext CanvasContext => base.CanvasContext;

    // Event handlers
    private void TextContainerLayout_Changed(object sender, EventArgs e)
    {
        OnTextContainerLayoutChanged();
    }

    private void ScrollingText_RenderStateChanged(object sender, ValueChangeEventArgs<CanvasDrawingRenderState> e)
    {
        // After each render, UpdateTransforms runs on a thread-pool task that is not awaited.
        if (e.Value == CanvasDrawingRenderState.Rendered)
        {
            Task.Run(UpdateTransforms);
        }
    }

    private void Ranges_ItemsChanged(object sender, CollectionChangeEventArgs<ScrollingTextRange> e)
    {
        // Clearing the flag lets the next SyncTextContainers reconcile containers with the changed
        // list.
        _isRangesSynched = false;
        UpdateText();
    }
}
