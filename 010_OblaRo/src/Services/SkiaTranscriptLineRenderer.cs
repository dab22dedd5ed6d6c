/*
 * Turns a designation scene's transcript lines into a scrolling-text video. Write holds the case
 * context on a background task, has WriteFrames produce numbered PNG frames in a temporary folder,
 * and then encodes them at the NTSC rate. WriteFrames gathers the current designation's lines and,
 * optionally, lines from neighbouring scenes. It pairs each group with a style, and RenderLines
 * rasterizes every line to an SKImage and builds a vertical-offset animation timed to the lines'
 * video times. SaveFrames samples that animation once per frame and draws only the frames whose
 * offset changed. The line images are created in RenderLines and disposed in WriteFrames.
 */
using OblaRo.Collections;
using OblaRo.Data;
using OblaRo.Drawing;
using OblaRo.Drawing.Animation;
using OblaRo.Extensions;
using OblaRo.IO;
using OblaRo.Media;
using OblaRo.Models;
using OblaRo.Settings;
using OblaRo.Spatial;
using OblaRo.Threading;
using OblaRo.Transcripts;
using SkiaSharp;

namespace OblaRo.Services;

/// <summary>
/// Provides rendering for Transcript text using SkiaSharp and <see cref="OblaRo.Drawing"/> entities.
/// </summary>
[ServiceRegistration(CreationPolicy.Auto, typeof(ITranscriptLineRenderer))]
public class SkiaTranscriptLineRenderer : CaseScopedService, ITranscriptLineRenderer
{
    /// <summary>
    /// Holds one run of lines that share a text style and background. Images runs parallel to
    /// Lines, with the same length, and RenderLines fills slot i with the rendered image of line i.
    /// Only a range with UseForKeyFrames set drives the scroll animation.
    /// </summary>
    private class TranscriptLineRenderRange
    {
        public TranscriptLineRenderRange(IReadOnlyArray<TranscriptLine> lines, TextStyle style, Brush background, bool useForKeyframes)
        {
            Lines = lines;
            Images = new SKImage[lines.Count];

            TextStyle = style;
            Background = background;
            UseForKeyFrames = useForKeyframes;
        }

        public bool UseForKeyFrames { get; }
        public Brush Background { get; set; }
        public TextStyle TextStyle { get; }
        public IReadOnlyArray<TranscriptLine> Lines { get; }
        public SKImage[] Images { get; }
    }

    /// <summary>
    /// Lets PropertyAnimation read and write TranscriptLineRender.OffsetY through boxed floats, so
    /// keyframe interpolation moves the scroll position.
    /// </summary>
    private class TranscriptLineRenderYProperty : AnimatablePropertyBase<TranscriptLineRender, IBoxed<float>>
    {
        public TranscriptLineRenderYProperty()
        {
        }

        public override void SetValue(TranscriptLineRender instance, IBoxed<float> value) => instance.OffsetY = value.Value;
        public override IBoxed<float> GetValue(TranscriptLineRender instance) => Boxed.Box(instance.OffsetY);
    }

    /// <summary>
    /// Flattens all ranges into one row list in range order: earlier scenes first, then the current
    /// designation, then later scenes. The row index is the row position used by SaveFrames. The
    /// emphasized render is built from ranges with the same line arrays, so its rows match the
    /// normal render row for row.
    /// </summary>
    private class TranscriptLineRender
    {
        public readonly struct RenderedTranscriptLine
        {
            public RenderedTranscriptLine(TranscriptLine line, SKImage image, TranscriptLineRenderRange range)
            {
                Line = line;
                Image = image;
                Range = range;
            }

            public TranscriptLineRenderRange Range { get; }
            public TranscriptLine Line { get; }
            public SKImage Image { get; }
        }

