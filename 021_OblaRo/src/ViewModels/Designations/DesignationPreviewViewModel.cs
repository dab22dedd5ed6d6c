using System.Collections.Generic;
using System.Threading.Tasks;
using OblaRo.Collections;
using OblaRo.Commands.Playback;
using OblaRo.Extensions;
using OblaRo.Graphics.Composition;
using OblaRo.Logging;
using OblaRo.Models;
using OblaRo.Transcripts;


#nullable enable

namespace OblaRo.ViewModels.Designations;

/// <summary>
/// Derives the page-line range used when a designation's start or stop is set from an outer range,
/// or when it is linked.
/// </summary>
public static class DesignationPageLineBounds
{
    /// <summary>
    /// The end is always the designation's end. The begin comes from the outer range unless that
    /// range is empty or begins after the designation ends.
    /// </summary>
    public static PageLineRange ForStart(PageLineRange outer, PageLineRange designation)
        => new(outer.IsEmpty || outer.Begin > designation.End ? designation.Begin : outer.Begin, designation.End);

    /// <summary>
    /// The begin is always the designation's begin. The end comes from the outer range unless that
    /// range is empty or ends before the designation begins.
    /// </summary>
    public static PageLineRange ForStop(PageLineRange outer, PageLineRange designation)
    {
        var end = outer.IsEmpty || outer.End < designation.Begin ? designation.End : outer.End;
        return new(designation.Begin, end);
    }

    public static PageLineRange ForLink(PageLineRange designation) => designation;
}

/// <summary>Preview window content for a designation: plays the designated media window on the canvas
/// while the transcript lines follow the playback position.</summary>
[ServiceRegistration(CreationPolicy.PerDependency, typeof(IDesignationPreviewViewModel))]
public class DesignationPreviewViewModel : CanvasViewModel, IDesignationPreviewViewModel
{
    private bool _isAlwaysOnTop;
    private OblaRo.Devices.IDisplay? _display;
    private ITranscriptLineViewModel? _currentLine;
    private float _seekRate;
    /// <summary>Position at the last scrolling-text <see cref="CurrentLine"/> refresh (0.1 s threshold).</summary>
    private System.TimeSpan _scrollingTextRefreshLastPosition;
    private readonly System.TimeSpan _scrollingTextRefreshInterval = System.TimeSpan.FromSeconds(0.1);

    public DesignationPreviewViewModel(ICanvasViewModelContext canvasContext)
        : base(canvasContext) =>
        DisplayName = "Preview Designation";

    /// <summary>The segment being previewed.</summary>
    private DepositionSegment? Segment { get; set; }

    /// <summary>The preview transcript lines.</summary>
    private OblaRo.Collections.IReadOnlyArray<ITranscriptLineViewModel>? Lines { get; set; }

    /// <summary>The preview window's start time in seconds.</summary>
    private double StartTime { get; set; }

    /// <summary>The preview window's stop time in seconds.</summary>
    private double StopTime { get; set; }

    /// <summary>The transcript line being read at the current playback position.</summary>
    public ITranscriptLineViewModel? CurrentLine
    {
        get => _currentLine;
        set => Notifier.SetProperty(ref _currentLine, value);
    }

    public bool IsAlwaysOnTop
    {
        get => _isAlwaysOnTop;
        set => Notifier.SetProperty(ref _isAlwaysOnTop, value);
    }

    /// <summary>The display the preview is shown on.</summary>
    public OblaRo.Devices.IDisplay? ShownOn
    {
        get => _display;
        set => Notifier.SetProperty(ref _display, value);
    }

    public float SeekRate
    {
        get => _seekRate;
        set => Notifier.SetProperty(ref _seekRate, value);
    }

