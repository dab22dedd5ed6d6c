using System.Collections.Concurrent;
using System.Runtime.CompilerServices;
using OblaRo.Graphics;
using static OblaRo.Graphics.Brush;
using OblaRo.Graphics.Composition;
using OblaRo.Graphics.Media.Transcripts;
using OblaRo.Graphics.Text;
using OblaRo.Spatial;
using SkiaSharp;
using System.Collections.Immutable;
using OblaRo;

namespace OblaRo.Graphics.Rendering;

/// <summary>
/// Renders transcripts onto Skia canvases.
/// </summary>
public static class SkiaTranscriptRenderer
{
    /// <summary>
    /// Gutter template used to keep the start of the text column stable across every visible line.
    /// The gap between the gutter and the text column is applied explicitly with
    /// <see cref="Transcript.PageLineGap"/> rather than baked into the template.
    /// </summary>
    private const string GutterTemplate = "888:88";

    /// <summary>
    /// Per-content line-time cache, keyed by the <see cref="TranscriptContent"/> instance so that a
    /// content revision (a new instance) never reuses the previous revision's timings.
    /// </summary>
    private static readonly ConditionalWeakTable<TranscriptContent, object> _lineTimes = new ();

    /// <summary>
    /// Per-content cache of the canonical <c>page:line</c> gutter strings, keyed by content so a
    /// content revision never reuses the previous revision's labels.
    /// </summary>
    private static readonly ConditionalWeakTable<TranscriptContent, string[]> _gutterLabels = new ();

    /// <summary>
    /// Skia fonts cached by descriptor.
    /// </summary>
    private static readonly ConcurrentDictionary<TextFormat, SKFont> _fonts = new ();

    /// <summary>
    /// Widest (indent + text) measurement per content, keyed by content and valid only while the
    /// transcript's <see cref="TextFormat"/> still matches.
    /// </summary>
    private static readonly ConditionalWeakTable<TranscriptContent, WidestText> _widestTexts = new ();

    private sealed record WidestText(TextFormat Format, float Width);