        public TranscriptLineRender(IReadOnlyArray<TranscriptLineRenderRange> ranges)
        {
            var list = new List<RenderedTranscriptLine>();

            foreach (TranscriptLineRenderRange range in ranges)
            {
                for (int i = 0; i < range.Lines.Count; i++)
                {
                    list.Add(new RenderedTranscriptLine(range.Lines[i], range.Images[i], range));
                }
            }

            this.Lines = list.AsReadOnlyArray();

            // The animation is bound to this instance here; its keyframes are filled in later by
            // RenderLines.
            OffsetYAnimation = PropertyAnimation.Create<TranscriptLineRender, IBoxed<float>>(new TranscriptLineRenderYProperty());
            OffsetYAnimation.Target = this;
        }

        public IReadOnlyArray<RenderedTranscriptLine> Lines { get; }
        public float OffsetY { get; set; }
        public float MaxLineWidth { get; set; }
        public float RowHeight { get; set; }
        public IPropertyAnimation<TranscriptLineRender, IBoxed<float>> OffsetYAnimation { get; }
    }

    public SkiaTranscriptLineRenderer(ICaseContextSource caseContext, IMediaProvider mediaProvider, ITranscriptToolkit transcriptToolkit, Lazy<IOblaRoContext> oblaRoContext)
        : base(caseContext, oblaRoContext)
    {
        MediaProvider = mediaProvider;
        TranscriptToolkit = transcriptToolkit;
    }

    private ITranscriptToolkit TranscriptToolkit { get; }
    private IMediaProvider MediaProvider { get; }

    public Task Write(ISceneRecord designationScene, TimeRange range, string outputPath, float fullWidth, float maxTextX, float resolutionScale, ScrollingTextSettings settings, IExecutionStatus status)
    {
        // Progress is split evenly: the first half goes to writing frames and the second half to
        // encoding.
        return Task.Run(async () =>
        {
            // If the case context can no longer be held, the whole operation is reported as
            // cancelled.
            if (!CaseContext.TryHold(out var caseContext))
                throw new OperationCanceledException();

            using (caseContext)
            {
                // Frames live only in this temporary folder, which is disposed once encoding
                // finishes.
                using var tempFolder = new TempFolder(OblaRoContext.FileManager);

                var fps = FrameRates.Ntsc;
                using (var repo = await caseContext.Repository.OpenRead())
                {
                    await WriteFrames(designationScene, range, tempFolder.Path, fullWidth, maxTextX, resolutionScale, fps.Quotient, settings, repo, status.ToRange(0.5f));
                }

                var encSettings = new FFmpegEncoderSettings();
                encSettings.SetDefaults();

                var encParam = encSettings.EncodingParameters;
                encParam.VideoFramesPerSecond = fps;

                var enc = MediaProvider.GetAudiovisualEncoder();
                // This printf-style pattern matches the nine-digit, zero-padded file names that
                // SaveFrames writes, starting at 000000001.png.
                var inputPath = Path.Combine(tempFolder.Path, "%09d.png");
                await enc.EncodeFramesToVideo(inputPath, outputPath, encParam, status.ToRange(0.5f));

                status.PercentComplete = 1;
            }
        });
    }

