using OblaRo.Graphics.Composition;
using OblaRo.Graphics.Media;
using OblaRo.Graphics.Rendering;
using OblaRo.Logging;
using OblaRo.Presentation.Composition;
using static OblaRo.Log;

using OblaRo.Commands.Playback;

namespace OblaRo.ViewModels.Diagnostics;

/// <summary>
/// Runs the presentation benchmark on the presentation host: the three stages in order,
/// measuring each with the loop's frame statistics and — for the video stage — the active
/// engine's own counters. The watcher's composition is snapshotted first and restored when
/// the run ends, so the operator's live output never sees a benchmark page.
/// </summary>
/// <param name="clipProvider">
/// Produces the benchmark's clip on demand; a <c>null</c> result means no ffmpeg is
/// available and the video stage is skipped with a note.
/// </param>
/// <param name="describeContext">The watcher's one-line context (app version, GPU, adapter, settings).</param>
/// <param name="progress">Reports which stage is running, for the console page's status line.</param>
public sealed class PerformanceBenchmark(
    IPresentationHost host,
    BenchmarkComposer composer,
    Func<CancellationToken, Task<string?>> clipProvider,
    Func<string> describeContext,
    IProgress<string> progress)
{
    /// <summary>The static-page stage — the idle-cost floor the other stages compare against.</summary>
    public static readonly BenchmarkStage StaticPage = new("static", "Static page", TimeSpan.FromSeconds(3));

    /// <summary>The zoom-and-pan stage, one animation pass plus a settle.</summary>
    public static readonly BenchmarkStage ZoomAndPan =
        new("zoom", "Zoom and pan", BenchmarkComposer.ZoomAndPanDuration + TimeSpan.FromMilliseconds(500));

    /// <summary>The video stage — the generated 1080p30 clip.</summary>
    public static readonly BenchmarkStage Video = new("video", "Video 1080p30", TimeSpan.FromSeconds(6));

    /// <summary>The per-stage warm-up before measuring (renders land, the video primes its first frame).</summary>
    public static readonly TimeSpan WarmUp = TimeSpan.FromMilliseconds(750);

    /// <summary>Runs the three stages and restores the previous presentation. Cancellable.</summary>
    public async Task<BenchmarkResult> RunAsync(CancellationToken ct)
    {
        // StartedAt is local wall-clock time, used only for the report title; stage windows are
        // timed with Stopwatch ticks so a clock change cannot skew them.
        var startedAt = DateTime.Now;
        // Snapshotted before anything is attached, so the finally block can put the operator's own
        // output back whatever happens during the stages.
        var previous = host.State.Composition;
        var stages = new List<BenchmarkStageResult>();
        // The harness presents the benchmark page itself, so it keeps the loop running for
        // the run's duration.
        host.StartRenderLoop();
        try
        {
            progress.Report($"Benchmark 1/3 — {StaticPage.Name}…");
            // Pausing first keeps any engine from the operator's output from decoding during the
            // page stage and inflating its idle-cost floor.
            host.Post(new PauseMessage()); // the video engine (if any) rests through the page stage
            host.Attach(composer.ComposePage(), AttachMode.ResetAllClocks);
            stages.Add(await Measure(StaticPage, ct));

            progress.Report($"Benchmark 2/3 — {ZoomAndPan.Name}…");
            host.Attach(composer.ComposeZoomAndPan(), AttachMode.ResetAllClocks);
            host.Post(new PlayMessage());
            stages.Add(await Measure(ZoomAndPan, ct));
            host.Post(new PauseMessage());

            progress.Report($"Benchmark 3/3 — preparing the test clip…");
            string? clip = null;
            string? note = null;
            try
            {
                // Awaited after the zoom stage, so clip generation never overlaps a measured
                // window.
                clip = await clipProvider(ct);
            }
            catch (OperationCanceledException)
            {
                // Cancellation is rethrown so a cancelled run ends through the finally block
                // instead of being reported as a skipped stage.
                throw;
            }
            catch (Exception ex)
            {
                // Any other failure becomes a row note, so the first two stages still come back in
                // the result.
                note = "skipped: " + ex.Message;
                Warning("The benchmark could not prepare its test clip.", details: ex.ToString());
            }

            if (clip is null)
            {
                stages.Add(new BenchmarkStageResult(
                    Video, new FrameStatsSummary(), Presented: 0, Coalesced: 0, HandOffMs: 0,
                    VideoFramesPerSecond: 0, VideoDropped: 0, VideoDelayed: 0, VideoDecoder: null,
                    Note: note ?? "skipped: ffmpeg is not available to generate the clip"));
            }
            else
            {
                progress.Report($"Benchmark 3/3 — {Video.Name}…");
                var video = BenchmarkComposer.ComposeVideo(clip);
                host.Attach(video, AttachMode.ResetAllClocks);
                // Rewinds the shown media so a clip reused across runs starts from its first
                // frame.
                ObsidianPlayback.SeekToStartOfShownMedia(host, video);
                host.Post(new PlayMessage());
                stages.Add(await Measure(Video, ct));
                host.Post(new PauseMessage());
            }
        }
        finally
        {
            host.Post(new PauseMessage());
            // An empty previous root means nothing was presented before the run, so the output is
            // cleared instead of transitioning to a blank page.
            if (previous.Root.Children.IsEmpty)
            {
                host.Detach();
            }
            else
            {
                host.Attach(previous, AttachMode.PreserveClocks);
            }
        }

        return new BenchmarkResult(startedAt, describeContext(), stages);
    }

    /// <summary>Warms the stage, then measures its frame window and (for video) its deltas.</summary>
    private async Task<BenchmarkStageResult> Measure(BenchmarkStage stage, CancellationToken ct)
    {
        // The warm-up is excluded from the window; cancellation here throws out of RunAsync.
        await Task.Delay(WarmUp, ct);

        // The window starts here; ComputeSince keeps only samples captured after this timestamp.
        var since = System.Diagnostics.Stopwatch.GetTimestamp();
        // Targets without present counters read as zero, so presented, coalesced and hand-off come
        // out zero.
        var present = host.RenderTarget as IPresentStatsSource;
        var presented0 = present?.PresentedFrames ?? 0;
        var coalesced0 = present?.CoalescedFrames ?? 0;
        var handOff0 = present?.HandOffTicks ?? 0;
        var video0 = VideoStats();

        await Task.Delay(stage.Duration, ct);

        // The loop's own statistics: the frames it painted over this stage's window.
        var ring = host.Stats;
        // The snapshot buffer is sized to the whole ring; a stage longer than the ring's capacity
        // keeps only its newest frames.
        var samples = new FrameStats[ring.Capacity];
        var count = ring.Snapshot(samples);
        var summary = FrameStatsSummary.ComputeSince(samples, count, since, new double[ring.Capacity]);

        // The target's side over the same window (zero where there is no display).
        var presented = (present?.PresentedFrames ?? 0) - presented0;
        var coalesced = (present?.CoalescedFrames ?? 0) - coalesced0;
        // Hand-off is averaged per presented frame; with no presented frames it is zero instead of
        // a division by zero.
        var handOffMs = presented > 0
            ? FrameStats.ToMilliseconds((present?.HandOffTicks ?? 0) - handOff0) / presented
            : 0;

        // The engine's own numbers, as rates and deltas over the stage.
        var video1 = VideoStats();
        var videoFps = 0d;
        long dropped = 0, delayed = 0;
        // Video figures need an engine both before and after the window; if one is missing they
        // stay zero.
        if (video0 is { } before && video1 is { } after)
        {
            // Example: 180 render callbacks over a 6 s stage give 30.0 frames/s.
            videoFps = (after.RenderCallbacks - before.RenderCallbacks) / stage.Duration.TotalSeconds;
            dropped = after.FramesDropped - before.FramesDropped;
            delayed = after.FramesDelayed - before.FramesDelayed;
        }

        return new BenchmarkStageResult(
            stage, summary, presented, coalesced, handOffMs,
            videoFps, dropped, delayed, video1?.Decoder, Note: null);
    }

    /// <summary>The first active engine's counters, or null when none is running.</summary>
    private PlaybackStats? VideoStats() =>
        host.ActivePlayers.Select(p => p.GetStats()).FirstOrDefault(s => s is not null);
}
