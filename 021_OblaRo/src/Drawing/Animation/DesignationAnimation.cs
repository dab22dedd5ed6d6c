/*
 * Loads and unloads one designation scene on a script canvas. On load it fetches the media
 * drawings for the scene record and uses the first audiovisual drawing's timeline. If that
 * timeline is missing or its media has failed, it builds a fallback timeline that spans the
 * scene's duration. It binds that timeline as the scene timeline source, then, inside one
 * repository read context, adds scrolling transcript text elements, a video element and, if
 * enabled, link elements to their canvas containers. Unload removes the elements from the same
 * containers, releases the references taken during load and resets the timelines. Video-time
 * positions become presentation times by subtracting VideoRange.Begin and adding Range.Begin.
 */
using System.Diagnostics;
using OblaRo.Collections;
using OblaRo.Data;
using OblaRo.Drawing.Shapes;
using OblaRo.Extensions;
using OblaRo.Models;
using OblaRo.Services;
using OblaRo.Settings;

namespace OblaRo.Drawing.Animation;

public class DesignationAnimation: MediaAnimation, IDesignationAnimation
{
    #region Private Methods

    /// <summary>
    /// The timeline is chosen and bound before any element is built, because the text drawings are
    /// created against that same timeline object. All canvas additions happen inside the
    /// notification-suspension scope.
    /// </summary>
    protected override async Task OnLoad(ICaseContext caseContext, CancellationToken token = default)
    {
        token.ThrowIfCancellationRequested();

        Stopwatch timer = Stopwatch.StartNew();

        using (BeginNotifySuspensionScope(false))
        {
            // Record returns SceneRecord with a null-forgiving operator, so a null record is
            // filtered out here rather than passed on.
            ReferenceHoldingList<MediaDrawing> drawings = await CanvasContext.MediaProvider.GetMediaDrawings(
                ReadOnlyArray.AsReadOnlyArrayOfWhereNotNull(Record),
                false,
                CanvasContext,
                token);

            AudiovisualDrawing? videoDrawing = drawings.ReadOnly.OfType<AudiovisualDrawing>().FirstOrDefault();
            ITimeline? timeline = videoDrawing?.Timeline;
            TimeRange timelineRange = VideoRange;

            // For example, a scene lasting 30 seconds with failed media gets a timeline covering 0
            // to 30 seconds, which starts at zero rather than at VideoRange.Begin.
            if (timeline == null || (videoDrawing?.HasFailedMedia ?? false))
            {
                timelineRange = new TimeRange(TimeSpan.Zero, SceneRecord?.Duration ?? TimeSpan.Zero);
                timeline = new Timeline(true, timelineRange);
                WaitTimeline = timeline;
            }

            await SetSceneTimelineSource(timeline, timelineRange);
            VideoTimeline = timeline;

            using (IRepositoryReadContext repo = await caseContext.Repository.OpenRead())
            {
                await LoadTextElements(timeline, repo);
                await LoadVideoElement(videoDrawing);

                if (Settings.EnableDocumentLinks && !Canvas.HideAllLinks)
                {
                    await LoadLinkElements(repo);
                }
            }

            // Clears the holding list once its drawings have been handed to the elements built
            // above.
            drawings.Clear();
        }

        timer.Stop();
    }

    /// <summary>
    /// Mirrors OnLoad. Text and link elements took a reference only on their first element, so only
    /// the first one has its reference released here. The video element leaves its container first,
    /// but its reference is released last.
    /// </summary>
    protected override async Task OnUnload()
    {
        if (VideoEl is not null)
        {
            await Canvas.Elements.Remove(Canvas.VideoElementContainer, VideoEl, false);
        }

        if (TextEls is { Count: > 0 })
        {
            await Canvas.Elements.Remove(Canvas.TextElementContainer, TextEls, true);

            ScriptElement? textEl = TextEls.FirstOrDefault();

            if (textEl is not null)
            {
                await textEl.RemoveReference();
            }

            // Replacing the arrays with empty ones keeps the Count checks working on a second
            // unload.
            TextEls = ReadOnlyArray<LinkElement>.Empty;
        }

        if (LinkEls is { Count: > 0 })
        {
            await Canvas.Elements.Remove(Canvas.MediaElementContainer, LinkEls, true);

            LinkElement? linkEl = LinkEls.FirstOrDefault();
            
            if (linkEl is not null)
            {
                await linkEl.RemoveReference();
            }

            LinkEls = ReadOnlyArray<LinkElement>.Empty;
        }

        if (VideoEl is not null)
        {
            await VideoEl.RemoveReference();
            VideoEl       = null;
        }

        // The timelines are reset to new, empty Timeline instances, except VideoTimeline, which
        // goes back to null.
        Timeline = new Timeline();
        VideoTimeline = null;
        SceneTimeline.Source = new Timeline();
    }