    public async Task WriteFrames(ISceneRecord designationScene, TimeRange range, string folderPath, float fullWidth, float maxTextX, float resolutionScale, float fps, ScrollingTextSettings settings, IRepositoryReadContext repo, IExecutionStatus status)
    {
        // The scene must carry a Designation. The chain designation → segment → deposition →
        // transcript supplies both the line data and the sibling segments used for time lookup.
        var designation = designationScene.Attachment as Designation;
        Guard.IsNotNull(designation);

        Directory.CreateDirectory(folderPath);

        var segment = designation!.Parent;
        var depo = segment?.Parent;
        var transcript = depo?.Transcript;

        if (depo == null || transcript == null)
            throw new Exception("Missing transcript.");

        if (!(transcript.FileExists))
            throw new Exception("Transcript file not found.");

        var allSegments = await depo.GetChildren(repo);

        var visibleLineCount = settings.LineCount;
        // Neighbour lines fill about half the visible window, rounded up. For example, LineCount 5
        // gives 3 and LineCount 4 gives 2. A side with no neighbouring scene gets 0.
        var mergeAdjacentLinesCount = settings.ShowAdjacentDesignationText ? (int)Math.Ceiling(settings.LineCount / 2f) : 0;
        var script = designationScene.Parent ?? throw new InvalidOperationException("Scene has no parent script.");
        var sceneIndex = script.Children.IndexOf(designationScene);
        var mergeFromPrevious = sceneIndex > 0 ? mergeAdjacentLinesCount : 0;
        var mergeFromNext = sceneIndex < script.ChildCount - 1 ? mergeAdjacentLinesCount : 0;
        var hasEmphasized = settings.EmphasizedLineCount > 0;

        var normalRanges = new List<TranscriptLineRenderRange>();
        var emphasizedRanges = new List<TranscriptLineRenderRange>();

        // Walks backwards through earlier scenes, taking the last lines still needed from each
        // one. Each group is inserted at the front so the rows stay in order. The walk stops once
        // the quota is used up. Scenes whose attachment is not a Designation are passed over.
        if (mergeFromPrevious > 0)
        {
            for (int i = sceneIndex - 1; i >= 0 && mergeFromPrevious > 0; i--)
            {
                var previousScene = sceneIndex == 0 ? null : await script.GetChildAt(i, repo) as ISceneRecord;
                var previousScript = previousScene?.Attachment as Designation;

                if (previousScript != null)
                {
                    var previousLines = previousScript.GetDesignationLines();

                    previousLines = previousLines.Skip(previousLines.Count - mergeFromPrevious).Take(mergeFromPrevious).ToReadOnly();

                    if (previousLines.Count > 0)
                    {
                        mergeFromPrevious -= previousLines.Count;
                        normalRanges.Insert(0, CreateRenderRange(previousLines, previousScript, false, false, settings));
                        if (hasEmphasized)
                        {
                            emphasizedRanges.Insert(0, CreateRenderRange(previousLines, previousScript, true, false, settings));
                        }
                    }
                }
            }
        }

        // The requested range is relative to the segment, so it is shifted by the segment's start
        // to give transcript time before the begin and end lines are looked up.
        var transcriptTimeRange = range.Offset(segment!.Limit.StartTime);
        var designationlines = designation.GetDesignationLines();
        var beginIndex = designationlines.FindLineIndex(transcriptTimeRange.Begin, allSegments, true);
        var endIndex = designationlines.FindLineIndex(transcriptTimeRange.End, allSegments, true);

        // Pads the range by one screen of lines on each side, clamped to the designation. For
        // example, indices 10..20 with LineCount 4 become 6..24, or 6..Count-1 if the designation
        // is shorter.
        beginIndex = Math.Max(0, beginIndex - visibleLineCount);
        endIndex = Math.Min(designationlines.Count - 1, endIndex + visibleLineCount);

        var totalLineCount = endIndex - beginIndex + 1;
        var renderLines = designationlines.Skip(beginIndex).Take(totalLineCount).ToReadOnly();

        // Only the current designation's range is flagged for keyframes, so neighbour lines scroll
        // into view but never set timing.
        normalRanges.Add(CreateRenderRange(renderLines, designation, false, true, settings));
        if (hasEmphasized)
        {
            emphasizedRanges.Add(CreateRenderRange(renderLines, designation, true, true, settings));
        }

        if (mergeFromNext > 0)
        {
            for (int i = sceneIndex + 1; i < script.ChildCount && mergeFromNext > 0; i++)
            {
                var nextScene = sceneIndex == script.ChildCount - 1 ? null : await script.GetChildAt(i, repo) as ISceneRecord;
                var nextScript = nextScene?.Attachment as Designation;

                if (nextScript != null)
                {
                    var nextLines = nextScript.GetDesignationLines().Take(mergeFromNext).ToReadOnly();

                    if (nextLines.Count > 0)
                    {
                        mergeFromNext -= nextLines.Count;
                        normalRanges.Add(CreateRenderRange(nextLines, nextScript, false, false, settings));
                        if (hasEmphasized)
                        {
                            emphasizedRanges.Add(CreateRenderRange(nextLines, nextScript, true, false, settings));
                        }
                    }
                }
            }
        }

        var normalRender = RenderLines(normalRanges.AsReadOnlyArray(), resolutionScale, settings, status.ToRange(0.5f));
        var emphasizedRender = emphasizedRanges.Count == 0 ? null : RenderLines(emphasizedRanges.AsReadOnlyArray(), resolutionScale, settings, status.ToRange(0.5f));

        try
        {
            int outputWidth = fullWidth.ToInt32();
            // The frame height is LineCount rows. An odd result is raised by one; for example, 109
            // becomes 110.
            int outputHeight = (visibleLineCount * normalRender.RowHeight).ToInt32();

            if (outputHeight.IsOdd())
                outputHeight += 1;

            var outputSize = new SizeI(outputWidth, outputHeight);
            SaveFrames(normalRender, emphasizedRender, range, folderPath, outputSize, maxTextX, fps, settings, status.ToRange(0.5f));
        }
        finally
        {
            // Every line image from both renders is disposed here, even when SaveFrames throws;
            // nothing else releases them.
            foreach (var line in normalRender.Lines)
            {
                line.Image.Dispose();
            }

            if (emphasizedRender != null)
            {
                foreach (var line in emphasizedRender.Lines)
                {
                    line.Image.Dispose();
                }
            }
        }

        status.PercentComplete = 1;
    }