    /// <summary>Plays the segment's transcript lines with its media over the window [start, stop].
    /// The values are remembered so the preview can be replayed when the view appears again.</summary>
    public async Task PlayPreview(DepositionSegment segment, IReadOnlyList<ITranscriptLineViewModel> lines, double startTime, double stopTime)
    {
        // Stored before the IsShown check so OnViewAppeared can replay the same window once the
        // view is shown.
        StartTime = startTime;
        StopTime = stopTime;
        Lines = ReadOnlyArray.ToReadOnly(lines);
        Segment = segment;

        if (!IsShown)
            return;

        var proxy = segment.CreateChild();
        proxy.Parent = segment;
        proxy.UseEditedLinesForAllText = true;
        var attributes = proxy.GetAttributes();
        attributes.EditedLines = lines.ToItems();
        attributes.ScrollText = false;
        proxy.Limit = proxy.CreateLimit();
        // Precondition: lines must not be empty, since the first and last entries bound the limit.
        proxy.Limit.FirstPageLine = lines[0].Item.PageLine;
        proxy.Limit.LastPageLine = lines[lines.Count - 1].Item.PageLine;
        proxy.Limit.SetBeginTime(System.TimeSpan.FromSeconds(startTime));
        proxy.Limit.SetEndTime(System.TimeSpan.FromSeconds(stopTime));

        if (Globals.HasFeature_Obsidian)
        {
            await PlayPreviewObsidian(proxy);
            return;
        }

        await Content.Timeline.Pause();
        await Content.ShowMedia(proxy);
        // The view can disappear during this wait, so IsShown is checked again before playback
        // starts.
        await Task.Delay(1000);

        if (!IsShown)
            return;

        var start = System.TimeSpan.FromSeconds(startTime);
        // Playback starts at the window start and stops at the window stop.
        await Content.Timeline.Play(start, System.TimeSpan.FromSeconds(stopTime), null, start);
    }

    /// <summary>Composes <paramref name="proxy"/> on the content host, attaches it, starts the render loop,
    /// seeks to the start of the shown media and starts playback.</summary>
    private async Task PlayPreviewObsidian(Designation proxy)
    {
        // If the case cannot be held, nothing is composed or played. The context is released when
        // the method returns.
        if (!ViewModelContext.Case.TryHold(out var caseContext))
            return;
        using OblaRo.Services.ICaseContext context = caseContext;
        var host = ContentHost;
        var repository = context.Repository;

        var composition = await host.Composer.Compose(proxy, repository);
        // Replace swaps out whatever composition the host was showing before.
        host.Attach(composition, AttachMode.ResetAllClocks);
        host.StartRenderLoop();
        // The seek comes after attaching and starting the render loop, so the play message begins
        // at the shown media's start.
        ObsidianPlayback.SeekToStartOfShownMedia(host, composition);
        host.Post(new PlayMessage(null));
    }

    /// <summary>Keeps <see cref="CurrentLine"/> on the transcript line containing the playback position,
    /// refreshing at most every <see cref="_scrollingTextRefreshInterval"/>.</summary>
    protected override void OnTimelinePositionChanged(System.TimeSpan position)
    {
        base.OnTimelinePositionChanged(position);

        // The position is offset by the segment's limit start. For example, 2 s into playback with
        // a 10 s limit start gives 12 s.
        var elapsed = position + (Segment?.Limit?.StartTime ?? System.TimeSpan.Zero);
        // Abs lets backward seeks trigger a refresh as well as forward progress.
        var delta = System.Math.Abs((elapsed - _scrollingTextRefreshLastPosition).TotalSeconds);
        var lines = Lines ?? ReadOnlyArray<ITranscriptLineViewModel>.Empty;

        if (delta > _scrollingTextRefreshInterval.TotalSeconds)
        {
            _scrollingTextRefreshLastPosition = elapsed;
            // The lines are searched only when the current line no longer contains the position.
            // If no line is found, the previous line stays current.
            if (CurrentLine is null || !CurrentLine.IsInRange(elapsed, false))
            {
                var index = lines.FindLineIndex(elapsed);
                if (index >= 0)
                    CurrentLine = lines[index];
            }
        }
    }

    /// <summary>Replays the remembered preview when the view appears.</summary>
    protected override void OnViewAppeared()
    {
        base.OnViewAppeared();

        if (Segment is { } segment && Lines is { } lines)
            PlayPreview(segment, lines, StartTime, StopTime).HandleFaulted(LogAspect.Playback);
    }

    /// <summary>Stops playback and releases the shown content when the view disappears.</summary>
    protected override void OnViewDisappearing()
    {
        // Segment and Lines are kept, so the preview replays when the view appears again.
        base.OnViewDisappearing();

        if (Globals.HasFeature_Obsidian)
        {
            ObsidianPlayback.Pause(this);
            DetachContentHost().HandleFaulted(LogAspect.Playback);
        }
        else
        {
            Content.Timeline.Pause().HandleFaulted(LogAspect.Playback);
            Content.Clear();
        }
    }

    private async Task DetachContentHost()
    {
        var host = ContentHost;
        // The host is detached before its render loop stops.
        host.Detach();
        await host.StopRenderLoop();
    }
}
