/*
 * Turns a timeline script's dated scenes into a drawable strip that sits along the bottom 29% of
 * the map, and supplies the pure date maths that viewmodels use to drive it. GetEntries and
 * GetDefaultVisibleRange produce the inputs. DateToX, XToDate, Pan and Zoom map between dates and
 * x positions across the fixed NominalWidth of 1408 points. Build then emits background, rule,
 * tick bars and entry cards. BuildTicks relies on GetTickStep to choose a round interval, and
 * WithBand grafts the result into a root Visual. Every date addition goes through SafeAdd, so
 * shifting near the DateTime limits clamps instead of throwing.
 */
using System.Globalization;
using CommunityToolkit.Mvvm.Input;
using OblaRo.Graphics;
using OblaRo.Graphics.Text;
using OblaRo.Models;
using OblaRo.Collections;
using OblaRo.Spatial;
using OblaRo.Extensions;
using Color = OblaRo.Graphics.Color;

namespace OblaRo.Presentation.Composition;

/// <summary>
///     Builds the timeline-band overlay's <see cref="Visual" /> tree at a fixed <see cref="NominalWidth" />.
///     The pure static helpers cover entry gathering, the default visible range, date/x projection,
///     pan, zoom and tick stepping; only the tree building uses <see cref="ITextMeasurer" />.
/// </summary>
/// <remarks>
///     Band geometry sizes in points from one nominal strip height (229.68 = 29% of the 792-point reference
///     height); the whole strip scales proportionally with the map root and the platform View.
/// </remarks>
public sealed class TimelineBandComposer
{
    #region Style

    /// <summary>
    /// Share of the parent's height taken by the strip. Build anchors the band to the bottom by
    /// this amount, and WithBand gives panes and overlays the remaining 71% above it.
    /// </summary>
    public const float BandFraction = 0.29f;
    public const float RootModelHeight = 792f;

    /// <summary>
    /// Fixed point height of the strip, equal to BandFraction times RootModelHeight. BuildTicks
    /// uses it to place tick bars flush with the strip's bottom edge.
    /// </summary>
    public static float BandHeight { get; } = 229.68f; // = 29% of 792
    /// <summary>
    /// Every x projection divides or multiplies by this width, so an x of 0 is the visible range's
    /// Begin and an x of 1408 is its End.
    /// </summary>
    public static float NominalWidth { get; } = 1408.0f; // = 792 * 16/9 = wide-screen map width in points

    /// <summary>
    /// Legacy lengths were designed for a 225-point band; this factor scales them to <see cref="BandHeight" />.
    /// </summary>
    private static readonly float Scale = BandHeight / 225.0f;

    private static readonly Color BandColor = new("#FF1E243C");
    private static readonly Color TickColor = new("#FF2E344C");
    private static readonly Color RuleColor = new("#FFFFFFFF");
    private static readonly Color BarColorOdd = new("#FFFFFFFF");
    private static readonly Color BarColorEven = new("#FFD2D3D8");
    private static readonly Color LabelColor = new("#FF000000");
    private static readonly Color WhiteText = new("#FFFFFFFF");
    private static readonly Color SelectedOutline = new("#FFFFFFFF");
    private static readonly Color HoveredOutline = new("#66FFFFFF");

    /// <summary>
    /// All these go through S() for scaling
    /// </summary>
    private static readonly TextFormat LabelFormat =
            new(OblaRo.Media.FontFamily.SourceSans, S(16.0f), TextWeight.SemiBold);

    private static readonly TextFormat TitleFormat = new(OblaRo.Media.FontFamily.SourceSans, S(16.0f), TextWeight.Bold);

    private static readonly TextFormat DateFormat = new(OblaRo.Media.FontFamily.SourceSans, S(16.0f), TextWeight.Bold);

    private static readonly TextFormat DescriptionFormat =
            new(OblaRo.Media.FontFamily.SourceSans, S(16.0f), TextWeight.Normal);