    /// <summary>
    /// Chooses the normal or emphasized text style and background from the settings. When
    /// highlighter colors are enabled and a highlighter matches the designation's HighlighterId,
    /// the colors are swapped. Normal rows get highlighter-colored text on the background-fill
    /// color, and emphasized rows get background-fill-colored text on the highlighter color. If the
    /// background fill is not a ColorBrush, black stands in for its color. If no highlighter
    /// matches, the settings' own style objects are used unchanged.
    /// </summary>
    private TranscriptLineRenderRange CreateRenderRange(IReadOnlyArray<TranscriptLine> lines, Designation designation, bool isEmphasized, bool useForKeyframes, ScrollingTextSettings settings)
    {
        TextStyle textStyle = isEmphasized ? settings.EmphasizedTextStyle : settings.TextStyle;
        Brush background = isEmphasized ? settings.EmphasizedBackgroundFill : settings.BackgroundFill;

        if (settings.UseHighlighterColor)
        {
            var hilighterId = designation.Limit.HighlighterId;
            var hilighter = TranscriptToolkit.Highlighters.FirstOrDefault(h => h.Id == hilighterId);

            if (hilighter != null)
            {
                var backColor = isEmphasized ? hilighter.Color : ((settings.BackgroundFill as ColorBrush)?.PredominantColor ?? Colors.Black);
                var foreColor = isEmphasized ? ((settings.BackgroundFill as ColorBrush)?.PredominantColor ?? Colors.Black) : hilighter.Color;

                // The style and background are cloned before their colors change, so the shared
                // settings objects are not modified.
                textStyle = (TextStyle)textStyle.Clone(true);
                background = background.Clone(true);

                var fillBrush = textStyle.Fill as ColorBrush;

                // A fill that is not a ColorBrush is replaced with a new solid brush so the
                // foreground color can be applied.
                if (fillBrush == null)
                {
                    fillBrush = new SolidColorBrush();
                    textStyle.Fill = fillBrush;
                }

                fillBrush.PredominantColor = foreColor;

                if (background is not ColorBrush backgroundBrush)
                {
                    backgroundBrush = new SolidColorBrush();
                    background = backgroundBrush;
                }

                backgroundBrush.PredominantColor = backColor;
            }
        }

        return new TranscriptLineRenderRange(lines, textStyle, background, useForKeyframes);
    }