    /// <summary>
    /// Does nothing when there is no audiovisual drawing, leaving VideoEl null.
    /// </summary>
    private async Task LoadVideoElement(AudiovisualDrawing? video)
    {
        if (video is not null)
        {
            // canHideVideo needs the scrolling text to be visible and the attributes not to set
            // ScrollText to false; null attributes count as allowing it. hideVideo defaults to
            // false when there are no attributes.
            bool canHideVideo = Settings.ScrollingTextSettings.IsVisible && Designation.Attributes is not { ScrollText: false };
            bool hideVideo    = Designation.Attributes?.HideVideo ?? false;

            video.IsVisible = true; // Always, else the inner element below won't be visible

            CanvasDrawing drawing = video;

            // A video stream gets a masked container 792 units high whose width follows the aspect
            // ratio; a ratio of about 1.778 gives about 1408. Media without a video stream is used
            // as is.
            if (video.Media.Info.VideoStream is { } videoStream)
            {
                const float height       = 792.0f;
                float       width        = height * videoStream.Aspect.Ratio;
                Rectangle   innerRect    = new Rectangle(0.0f, 0.0f, width, height);
                DrawingContainer inner = new DrawingContainer(CanvasContext)
                {
                    AutoGenerateMask = true,
                    Shape            = innerRect,
                    Layout = new FitLayout
                    {
                        Fit = Fit.Scaled,
                        HorizontalAlign = HorizontalAlign.Fit,
                        VerticalAlign = VerticalAlign.Fit
                    }
                };
                
                inner.Children.Add(video);

                drawing = inner;
            }

            // The element starts at the start of the animation's presentation range.
            VideoEl = new MediaElement(
                Range.Begin,
                drawing,
                canHideVideo,
                hideVideo,
                CanvasContext
            );

            await VideoEl.AddReference();
            await Canvas.Elements.Add(Canvas.VideoElementContainer, VideoEl);
        }
    }

    /// <summary>
    /// When the designation has no children, it returns before touching LinkEls.
    /// </summary>
    private async Task LoadLinkElements(IRepositoryReadContext repo)
    {
        if (!Designation.HasChildren)
            return;

        IReadOnlyArray<Link>    children = await Designation.GetChildren(repo, true);
        // Keeps only links that start inside the designation's time range and sorts them by start
        // time.
        IReadOnlyArray<Link>    links    = children.Where(l => Designation.TimeRange.Contains(l.StartTime)).OrderBy(c => c.StartTime).ToReadOnly();
        List<LinkElement> linkEls  = new List<LinkElement>();

        for (int i = 0; i < links.Count; i++)
        {
            Link      link = links[i];
            // Example: a link at 65 s with VideoRange.Begin at 60 s and Range.Begin at 10 s is
            // shown at 15 s. Deleted links are skipped after this, so they get no element.
            TimeSpan offset = link.StartTime - VideoRange.Begin + Range.Begin;
            if (link.IsDeleted)
                continue;
            
            LinkElement el = new LinkElement(offset, link, CanvasContext);

            // As with the text elements, a reference is taken only on the first kept element.
            if (linkEls.Count == 0)
            {
                await el.AddReference();
            }
            
            linkEls.Add(el);
            
            await Canvas.Elements.Add(Canvas.MediaElementContainer, el);
        }

        LinkEls = linkEls.AsReadOnlyArray();
    }
    