    /// <summary>
    /// Draws a transcript.
    /// </summary>
    /// <param name="canvas">The destination canvas.</param>
    /// <param name="fillGeometry">The computed fill geometry.</param>
    /// <param name="transcript">The transcript brush.</param>
    /// <param name="clocks">Clock times for the current frame, or <see langword="null"/> for static content.</param>
    /// <param name="canvasAspect">The destination canvas aspect (<c>width / height</c>) used to resolve fractional indents; non-positive disables fractional resolution.</param>
    public static void DrawTranscript(this SKCanvas canvas, Geometry fillGeometry, Transcript transcript, ClockSnapshot? clocks, float canvasAspect)
    {
        // A zero or negative extent draws nothing, not even the background, so no clip or save is
        // pushed.
        Extent bounds = fillGeometry.Bounds;

        if (bounds.Width <= 0f || bounds.Height <= 0f)
        {
            return;
        }
        // Content missing from the store for this id and revision is skipped silently rather than
        // drawn stale.
        if (!TranscriptContentStore.TryGet(transcript.ContentId, transcript.Revision, out TranscriptContent? content))
        {
            return;
        }

        using SKAutoCanvasRestore _ = new (canvas);
        SKRect clip = bounds.ToSKRect ();
        canvas.ClipRect (clip);
        using SKPaint background = new ()
        {
            Color = transcript.Background.ToSKColor ()
        };
        canvas.DrawRect (clip, background);

        // The background is still painted for empty content, so an empty transcript shows a blank
        // panel instead of the previous frame.
        if (content.Lines.IsEmpty)
        {
            return;
        }

        // A manual offset bypasses timing entirely and reports no current line (-1), so no
        // per-line emphasis background applies.
        TranscriptScrollState state = transcript.ManualLineOffset is float manualLineOffset
            ? new TranscriptScrollState (manualLineOffset, -1, false)
            : TranscriptScrollModel.GetState (
                GetLineTimes (content),
                GetClockPosition (clocks, transcript.Clock) + transcript.ScrollOffset,
                transcript.ScrollDuration,
                content.SyncedLines);
        SKFont font = _fonts.GetOrAdd (transcript.Format, static f => f.ToSKFont ());
        SKFontMetrics metrics = font.Metrics;
        // Measuring a fixed template rather than each label keeps the text column from shifting as
        // labels such as 9:01 and 123:45 differ in width.
        float gutterWidth = transcript.IncludePageLines ? font.MeasureText (GutterTemplate) : 0f;
        Thickness padding = transcript.Padding;
        float indent = padding.Left;

        if (transcript.MaxIndent > 0f)
        {
            float gutter = transcript.IncludePageLines ? gutterWidth + transcript.PageLineGap : 0f;

            // The widest line includes the gutter so the resolved indent accounts for the full
            // drawn width, not just the text.
            indent = TranscriptIndent.Resolve (
                transcript.MaxIndent,
                canvasAspect,
                bounds.Width,
                gutter + GetWidestTextWidth (content, transcript.Format, font));
        }

        Extent area = new (
            bounds.X + indent,
            bounds.Y + padding.Top,
            MathF.Max (1f, bounds.Width - indent - padding.Right),
            MathF.Max (1f, bounds.Height - padding.Top - padding.Bottom));
        int visibleLines = Math.Max (1, transcript.VisibleLines);
        // The descent is reserved once below the last slot so its descenders are not clipped; for
        // example a height of 300, a descent of 6 and 6 lines gives a step of 49.
        float step = (area.Height - metrics.Descent) / visibleLines;

        // An explicit slot takes precedence over the uniform fit, so the dominant line remains centred without rescaling its neighbours.
        if (transcript.SlotHeight is float slotHeight && slotHeight > 0f)
        {
            step = slotHeight;

            // Capped at the area height, so a slot too tall to fit overflows the clip instead of
            // the area growing past it.
            float occupiedHeight = MathF.Min (area.Height, step * visibleLines + metrics.Descent);

            area = new Extent (
                area.X,
                area.Y + ((area.Height - occupiedHeight) / 2f),
                area.Width,
                occupiedHeight);
        }

        // Defaults to the middle slot; 5 lines give 2, 4 lines give 1.5, which centres between two
        // slots.
        float anchorSlot = transcript.AnchorSlot ?? (visibleLines - 1) / 2f;
        float offset = state.LineOffset - anchorSlot;
        // Ascent is negative in Skia, so this centres the glyph box vertically within each slot.
        float baselineOffset = (step / 2f) - ((metrics.Ascent + metrics.Descent) / 2f);
        float textLeft = area.Left;
        float gutterX = 0f;
        string[]? gutterLabels = null;

        if (transcript.IncludePageLines)
        {
            // Gutter labels are right-aligned at this x, so their right edges line up regardless
            // of digit count.
            gutterX = textLeft + gutterWidth;
            textLeft = gutterX + transcript.PageLineGap;
            gutterLabels = GetGutterLabels (content);
        }

        using SKPaint paint = new () { IsAntialias = true };
        SKColor inactive = transcript.Foreground.ToSKColor ();
        SKColor dimmed = transcript.DimmedForeground.ToSKColor ();
        int emphasizedLines = Math.Max (1, transcript.EmphasizedLines);

        // Paints the emphasis band behind the lines starting at the anchor slot, clipped to the viewport.
        Color emphasized = state.CurrentLine >= 0 && state.CurrentLine < content.Lines.Length
            ? content.Lines[state.CurrentLine].Background ?? transcript.EmphasizedBackground
            : transcript.EmphasizedBackground;

        // Skipped when the band would match the background, saving a redundant fill.
        if (emphasized != transcript.Background)
        {
            float emphasizedTop = area.Top + (anchorSlot * step);

            using SKPaint emphasizedPaint = new () { Color = emphasized.ToSKColor () };
            canvas.DrawRect (new SKRect (bounds.Left, emphasizedTop, bounds.Right, emphasizedTop + (step * emphasizedLines)), emphasizedPaint);
        }
        // Floor and ceiling widen the range by one line on each side so partially scrolled lines
        // at the edges are still drawn.
        int first = Math.Max (0, (int)MathF.Floor (offset));
        int last = Math.Min (content.Lines.Length - 1, (int)MathF.Ceiling (offset + visibleLines));

        for (int index = first; index <= last; index++)
        {
            // Drops the extra line the ceiling admits when the offset is already whole.
            if (index - offset >= visibleLines)
            {
                continue;
            }

            TranscriptContentLine line = content.Lines[index];
            float baseline = area.Top + (((index - offset) * step) + baselineOffset);

            // Rounded rather than truncated so the band selects the line that has actually crossed the
            // anchor slot.
            float distance = MathF.Round (index - offset - anchorSlot);
            bool emphasizedLine = distance >= 0f && distance < emphasizedLines;
            // A per-line foreground overrides both the emphasized and dimmed colours.
            paint.Color = line.Foreground?.ToSKColor () ?? (emphasizedLine ? inactive : dimmed);

            if (gutterLabels is not null)
            {
                canvas.DrawText (
                    gutterLabels[index],
                    gutterX,
                    baseline,
                    SKTextAlign.Right,
                    font,
                    paint);
            }

            canvas.DrawText (
                line.Text,
                textLeft + line.Outdent,
                baseline,
                SKTextAlign.Left,
                font,
                paint);
        }
    }