    // Candidate tick intervals in seconds, coarsest first.
    private static readonly float[] TickIntervalThresholds =
    [
            31536000000f, // 1000 years
            15768000000f, // 500 years
            6307200000f,  // 200 years
            3153600000f,  // 100 years
            1576800000f,  // 50 years
            788400000f,   // 25 years
            315360000f,   // 10 years
            157680000f,   // 5 years
            63072000f,    // 2 years
            31536000f,    // 1 year
            15552000f,    // 6 months
            10368000f,    // 4 months
            7776000f,     // 3 months
            5184000f,     // 2 months
            2592000f,     // 1 month
            1728000f,     // 20 days
            864000f,      // 10 days
            432000f,      // 5 days
            172800f,      // 2 days
            86400f,       // 1 day
            43200f,       // 12 hours
            21600f,       // 6 hours
            10800f,       // 3 hours
            7200f,        // 2 hours
            3600f,        // 1 hour
            1800f,        // 30 minutes
            900f,         // 15 minutes
            600f,         // 10 minutes
            300f,         // 5 minutes
            180f,         // 3 minutes
            120f,         // 2 minutes
            60f,          // 1 minute
            30f,
            15f,
            5f,
            3f,
            1f,
            0.5f,
            0.25f,
            0.1f
    ];

    #region Scale

    /// <summary>
    /// Converts a length tuned for a 225-point band into BandHeight units. For example, S(16) = 16
    /// × 229.68 / 225 ≈ 16.33.
    /// </summary>
    private static float S(float legacyLength) => legacyLength * Scale;

    #endregion

    #endregion

    #region Nested types

    /// <summary>
    /// Step between consecutive ticks. Years takes precedence over Months, which takes precedence
    /// over Span. GetTickStep sets exactly one of the three for each zoom band.
    /// </summary>
    public readonly record struct TickStep(int Years, int Months, TimeSpan Span)
    {
        /// <summary>
        /// Advances calendar-aware for years and months, so a month step from Jan 31 lands on the
        /// last day of February rather than adding a fixed 30 days.
        /// </summary>
        public DateTime Next(DateTime from)
        {
            // AddYears and AddMonths throw past year 9999. Returning MaxValue lets BuildTicks stop
            // through its non-advancing-step check on the following iteration.
            try
            {
                if (Years > 0) { return from.AddYears(Years); }
                if (Months > 0) { return from.AddMonths(Months); }
                return SafeAdd(from, Span);
            }
            catch (ArgumentOutOfRangeException)
            {
                return DateTime.MaxValue;
            }
        }
    }

    #endregion

    private readonly ITextMeasurer _textMeasurer;

    public TimelineBandComposer(ITextMeasurer textMeasurer) => _textMeasurer = textMeasurer;

    /// <summary>Timed scenes of `script` with a valid date range, in script order (pure; viewmodel/test use).</summary>
    public static IReadOnlyList<ITimelineSceneInfo> GetEntries(TimelineScript script) =>
            script.Children.ReadOnly.OfType<TimelineScene>().Select(s => s.GetTimelineInfo())
                  .Where(i => i.DateRange.IsValid).ToList();

    /// <summary>Default visible range: the span of all entries (or 12 hours either side of `now`), padded by a share that depends on the entry count.</summary>
    public static DateTimeRange GetDefaultVisibleRange(IEnumerable<ITimelineSceneInfo> entries, DateTime now)
    {
        // Count only valid ranges here, because the padding choice below depends on this count and
        // not on the number of entries passed in.
        var ranges = entries.Select(e => e.DateRange).Where(r => r.IsValid).ToList();
        TimeSpan defaultPadding = TimeSpan.FromHours(12);

        DateTimeRange result;
        // With no entries, show a 24-hour window centred on `now`. Because the count is zero, the
        // percentage padding below leaves it untouched.
        if (ranges.Count == 0) { result = new DateTimeRange(now - defaultPadding, now + defaultPadding); }
        else
        {
            result = new DateTimeRange(ranges.Min(r => r.Begin), ranges.Max(r => r.End));
            // An empty combined range, such as one instantaneous scene, gets 12 hours on each side
            // so that later duration-based padding and projection have a non-zero span to work
            // with.
            if (result.IsEmpty) { result = new DateTimeRange(SafeAdd(result.Begin, -defaultPadding), SafeAdd(result.End, defaultPadding)); }
        }

        var padBeforePercentage = 0.0;
        var padAfterPercentage = 0.0;
        // Example: two entries covering 10 days move Begin back 3 days and End forward 5 days,
        // giving an 18-day window. A single entry gets no percentage padding.
        if (ranges.Count == 2) { padBeforePercentage = 0.3; padAfterPercentage = 0.5; }
        else if (ranges.Count > 2) { padBeforePercentage = 0.1; padAfterPercentage = 0.3; }

        var totalSeconds = result.Duration.TotalSeconds;
        return new DateTimeRange(SafeAdd(result.Begin, TimeSpan.FromSeconds(-totalSeconds * padBeforePercentage)),
                                 SafeAdd(result.End, TimeSpan.FromSeconds(totalSeconds * padAfterPercentage)));
    }