    /// <summary>
    /// Runs only when the designation's grandparent exists and that deposition's transcript is
    /// synced. The lines are split into sets of 25, and each set gets its own scrolling text
    /// element, padded with lineCount lines on both sides.
    /// </summary>
    private async Task LoadTextElements(ITimeline timeline, IRepositoryReadContext repo)
    {
        if (Designation?.Parent?.Parent is { } deposition && MediaRecord.IsTranscriptSynced(deposition))
        {
            int lineCount           = Settings.ScrollingTextSettings.LineCount;
            IReadOnlyArray<TranscriptLine> lines = Designation.GetDesignationLines();
            // Example: LineCount 5 gives ceil(2.5) = 3 adjacent lines to merge from neighbouring
            // scenes.
            int adjacentLineCount = Settings.ScrollingTextSettings.ShowAdjacentDesignationText
                ? (int) Math.Ceiling(Settings.ScrollingTextSettings.LineCount / 2.0f)
                : 0;
            // Example: 60 lines plus 3 adjacent lines gives ceil(63 / 25) = 3 sets.
            int       sourceLineSetCount     = (int) Math.Ceiling((float)(adjacentLineCount + lines.Count) / 25);
            List<ScriptElement> scriptTextElements = new List<ScriptElement>();

            for (int i = 0; i < sourceLineSetCount; i++)
            {
                int               mergeBeginIndex    = Math.Max(0, i * 25 - adjacentLineCount);
                int               mergeEndIndex      = Math.Min(lines.Count - 1, mergeBeginIndex + 25);
                int               beginLinesIndex    = Math.Max(0, mergeBeginIndex - lineCount);
                int               endLinesIndex      = Math.Min(lines.Count - 1, mergeEndIndex + lineCount);
                int               linesToDisplay     = (endLinesIndex - beginLinesIndex) + 1;
                IReadOnlyArray<TranscriptLine> lineSet       = lines.Skip(beginLinesIndex).Take(linesToDisplay).ToReadOnly();
                // Lines from the previous scene are merged only into the first set, and only when
                // this scene was auto-advanced to or is the first scene. Lines from the next scene
                // are merged only into the last set, and only when auto-advance is on.
                int               mergeFromPrevious  = ((DidAutoAdvanceTo || Index == 0) && i == 0) ? adjacentLineCount : 0;
                int               mergeFromNext      = (IsAutoAdvance && i == sourceLineSetCount - 1) ? adjacentLineCount : 0;
                ScrollingTextDrawing? textDrawing        = await CreateText(lineSet, timeline, mergeFromPrevious, mergeFromNext, repo);

                if (textDrawing is not null)
                {
                    // Compute presentation offset from the scroll position in video-time
                    TimeSpan textOffset = i > 0
                        ? lines[mergeBeginIndex].VideoRange.Begin - VideoRange.Begin + Range.Begin
                        : Range.Begin;

                    ScriptElement? scriptTextElement = new ScriptElement(textOffset, textDrawing, CanvasContext);

                    // Only hold a reference on the initial element.

                    if (i == 0)
                    {
                        await scriptTextElement.AddReference();
                    }

                    scriptTextElements.Add(scriptTextElement);

                    await Canvas.Elements.Add(Canvas.TextElementContainer, scriptTextElement);
                    scriptTextElement = null;
                }
            }

            TextEls  = scriptTextElements.AsReadOnlyArray();
        }
    }