    private static TimeSpan GetClockPosition (ClockSnapshot? clocks, SemanticKey clockKey)
    {
        if (clocks is null)
        {
            return TimeSpan.Zero;
        }

        foreach (PlaybackClockInfo clock in clocks.Clocks)
        {
            if (clock.Key == clockKey)
            {
                return clock.Position;
            }
        }

        return TimeSpan.Zero;
    }

    /// <summary>
    /// Lazily materialises a content record's per-line timings, caching them for the lifetime of
    /// the content instance so per-frame rendering avoids re-walking entries.
    /// </summary>
    private static ImmutableArray<TimeRange> GetLineTimes (TranscriptContent content)
    {
        // The cache stores object because ImmutableArray is a struct and ConditionalWeakTable
        // requires a reference value, so it is boxed here and unboxed on read.
        return (ImmutableArray<TimeRange>)_lineTimes.GetValue (content, static c => c.GetLineTimes ());
    }

    /// <summary>
    /// Returns the widest <c>indent + text</c> advance across the content's lines, cached per
    /// content and invalidated when the transcript's font changes.
    /// </summary>
    private static float GetWidestTextWidth (TranscriptContent content, TextFormat format, SKFont font)
    {
        // A cached entry with a different format is recomputed and replaced rather than kept
        // alongside.
        if (_widestTexts.TryGetValue (content, out WidestText? cached) && cached.Format == format)
        {
            return cached.Width;
        }

        float width = 0f;

        foreach (TranscriptContentLine line in content.Lines)
        {
            // The maximum starts at 0, so the result is never negative even if every outdent is.
            width = MathF.Max (width, font.MeasureText (line.Text) + line.Outdent);
        }

        _widestTexts.AddOrUpdate (content, new WidestText (format, width));

        return width;
    }

    /// <summary>
    /// Returns the content's canonical <c>page:line</c> gutter strings, formatted once per revision.
    /// The line is zero-padded to two digits; the page is left unpadded.
    /// </summary>
    private static string[] GetGutterLabels (TranscriptContent content)
    {
        return _gutterLabels.GetValue (content, static c =>
        {
            string[] labels = new string[c.Lines.Length];

            for (int i = 0; i < labels.Length; i++)
            {
                // For example page 12, line 3 gives "12:03"; lines of 100 or more print all digits
                // and can exceed the template width.
                labels[i] = $"{c.Lines[i].Page}:{c.Lines[i].Line:00}";
            }

            return labels;
        });
    }
}