    /// <summary>Date->x projection at the nominal geometric reference.</summary>
    public static float DateToX(DateTimeRange visibleRange, DateTime date)
    {
        var totalSeconds = visibleRange.Duration.TotalSeconds;
        // A zero or negative duration cannot be divided into, so every date collapses to x = 0.
        if (totalSeconds <= 0) { return 0.0f; }
        // Dates outside the range give x values below 0 or above 1408. Example: in a one-day
        // range, a date 6 hours after Begin gives 0.25 × 1408 = 352.
        return (float)((date - visibleRange.Begin).TotalSeconds / totalSeconds * NominalWidth);
    }

    /// <summary>Inverse x->date projection.</summary>
    public static DateTime XToDate(DateTimeRange visibleRange, float x) =>
            SafeAdd(visibleRange.Begin, TimeSpan.FromSeconds(visibleRange.Duration.TotalSeconds * x / NominalWidth));

    /// <summary>
    /// Pan: shift by `deltaX` points in the nominal geometric frame, duration unchanged.
    /// </summary>
    public static DateTimeRange Pan(DateTimeRange visibleRange, float deltaX)
    {
        var totalSeconds = visibleRange.Duration.TotalSeconds;
        // Nothing to shift for a degenerate range or a zero drag, so the same range is returned.
        if (totalSeconds <= 0 || deltaX == 0) { return visibleRange; }
        // The sign is negated so that dragging content to the right, a positive deltaX, moves the
        // window earlier in time. Example: in a one-day range, deltaX 352 shifts both ends back 6
        // hours.
        var delta = TimeSpan.FromSeconds(-totalSeconds * deltaX / NominalWidth);
        return new DateTimeRange(SafeAdd(visibleRange.Begin, delta), SafeAdd(visibleRange.End, delta));
    }

    /// <summary>Zoom by ×0.75 (in) / ×1.33 (out) in the nominal geometric frame, anchored at x.</summary>
    public static DateTimeRange Zoom(DateTimeRange visibleRange, float direction, float anchorX)
    {
        var totalSeconds = visibleRange.Duration.TotalSeconds;
        if (totalSeconds <= 0 || direction == 0) { return visibleRange; }

        // A positive direction zooms in (the span shrinks to 75%). A negative one zooms out (the
        // span grows to 133%).
        var factor = direction > 0 ? ZoomInFactor : ZoomOutFactor;
        // The anchor date uses the unclamped x, while the fraction below is clamped to [0, 1].
        // This keeps the date under the pointer at the same x whenever the pointer is inside the
        // strip.
        var anchorDate = XToDate(visibleRange, anchorX);
        var anchorFraction = Math.Clamp(anchorX / NominalWidth, 0.0f, 1.0f);
        // Example: a 100-hour range anchored at x 704 (fraction 0.5) zooming in puts anchorDate at
        // hour 50. The new range runs from hour 12.5 to hour 87.5.
        var beforeOffset = TimeSpan.FromSeconds(anchorFraction * totalSeconds * factor);
        var afterOffset = TimeSpan.FromSeconds((1.0f - anchorFraction) * totalSeconds * factor);

        var newBegin = SafeAdd(anchorDate, -beforeOffset);
        var newEnd = SafeAdd(anchorDate, afterOffset);
        // If the span has shrunk to nothing, or both ends clamped to the same limit, the old range
        // is kept so callers never receive an inverted or empty window.
        if (newBegin < newEnd) { return new DateTimeRange(newBegin, newEnd); }
        return visibleRange;
    }