    /// <summary>
    /// Samples the render's offset animation at each output frame and writes a PNG per frame index.
    /// Only frames where the offset changes are actually drawn. Each drawn PNG is reused for the
    /// following frames until the next drawn frame.
    /// </summary>
    private static void SaveFrames(TranscriptLineRender render, TranscriptLineRender? emphasizedRender, TimeRange range, string folderPath, SizeI outputSize, float maxTextX, float fps, ScrollingTextSettings settings, IExecutionStatus status)
    {
        var hasImages = render.Lines.Count > 0;
        Guard.IsTrue(hasImages);

        var lines = render.Lines;
        var lineCount = settings.LineCount;
        var rowHeight = render.RowHeight;
        float lineOffsetX = maxTextX;
        // Centres line images vertically inside their row, using the first image's height for
        // every row. For example, a row of 45 with an image of 30 gives 7.5.
        float lineOffsetY = (render.RowHeight - render.Lines[0].Image.Height) / 2;
        var imageInfo = new SKImageInfo(outputSize.Width, outputSize.Height);
        var imagePaint = new SKPaint();

        var frameTimeMs = (1000f / fps);
        // The count is truncated; for example, 10 s at 30 fps gives 300 frames.
        var frameCount = (int)(range.Duration.TotalSeconds * fps);
        var framesToRender = new List<int>(frameCount / 2);

        float lastOffset = float.MinValue;

        // The first successful sample always differs from float.MinValue, so it is recorded.
        // Frames where sampling fails are not recorded and are covered by the preceding recorded
        // frame's image.
        for (int i = 0; i < frameCount; i++)
        {
            var frameTime = TimeSpan.FromMilliseconds(range.Begin.TotalMilliseconds + (frameTimeMs * i));
            if (render.OffsetYAnimation.TryGetInterpolatedValue(frameTime, out var offset))
            {
                if (offset.Value != lastOffset)
                {
                    framesToRender.Add(i);
                }

                lastOffset = offset.Value;
            }
        }

        var parallelOptions = new ParallelOptions();

        using (imagePaint)
        {
            // Each recorded frame draws on its own surface, so frames can render in parallel. The
            // image paint is shared by all of them.
            Parallel.For(0, framesToRender.Count, parallelOptions, (i) =>
            {
                var frameIndex = framesToRender[i];
                var nextIndex = i < framesToRender.Count - 1 ? framesToRender[i + 1] : frameCount;

                using var surface = SKSurface.Create(imageInfo);
                var canvas = surface.Canvas;

                canvas.Clear(SKColors.Black);

                var frameTime = TimeSpan.FromMilliseconds(range.Begin.TotalMilliseconds + (frameTimeMs * frameIndex));
                if (!render.OffsetYAnimation.TryGetInterpolatedValue(frameTime, out var offset))
                {
                    return;
                }

                // Sets where row 0 sits when the offset is zero. With an odd LineCount a row is
                // centred; with an even one a row starts at the centre line. For example, 5 rows
                // of 40 give (200-40)/2 = 80, which is the middle row.
                var offsetY = settings.LineCount % 2 == 0 ? imageInfo.Height / 2f : (imageInfo.Height - rowHeight) / 2f;
                // Picks the rows that can be on screen, from one row above the top to the bottom
                // edge, then widens the range by the neighbour-line count. For example, offset
                // 400, row 40 and height 200 give rows 9..15, which become 6..18 with a widening
                // of 3, clamped to the row list.
                var firstIndex = (int)Math.Floor(offset.Value / rowHeight) - 1;
                var lastIndex = (int)Math.Floor((offset.Value + imageInfo.Height) / rowHeight);
                var mergeAdjacentLinesCount = settings.ShowAdjacentDesignationText ? (int)Math.Ceiling(settings.LineCount / 2f) : 0;

                firstIndex = Math.Max(0, firstIndex - mergeAdjacentLinesCount);
                lastIndex = Math.Min(lines.Count - 1, lastIndex + mergeAdjacentLinesCount);

                var linePositionY = offsetY + (firstIndex * rowHeight) - offset.Value + lineOffsetY;

                // Backgrounds for all visible rows are painted first, so a row's fill cannot cover
                // text drawn for a neighbouring row.
                for (int lineIndex = firstIndex; lineIndex <= lastIndex; lineIndex++)
                {
                    var line = render.Lines[lineIndex];
                    var image = line.Image;

                    var backRect = new SKRect(0, linePositionY, outputSize.Width, linePositionY + image.Height);
                    using var backPaint = new SKPaint();

                    backPaint.Color = (line.Range.Background as ColorBrush)?.PredominantColor?.ToSKColor() ?? SKColors.Black;
                    backPaint.Style = SKPaintStyle.Fill;

                    canvas.DrawRect(backRect, backPaint);

                    linePositionY += rowHeight;
                }

                linePositionY = offsetY + (firstIndex * rowHeight) - offset.Value + lineOffsetY;

                for (int lineIndex = firstIndex; lineIndex <= lastIndex; lineIndex++)
                {
                    var image = render.Lines[lineIndex].Image;

                    canvas.DrawImage(image, lineOffsetX, linePositionY, imagePaint);

                    linePositionY += rowHeight;
                }

                // Emphasis covers a band of EmphasizedLineCount rows, placed ceil((LineCount -
                // EmphasizedLineCount)/2) rows from the top. For example, LineCount 5,
                // EmphasizedLineCount 1 and row 40 give a band from 80 to 120. Emphasized
                // backgrounds and text are clipped to this band and drawn over the normal rows.
                if (emphasizedRender != null && emphasizedRender.Lines.Count > 0)
                {
                    float emphasizedOffsetLines = (float)Math.Ceiling((settings.LineCount - settings.EmphasizedLineCount) / 2f);
                    float emphHighlightSpanStart = emphasizedOffsetLines * rowHeight;
                    float emphHighlightSpanEnd = emphHighlightSpanStart + (rowHeight * settings.EmphasizedLineCount);
                    linePositionY = offsetY + (firstIndex * rowHeight) - offset.Value;

                    for (int lineIndex = firstIndex; lineIndex <= lastIndex; lineIndex++)
                    {
                        var line = emphasizedRender.Lines[lineIndex];
                        var image = line.Image;
                        // The emphasized fill covers only the overlap between the row and the
                        // band; no rectangle is drawn when that overlap is empty.
                        var highlightTop = Math.Max(linePositionY, emphHighlightSpanStart);
                        var highlightBottom = Math.Min(highlightTop + image.Height, emphHighlightSpanEnd);

                        if (highlightBottom - highlightTop > 0)
                        {
                            var highlightRect = new SKRect(0, highlightTop, outputSize.Width, highlightBottom);
                            using var highlightPaint = new SKPaint();

                            highlightPaint.Color = (line.Range.Background as ColorBrush)?.PredominantColor?.ToSKColor() ?? SKColors.Black;
                            highlightPaint.Style = SKPaintStyle.Fill;

                            canvas.DrawRect(highlightRect, highlightPaint);
                        }

                        linePositionY += rowHeight;
                    }

                    linePositionY = offsetY + (firstIndex * rowHeight) - offset.Value + lineOffsetY;

                    for (int lineIndex = firstIndex; lineIndex <= lastIndex; lineIndex++)
                    {
                        var image = emphasizedRender.Lines[lineIndex].Image;
                        var lineTop = linePositionY;
                        var lineBottom = lineTop + image.Height;

                        if (lineTop < emphHighlightSpanEnd && lineBottom > emphHighlightSpanStart)
                        {
                            float sourceTop = 0;
                            float sourceBottom = image.Height;

                            // Clips the emphasized text image to the band by trimming the source
                            // rectangle by the same amount as the target. For example, a line at
                            // 70 with height 30 and a band starting at 80 draws source rows 10..30
                            // into 80..100.
                            if (lineTop < emphHighlightSpanStart)
                            {
                                sourceTop = emphHighlightSpanStart - lineTop;
                                lineTop = emphHighlightSpanStart;
                            }

                            if (lineBottom > emphHighlightSpanEnd)
                            {
                                sourceBottom -= lineBottom - emphHighlightSpanEnd;
                                lineBottom = emphHighlightSpanEnd;
                            }

                            var sourceRect = new SKRect(0, sourceTop, image.Width, sourceBottom);
                            var targetRect = new SKRect(lineOffsetX, lineTop, lineOffsetX + image.Width, lineBottom);

                            canvas.DrawImage(image, sourceRect, targetRect, imagePaint);
                        }

                        linePositionY += rowHeight;
                    }
                }

                // The frame is encoded once and the same bytes are written to every frame index up
                // to the next recorded frame. Names are 1-based and nine digits long, so frame 0
                // becomes 000000001.png.
                using var img = surface.Snapshot();
                using var saveData = img.Encode();

                for (var n = frameIndex; n < nextIndex; n++)
                {
                    var destPath = Path.Combine(folderPath, $"{(n + 1):000000000}.png");

                    using (var dest = File.OpenWrite(destPath))
                    {
                        saveData.SaveTo(dest);
                    }
                }
            });
        }

        status.PercentComplete = 1;
    }