    /// <summary>
    /// Returns null for an empty line set. The main range runs from the first line's video start to
    /// the last line's video end. Lines from earlier designations are placed before it and lines
    /// from later ones after it.
    /// </summary>
    private async Task<ScrollingTextDrawing?> CreateText(
        IReadOnlyArray<TranscriptLine> lines,
        ITimeline                timeline,
        int                      mergeFromPrevious,
        int                      mergeFromNext,
        IRepositoryReadContext   repo)
    {
        if (lines.Count == 0)
            return null;

        IReadOnlyArray<Highlighter> highlighters = CanvasContext.MediaContext!.TranscriptToolkit.Highlighters;

        ScrollingTextDrawing textDrawing = new ScrollingTextDrawing(CanvasContext)
        {
            Timeline = timeline
        };
        
        this.Settings.ScrollingTextSettings.CopyTo(textDrawing.Settings, true);

        // The id is -1 when there is no Limit, and then no highlighter may match.
        int             highlighterId = Designation.Limit?.HighlighterId ?? -1;
        Highlighter? highlighter   = highlighters.FirstOrDefault(h => h.Id == highlighterId); // Might be null
        ScrollingTextRange   textRange     = new ScrollingTextRange(lines, new TimeRange(lines.First().VideoRange.Begin, lines.Last().VideoRange.End), TimeSpan.Zero, highlighter!, true);
        List<ScrollingTextRange> ranges        = new List<ScrollingTextRange>
        {
            textRange
        };

        if (mergeFromPrevious > 0)
        {
            // Walks back from the previous scene and takes trailing lines until the requested
            // count is used up. Non-designation scenes are passed over. A designation with no
            // lines stops the walk.
            for (int i = Index - 1; i >= 0 && mergeFromPrevious > 0; i--)
            {
                ISceneRecord? sceneRecord = Index == 0 ? null : await Canvas.Script.GetChildAt(i, repo) as ISceneRecord;
                IMediaRecord? record      = sceneRecord?.Attachment;

                if (record is Designation designation)
                {
                    if (designation.GetDesignationLines(false).Count() == 0)
                        break;

                    IReadOnlyArray<TranscriptLine> designationLines = designation.GetDesignationLines(false);

                    // Example: 10 lines with 3 wanted skips 7 and takes the last 3. If fewer lines
                    // exist than wanted, a negative Skip returns them all.
                    designationLines = designationLines.Skip(designationLines.Count - mergeFromPrevious).Take(mergeFromPrevious).ToReadOnly();

                    if (designationLines.Count > 0)
                    {
                        mergeFromPrevious -= designationLines.Count;

                        TimeSpan          presentationOffset = -TimeSpan.FromDays(1);
                        Highlighter? sublineHighlighter = highlighters.FirstOrDefault(h => h.Id == designation.Limit?.HighlighterId);
                        ScrollingTextRange   subline            = new ScrollingTextRange(designationLines, TimeRange.Empty, presentationOffset, sublineHighlighter!, false);

                        // Inserting at the front while walking backwards keeps earlier scenes
                        // ahead of later ones.
                        ranges.Insert(0, subline);
                    }
                }
            }
        }

        if (mergeFromNext > 0)
        {
            // Walks forward from the next scene and takes leading lines until the count is used
            // up, appending them in scene order.
            for (int i = Index + 1; i < Canvas.Script.ChildCount && mergeFromNext > 0; i++)
            {
                ISceneRecord? sceneRecord = Index == Canvas.Script.ChildCount - 1 ? null : await Canvas.Script.GetChildAt(i, repo) as ISceneRecord;
                IMediaRecord? record      = sceneRecord?.Attachment;

                if (record is Designation designation)
                {
                    if (designation.GetDesignationLines(false).Count() == 0)
                        break;

                    var designationLines = designation.GetDesignationLines(false).Take(mergeFromNext).ToReadOnly();
                    if (designationLines.Count > 0)
                    {
                        mergeFromNext -= designationLines.Count;

                        TimeSpan          offset             = TimeSpan.FromDays(1);
                        Highlighter? sublineHighlighter = highlighters.FirstOrDefault(h => h.Id == designation.Limit?.HighlighterId);
                        ScrollingTextRange   subline            = new ScrollingTextRange(designationLines, new TimeRange(TimeSpan.FromDays(2), TimeSpan.FromDays(3)), offset, sublineHighlighter!, false);

                        ranges.Add(subline);
                    }
                }
            }
        }

        textDrawing.Ranges.AddRange(ranges.AsReadOnlyArray());
        
        return textDrawing;
    }

    #endregion
    #region Public Properties

    /// <summary>
    /// The text elements are set on load and replaced with an empty array on unload.
    /// </summary>
    protected IReadOnlyArray<ScriptElement>? TextEls { get; set; }

    protected IReadOnlyArray<LinkElement>? LinkEls { get; set; }

    /// <summary>
    /// VideoEl is null when the drawing had no audiovisual media or after unload.
    /// </summary>
    protected ScriptElement? VideoEl { get; set; }

    /// <summary>
    /// VideoTimeline holds the timeline chosen on load, including the fallback timeline, and is
    /// null after unload.
    /// </summary>
    public ITimeline? VideoTimeline { get; private set; }

    public Designation Designation { get; }
    protected DesignationSettings Settings => Canvas.DesignationSettings;

    /// <summary>
    /// VideoRange is the designation's time range in source video, captured once at construction.
    /// </summary>
    public TimeRange VideoRange { get; }

    public ISceneRecord Record => SceneRecord!;

    #endregion

    #region Constructors

    /// <summary>
    /// The presentation range is the record's time range shifted by presentationOffset.
    /// </summary>
    public DesignationAnimation(ISceneRecord record, Designation designation, TimeSpan presentationOffset, int index, ScriptCanvas container)
        : this(record, designation, record.TimeRange.Offset(presentationOffset), index, container)
    {
    }

    public DesignationAnimation(ISceneRecord record, Designation designation, TimeRange presentationRange, int index, ScriptCanvas container)
        : base(record, presentationRange, index, container)
    {
        Designation = designation;
        VideoRange  = Designation.TimeRange;
    }

    #endregion
    #region Public Methods

    public override string ToString()
    {
        return $"{{{SceneRecord?.Barcode} {this.ToDiagnostic(Canvas)}}}";
    }

    #endregion
}