    /// <summary>Builds the overlay tree (geometric frame, `entries` pre-filtered to valid ranges). Does not
    /// cull by the visible range - the overlay is a fixed-width strip. Ticks extend one visible
    /// duration beyond each side.</summary>
    public VisualBuilder Build(IReadOnlyList<ITimelineSceneInfo> entries, DateTimeRange visibleRange, DatabaseId selectedSceneId, DatabaseId hoveredSceneId = default)
    {
        // Root of the strip, laid out as the bottom BandFraction of its parent. Its own fill
        // doubles as the hit area for pan and zoom gestures.
        var band = new VisualBuilder(SemanticKeys.TimelineBand())
        {
                Layout = new Layout.Anchored(new Extent(0.0f, 1.0f - BandFraction, 1.0f, TimelineBandComposer.BandFraction)), // Bottom strip, below the panes
                Geometry = Geometry.LayoutBounds.Instance,
                Style = new Style { Fill = new Brush.SolidColor(BandColor) },
                IsInteractive = true,
                HitPolicy = HitTestPolicy.LayoutBounds,
                ClipToLayoutBounds = true,                  // Ruthlessly clip flyouts that come out the side
                ZIndex = 3
        };

        // An invalid or empty range leaves only the plain background. This also guarantees
        // BuildTicks a non-zero duration to divide by.
        if (!visibleRange.IsValid || visibleRange.IsEmpty) { return band; }

        // Rule across the top of the strip.
        band.AddChild(new VisualBuilder(SemanticKeys.TimelineBand())
        {
                Geometry = new Geometry.Rectangle(new Extent(0, 0, NominalWidth * 3, S(3f))),
                Style = new Style { Fill = new Brush.SolidColor(RuleColor) },
                IsInteractive = false,
                ZIndex = 10
        });

        foreach (var tick in BuildTicks(visibleRange))
        {
            band.AddChild(tick);
        }

        foreach (var entry in entries)
        {
            if (!entry.DateRange.IsValid) { continue; }
            // Hover is suppressed on the selected entry so that only the solid selection outline
            // is drawn, never the fainter hover outline on top of it.
            foreach (var child in BuildEntry(entry, visibleRange, entry.SceneId == selectedSceneId, entry.SceneId == hoveredSceneId && entry.SceneId != selectedSceneId))
            {
                band.AddChild(child);
            }
        }

        return band;
    }

    /// <summary>Returns `root` with its panes and overlays fitted above the band, any previous band replaced by `band`.</summary>
    public static Visual WithBand(Visual root, VisualBuilder band)
    {
        // Edits happen on a mutable copy of the tree; the passed-in root is not modified here.
        var builder = VisualBuilder.FromVisual(root, false);
        var aboveBand = new Layout.Anchored(new Extent(0.0f, 0.0f, 1.0f, 1.0f - BandFraction));
        // The children are iterated through a snapshot, so removing an old band inside the loop
        // does not disturb the enumeration.
        foreach (var child in builder.Children.ToList())
        {
            // Panes and overlays are squeezed into the top 71%. Any number of existing band
            // children are dropped before the new band is appended last.
            if (VisualExtensions.IsPanes(child) || VisualExtensions.IsOverlays(child)) { child.Layout = aboveBand; }
            else if (VisualExtensions.IsTimelineBand(child)) { builder.RemoveChild(child); }
        }

        builder.AddChild(band);
        return builder.Build();
    }