    /// <summary>
    /// Rasterizes every line of every range into that range's Images and sets the row height from
    /// the font metrics and the LineSpacing setting. It then builds the offset keyframes. The
    /// scroll starts past all rows that come before the keyframe range, so the first current line
    /// is in the reading position.
    /// </summary>
    private static TranscriptLineRender RenderLines(IReadOnlyArray<TranscriptLineRenderRange> ranges, float resolutionScale, ScrollingTextSettings settings, IExecutionStatus status)
    {
        var lineSpacingSetting = settings.LineSpacing;
        int maxTextWidth = 0;
        float lineHeight = 0;

        var keyFrameRange = ranges.FirstOrDefault(r => r.UseForKeyFrames);
        var keyFrameRangeIndex = ranges.IndexOf(keyFrameRange);
        var priorRanges = ranges.Take(keyFrameRangeIndex).ToReadOnly();
        var priorRangesCount = priorRanges.Sum(r => r.Lines.Count);

        foreach (var range in ranges)
        {
            using var paint = range.TextStyle.ToSKPaint();
            paint!.IsAntialias = true;
            paint.Style = SKPaintStyle.Fill;

            using var font = range.TextStyle.ToSKFont()!;
            // Every range uses the font size of the normal text style, scaled by resolutionScale,
            // so normal and emphasized rows share one height. lineHeight is recalculated for each
            // range, and the last range's value sets the row spacing.
            font.Size = settings.TextStyle.Format.FontSize * resolutionScale;
            var metrics = font.Metrics;
            lineHeight = (metrics.Descent - metrics.Ascent) + metrics.Leading;
            // Drawing at -Ascent places the glyph tops at y = 0 of the line image.
            float textY = -metrics.Ascent;
            var textHeight = lineHeight.ToInt32();
            float digitWidth = font.MeasureText("8", null);
            int maxPage = range.Lines.LastOrDefault()?.Page ?? 1;
            float pgLnSeparatorWidth = font.MeasureText(":", null);
            float pgLnGapWidth = settings.PageLineGapWidth;

            Parallel.For(0, range.Lines.Count, (i) =>
            {
                var line = range.Lines[i];
                float x = 0;
                float pgLnWidth = 0f;
                var lineText = line.PrefixedText;
                string? pageLine = null;

                // Right-aligns page numbers to the widest page in the range, using the width of
                // "8" per digit. For example, with maxPage 123 and page 7, the gap is two digit
                // widths. The text then starts after the page digits, the separator, room for two
                // digits and the configured gap.
                if (settings.IncludePageLines)
                {
                    var maxPageLnWidth = 2 * digitWidth;
                    var currPgWidth = line.Page.CountDigits() * digitWidth;
                    var pgInitGap = maxPage.CountDigits() * digitWidth - currPgWidth;

                    pageLine = line.PageLine.ToString();

                    pgLnWidth = pgInitGap;
                    x += pgInitGap + currPgWidth + pgLnSeparatorWidth + maxPageLnWidth + pgLnGapWidth;
                }

                // Lines without a speaker caption are shifted right by SpeakerOutdent, which
                // leaves captioned lines further left.
                if (settings.SpeakerOutdent > 0 && !line.HasSpeakerCaption())
                {
                    x += settings.SpeakerOutdent;
                }

                // Each line image is at least 10 pixels wide and is exactly as tall as the line
                // height.
                var size = Math.Max(10, (int)(x + font.MeasureText(lineText, null)));

                if (size > maxTextWidth)
                {
                    maxTextWidth = size;
                }

                using var surface = SKSurface.Create(new SKImageInfo(size, textHeight));

                var canvas = surface.Canvas;
                // The image is cleared to transparent, so the row background drawn later in
                // SaveFrames shows through behind the text.
                canvas.Clear(new SKColor());
                if (settings.IncludePageLines)
                {
                    Guard.IsNotNull(pageLine);
                    canvas.DrawText(pageLine, pgLnWidth, textY, SKTextAlign.Left, font, paint);
                }
                canvas.DrawText(lineText, x, textY, SKTextAlign.Left, font, paint);

                // The snapshot outlives the surface and is stored in the range; WriteFrames
                // disposes it later.
                var img = surface.Snapshot();
                range.Images[i] = img;
            });
        }

        // RowHeight is the spacing setting times the line height; for example, 1.5 × 30 gives 45.
        float lineSpacing = (lineSpacingSetting * lineHeight);
        TranscriptLineRender producerRender = new TranscriptLineRender(ranges)
        {
            RowHeight = lineSpacing,
            MaxLineWidth = maxTextWidth
        };

        double lineTransitionDuration = settings.LineTransitionDuration.TotalMilliseconds;
        double lineTransitionOffset = settings.LineTransitionOffset.TotalMilliseconds;
        EasingFunction lineTransitionEasing = Easing.Linear;
        float priorOffset = priorRangesCount * lineSpacing;

        // With smooth scrolling off, transitions have no length or shift and use Easing.None.
        if (settings.UseSmoothScrolling == false)
        {
            lineTransitionDuration = 0;
            lineTransitionOffset = 0;
            lineTransitionEasing = Easing.None;
        }

        // The first two keyframes hold the starting offset from time zero until the first current
        // line's video start.
        var firstRenderLine = keyFrameRange.Lines.FirstOrDefault();
        var videoStartTime = firstRenderLine?.VideoStartTime ?? TimeSpan.Zero;
        var propertyKeyFrames = new List<AnimatablePropertyKeyFrame<TranscriptLineRender, IBoxed<float>>>() {
            producerRender.OffsetYAnimation.CreateKeyFrame(Boxed.Box<float>(priorOffset), TimeSpan.Zero),
            producerRender.OffsetYAnimation.CreateKeyFrame(Boxed.Box<float>(priorOffset), videoStartTime)
        };

        // Each current line adds a hold at its row's offset from start to stop. Between one line's
        // stop and the next line's start, the animation moves one row further.
        for (int i = 0; i < producerRender.Lines.Count; i++)
        {
            var renderLine = producerRender.Lines[i];

            if (!renderLine.Range.UseForKeyFrames)
            {
                continue;
            }

            double start, stop;

            // The hold starts after the transition duration, is kept from starting before the line
            // itself, and is moved to stop − 1 if it would pass stop. Both ends are then shifted
            // earlier by the transition offset. For example, a line from 10000 to 14000 ms with
            // duration 300 and offset 100 gives 10200..13899.
            start = renderLine.Line.VideoStartTime.TotalMilliseconds + lineTransitionDuration;
            stop = renderLine.Line.VideoStopTime.TotalMilliseconds - 1;

            if (start < renderLine.Line.VideoStartTime.TotalMilliseconds)
            {
                start = renderLine.Line.VideoStartTime.TotalMilliseconds;
            }
            else if (start >= stop)
            {
                start = stop - 1;
            }

            start -= lineTransitionOffset;
            stop -= lineTransitionOffset;

            // The easing is attached to the start keyframe of each hold.
            propertyKeyFrames.Add(producerRender.OffsetYAnimation.CreateKeyFrame(Boxed.Box<float>(priorOffset), TimeSpan.FromMilliseconds(start), lineTransitionEasing));
            propertyKeyFrames.Add(producerRender.OffsetYAnimation.CreateKeyFrame(Boxed.Box<float>(priorOffset), TimeSpan.FromMilliseconds(stop)));

            // Each later keyframed line sits one row further down the scroll.
            priorOffset += producerRender.RowHeight;
        }

        // The whole keyframe list replaces any existing keyframes in a single call.
        producerRender.OffsetYAnimation.KeyFrames.SetItems(propertyKeyFrames.AsReadOnlyArray());

        status.PercentComplete = 1;

        return producerRender;
    }
}