    private IEnumerable<VisualBuilder> BuildTicks(DateTimeRange visibleRange)
    {
        // Ticks run one visible duration beyond each side, so panning keeps labelled bars in view.
        var pointsPerSecond = NominalWidth / visibleRange.Duration.TotalSeconds;
        // Tick generation covers three visible durations, from one span before Begin to one span
        // after End, with SafeAdd clamping at the DateTime limits.
        var beginTime = SafeAdd(visibleRange.Begin, -visibleRange.Duration);
        var endTime = SafeAdd(visibleRange.End, visibleRange.Duration);
        // GetTickStep may move beginTime back to a round boundary, so the first bar can start
        // slightly before the extended range.
        var step = GetTickStep(pointsPerSecond, ref beginTime, out var formatDate);

        var tickStyle = new Style {
                Stroke = new Stroke(new Brush.SolidColor(TickColor), S(1.0f), StrokeJointStyle.Miter)
        };
        var labelStyle = new Style { Fill = new Brush.SolidColor(LabelColor) };
        var tickCount = 0;
        // MinValue never shares a date with a real tick, so the first label always takes the
        // formatter's longer, date-bearing format.
        var priorTickBegin = DateTime.MinValue;

        var tickBegin = beginTime;
        // The 400-tick cap bounds the output even if a step turns out far smaller than the range
        // implies.
        while (tickBegin <= endTime && tickCount < 400)
        {
            tickCount++;
            var tickEnd = step.Next(tickBegin);
            // Also catches the MaxValue returned by TickStep.Next once the calendar overflows.
            if (tickEnd <= tickBegin) { break; } // defensive: a step that did not advance
            var left = DateToX(visibleRange, tickBegin);
            var right = DateToX(visibleRange, tickEnd);
            yield return CreateTickLine(left, tickStyle);

            var label = formatDate(priorTickBegin, tickBegin);
            var measured = _textMeasurer.MeasureText(label, LabelFormat).Size;

            // Bars are at least S(20) tall but grow to fit the label, and sit flush with the
            // bottom of the strip.
            var tickHeight = Math.Max(S(20), measured.Height);
            var barWidth = S(0.4f); // a hair of gap between bars
            // The bar starts half a gap to the right of its tick and is one full gap narrower than
            // the interval, leaving S(0.4) between neighbouring bars.
            var barBounds = new Extent(left + (barWidth / 2), BandHeight - tickHeight, right - left - barWidth, tickHeight);
            // The bar fill alternates by parity: the first bar (count 1) uses BarColorOdd, the
            // second uses BarColorEven, and so on.
            yield return new VisualBuilder(SemanticKeys.TimelineBand())
            {
                    Geometry = new Geometry.Rectangle(barBounds, S(2f)),
                    Style = new Style { Fill = new Brush.SolidColor(tickCount.IsEven() ? BarColorEven : BarColorOdd) },
                    IsInteractive = false,
                    ZIndex = 9
            };

            // The label is centred in its bar, then nudged up by S(0.75).
            var labelBounds = new Extent(barBounds.Left + ((barBounds.Width - measured.Width) / 2),
                                         barBounds.Top + ((barBounds.Height - measured.Height) / 2) - S(0.75f),
                                         measured.Width, measured.Height);
            yield return new VisualBuilder(SemanticKeys.TimelineBand())
            {
                Geometry = new Geometry.TextBoundary(label, LabelFormat, labelBounds),
                Style = labelStyle,
                IsInteractive = false,
                ZIndex = 11
            };

            // Close the last bar with a trailing tick line.
            if (tickEnd > endTime) { yield return CreateTickLine(right, tickStyle); }

            // The current tick becomes the formatter's previous tick, so later labels drop the
            // date while they stay on the same day.
            priorTickBegin = tickBegin;
            tickBegin = tickEnd;
        }
    }

    /// <summary>
    /// Vertical divider that runs from just below the top rule, which ends at S(3), down to S(202).
    /// </summary>
    private static VisualBuilder CreateTickLine(float x, Style tickStyle) => new VisualBuilder(SemanticKeys.TimelineBand())
    {
            Geometry = new Geometry.Line(new Point(x, S(3.0f)), new Point(x, S(202.0f))),
            Style = tickStyle,
            IsInteractive = false,
            ZIndex = 1
    };

    private IEnumerable<VisualBuilder> BuildEntry(ITimelineSceneInfo entry, DateTimeRange visibleRange, bool isSelected, bool isHovered)
    {
        var date = entry.DateRange.Begin;
        var left = DateToX(visibleRange, date);
        // The default style sets its text further from the pin than the other styles do.
        var textOffsetX = entry.Style == default ? S(12.0f) : S(9.0f);

        var color = entry.Color.ToObsidian();
        var secondary = entry.GetSecondaryColor().ToObsidian();
        var titleColor = entry.GetTitleTextColor().ToObsidian();

        // The date pin - a 2-wide, 142-high vertical bar in the scene's secondary color.
        yield return new VisualBuilder(SemanticKeys.TimelineBand())
        {
                Geometry = new Geometry.Rectangle(new Extent(left, S(58), S(2.0f), S(142.0f))),
                Style = new Style { Fill = new Brush.SolidColor(secondary) },
                IsInteractive = false,
                ZIndex = 2
        };

        // A single space stands in for a missing title, so measurement still returns a line height
        // and the card keeps its size.
        var title = string.IsNullOrEmpty(entry.Title) ? " " : entry.Title;
        var measured = _textMeasurer.MeasureText(title, TitleFormat).Size;
        var textBounds = new Extent(left + textOffsetX, S(59.0f), measured.Width, measured.Height);

        // The card's padding is asymmetric, adding 8 on the right compared with 6 or 7.5 on the
        // left. Example: text bounds (100, 59, 50, 20) under the rounded style become (94, 58, 64,
        // 23).
        var entryBounds = entry.Style == TimelineItemStyle.Squared
                ? Expand(textBounds, S(7.5f), S(0.5f), S(8.0f), S(1.5f))
                : Expand(textBounds, S(6.0f), S(1f), S(8.0f), S(2.0f));

        var entryRadius = entry.Style == TimelineItemStyle.Squared ? 0.0f : S(4.0f);

        // Only this card carries a per-scene key and is interactive. Its text and outline children
        // are non-interactive, so hits resolve to the scene.
        var entryElement = new VisualBuilder(SemanticKeys.TimelineEntry(entry.SceneId))
        {
                Geometry = new Geometry.Rectangle(entryBounds, entryRadius),
                Style = new Style { Fill = new Brush.SolidColor(color), Stroke = new Stroke(new Brush.SolidColor(secondary), S(1), StrokeJointStyle.Miter)},
                IsInteractive = true,
                ZIndex = 5
        };

        entryElement.AddChild(new VisualBuilder(SemanticKeys.TimelineBand())
        {
                Geometry = new Geometry.TextBoundary(title, TitleFormat, textBounds),
                Style = new Style { Fill = new Brush.SolidColor(titleColor) },
                IsInteractive = false,
                ZIndex = 3
        });

        // Whitespace-only descriptions are skipped, so they add no blank line under the title.
        if (!string.IsNullOrWhiteSpace(entry.Description))
        {
            var description = entry.Description!;
            var descSize = _textMeasurer.MeasureText(description, DescriptionFormat).Size;
            var descBounds = new Extent(textBounds.Left, textBounds.Bottom + S(6.0f), descSize.Width, descSize.Height);
            entryElement.AddChild(new VisualBuilder(SemanticKeys.TimelineBand())
            {
                    Geometry = new Geometry.TextBoundary(description, DescriptionFormat, descBounds),
                    Style = new Style { Fill = new Brush.SolidColor(WhiteText) },
                    IsInteractive = false,
                    ZIndex = 3
            });
        }

        var dateText = date.ToTranscriptDateTimeString(true);
        var dateSize = _textMeasurer.MeasureText(dateText, DateFormat).Size;
        // The date sits above the title, S(7) clear of its top. It is therefore a child of the
        // card but lies outside the card's rectangle.
        var dateBounds = new Extent(textBounds.Left, textBounds.Top - dateSize.Height - S(7.0f), dateSize.Width, dateSize.Height);
        entryElement.AddChild(new VisualBuilder(SemanticKeys.TimelineBand())
        {
                Geometry = new Geometry.TextBoundary(dateText, DateFormat, dateBounds),
                Style = new Style { Fill = new Brush.SolidColor(WhiteText) },
                IsInteractive = false,
                ZIndex = 2
        });
        // The outline is grown S(5) on every side and is always rounded with radius S(6), even
        // around a squared card.
        if (isSelected || isHovered)
        {
            // Selection/hover glow outline.
            entryElement.AddChild(new VisualBuilder(SemanticKeys.TimelineBand())
            {
                Geometry = new Geometry.Rectangle(Expand(entryBounds, S(5f), S(5f), S(5f), S(5f)), S(6f)),
                Style = new Style { Stroke = new Stroke(new Brush.SolidColor(isSelected ? SelectedOutline : HoveredOutline), S(2f), StrokeJointStyle.Miter) },
                IsInteractive = false,
                ZIndex = 4
            });
        }

        yield return entryElement;
    }

    /// <summary>Picks the tick step for the zoom level and moves beginTime back to a round boundary.</summary>
    public static TickStep GetTickStep(double pointsPerSecond, ref DateTime beginTime, out Func<DateTime, DateTime, string> formatDate)
    {
        // Measures how many seconds 240 points cover at this zoom. The coarsest threshold strictly
        // below that number becomes the tick interval, so bars are at least roughly 240 points
        // wide.
        var intervalBetweenPoints = 240d / pointsPerSecond;
        // If no threshold is smaller, meaning 240 points cover 0.1 s or less, the interval stays
        // at one hour.
        var intervalBetweenTicksInSeconds = 3600f;
        foreach (var threshold in TickIntervalThresholds)
        {
            if (intervalBetweenPoints > threshold) { intervalBetweenTicksInSeconds = threshold; break; }
        }

        var span = TimeSpan.FromSeconds(intervalBetweenTicksInSeconds);
        var kind = beginTime.Kind;
        // Example: a 25-year threshold is 9125 days, which rounds to 25 years. A range starting in
        // 2023 then aligns back to Jan 1, 2000.
        if (span >= TimeSpan.FromDays(360))
        {
            var years = Math.Max(1, (int)Math.Round(span.TotalDays / 365d));
            var aligned = beginTime.Year - (beginTime.Year % years);
            // Year 0 cannot be represented, so an alignment that reaches 0 (for instance year 10
            // with a 25-year step) is pushed to year 1.
            beginTime = new DateTime(Math.Max(1, aligned), 1, 1, 0, 0, 0, 0, kind);
            formatDate = (_, curr) => curr.ToString("yyyy", CultureInfo.CurrentCulture);
            return new TickStep(years, 0, TimeSpan.Zero);
        }
        if (span >= TimeSpan.FromDays(30))
        {
            // Thresholds in this band give steps of 1, 2, 3, 4 or 6 months.
            var months = Math.Max(1, (int)Math.Round(span.TotalDays / 30d));
            // Month alignment counts from January: with a 3-month step, August (8) becomes 7, so
            // ticks fall on Jan/Apr/Jul/Renlarel.
            var aligned = beginTime.Month - ((beginTime.Month - 1) % months);
            beginTime = new DateTime(beginTime.Year, aligned, 1, 0, 0, 0, 0, kind);
            formatDate = (_, curr) => curr.ToString("M/yyyy", CultureInfo.CurrentCulture);
            return new TickStep(0, months, TimeSpan.Zero);
        }
        if (span >= TimeSpan.FromDays(1))
        {
            // Day steps of 1, 2, 5, 10 or 20 days are aligned only to midnight, not to a multiple
            // of the step.
            beginTime = new DateTime(beginTime.Year, beginTime.Month, beginTime.Day, 0, 0, 0, 0, kind);
            formatDate = (_, curr) => curr.ToString("M/d/yy", CultureInfo.CurrentCulture);
        }
        else if (span >= TimeSpan.FromHours(1))
        {
            // Example: a one-day range gives 240 / (1408 / 86400) ≈ 14727 s. That picks the 3-hour
            // threshold, so a 10:00 start aligns to 09:00.
            var hours = (int)span.TotalHours;
            // Every hourly step divides 24 evenly, so bars repeat at the same clock hours each
            // day. A one-hour step needs no alignment beyond truncating to the hour.
            var aligned = hours > 1 && 24 % hours == 0 ? beginTime.Hour - (beginTime.Hour % hours) : beginTime.Hour;
            beginTime = new DateTime(beginTime.Year, beginTime.Month, beginTime.Day, aligned, 0, 0, 0, kind);
            formatDate = (prev, curr) => curr.ToString(prev.Date == curr.Date ? "h:mm tt" : "M/d/yy h:mm tt", CultureInfo.CurrentCulture);
        }
        else if (span >= TimeSpan.FromMinutes(5))
        {
            // Steps of 5, 10, 15 and 30 minutes all align only to a 5-minute boundary.
            var alignedMinute = (beginTime.Minute / 5) * 5;
            beginTime = new DateTime(beginTime.Year, beginTime.Month, beginTime.Day, beginTime.Hour, alignedMinute, 0, 0, kind);
            formatDate = (prev, curr) => curr.ToString(prev.Date == curr.Date ? "h:mm tt" : "M/d/yyyy h:mm tt", CultureInfo.CurrentCulture);
        }
        else if (span >= TimeSpan.FromMinutes(1))
        {
            beginTime = new DateTime(beginTime.Year, beginTime.Month, beginTime.Day, beginTime.Hour, beginTime.Minute, 0, 0, kind);
            formatDate = (prev, curr) => curr.ToString(prev.Date == curr.Date ? "h:mm tt" : "M/d/yy h:mm tt", CultureInfo.CurrentCulture);
        }
        else if (span >= TimeSpan.FromSeconds(30))
        {
            // Only the 30-second threshold falls in this band, and it aligns to the half-minute.
            var alignedSecond = (beginTime.Second / 30) * 30;
            beginTime = new DateTime(beginTime.Year, beginTime.Month, beginTime.Day, beginTime.Hour, beginTime.Minute, alignedSecond, 0, kind);
            formatDate = (prev, curr) => curr.ToString(prev.Date == curr.Date ? "h:mm:ss tt" : "M/d/yy h:mm tt", CultureInfo.CurrentCulture);
        }
        else if (span >= TimeSpan.FromSeconds(10))
        {
            // Only the 15-second threshold reaches this band, and it aligns to a 10-second
            // boundary.
            var alignedSecond = (beginTime.Second / 10) * 10;
            beginTime = new DateTime(beginTime.Year, beginTime.Month, beginTime.Day, beginTime.Hour, beginTime.Minute, alignedSecond, 0, kind);
            formatDate = (prev, curr) => curr.ToString(prev.Date == curr.Date ? "h:mm:ss tt" : "M/d/yy h:mm tt", CultureInfo.CurrentCulture);
        }
        else if (span >= TimeSpan.FromSeconds(1))
        {
            beginTime = new DateTime(beginTime.Year, beginTime.Month, beginTime.Day, beginTime.Hour, beginTime.Minute, beginTime.Second, 0, kind);
            formatDate = (prev, curr) => curr.ToString(prev.Date == curr.Date ? "h:mm:ss tt" : "M/d/yy h:mm tt", CultureInfo.CurrentCulture);
        }
        else
        {
            // Sub-second steps keep beginTime as passed, with no alignment.
            formatDate = (_, curr) => curr.ToString("h:mm tt", CultureInfo.CurrentCulture);
        }
        return new TickStep(0, 0, span);
    }

    /// <summary>Expand an extent outwards by the specified lengths in each direction.</summary>
    static Extent Expand(Extent e, float left, float top, float right, float bottom)
    {
        // Each side is pushed out independently, so the width grows by left plus right and the
        // height by top plus bottom.
        return new Extent(
                e.Left - left,
                e.Top - top,
                e.Width + left + right,
                e.Height + top + bottom
        );
    }

    private static DateTime SafeAdd(DateTime dateTime, TimeSpan offset)
    {
        var ticks = offset.Ticks;
        // Compare the remaining headroom in ticks rather than adding first, because DateTime
        // addition throws on overflow. Example: MaxValue minus one hour plus one day returns
        // MaxValue.
        if (ticks >= 0) { return DateTime.MaxValue.Ticks - dateTime.Ticks > ticks ? dateTime + offset : DateTime.MaxValue; }
        // The negative case mirrors the positive one, clamping to MinValue when the offset would
        // pass below it.
        return dateTime.Ticks - DateTime.MinValue.Ticks > -ticks ? dateTime + offset : DateTime.MinValue;
    }

    // Zoom factors: x0.75 in, x1.33 out.
    public const float ZoomInFactor = 0.75f;
    /// <summary>
    /// Used as a plain multiplier on the visible span, so zooming in and then out does not return
    /// exactly to the original span (0.75 × 1.33 = 0.9975).
    /// </summary>
    public const float ZoomOutFactor = 1.33f;

    const float LegacyBandHeight = 225;
}
