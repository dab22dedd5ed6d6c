using System.ComponentModel;
using System.Diagnostics;
using OblaRo.Extensions;
using OblaRo.Graphics;
using OblaRo.Graphics.Composition;
using OblaRo.Graphics.Media;
using OblaRo.Graphics.Rendering;
using OblaRo.Graphics.Text;
using OblaRo.IO;
using OblaRo.Logging;
using OblaRo.Presentation.Composition;
using OblaRo.Settings;
using OblaRo.Spatial;

namespace OblaRo.ViewModels.Diagnostics;

/// <summary>
/// Shows how the render-loop hosts are doing.
/// </summary>
[ServiceRegistration(CreationPolicy.Singleton, typeof(IPerformanceMonitorViewModel))]
public sealed class PerformanceMonitorViewModel : DockableViewModelBase, IPerformanceMonitorViewModel
{
    /// <summary>
    /// How often the readout is refreshed.
    /// </summary>
    private const int PollMilliseconds = 100;

    private Timer? _timer;

    /// <summary>
    /// A refresh is skipped while the previous one is still running.
    /// </summary>
    private int _ticking;

    private IRenderLoopHost? _selectedHost;
    private FrameStatsSummary? _summary;
    private FrameSeries? _series;
    private string? _contextText;
    private string? _stateText;
    private string? _presentText;
    private string? _videoText;

    // The length of the shown window.
    private static readonly TimeSpan Window = TimeSpan.FromSeconds(10);
    private readonly ITextMeasurer _textMeasurer;
    private readonly Func<IBenchmarkReportViewModel> _reportFactory;

    private CancellationTokenSource? _benchmarkCts;
    private bool _isBenchmarkRunning;
    private string? _benchmarkText;
    private BenchmarkResult? _lastBenchmark;

    /// <summary>
    /// Reused between refreshes, sized to the largest snapshot seen so far.
    /// </summary>
    private FrameStats[] _buffer = [];
    private double[] _scratch = [];
    private FrameSample[] _samples = [];

    private IReadOnlyList<IRenderLoopHost> _hosts = [];
    private double _budgetMs = 1000d / 60d;

    // The hand-off's own figures are cumulative. The rate over the window is how fast each of them
    // moved since the oldest reading still inside it.
    private readonly List<(long At, long Presented, long Coalesced, long HandOffTicks, long PublishTicks)> _presentHistory = [];

    // How fast the engine is being fed and how fast it is asking for frames, per player. A feed above
    // the frame rate means the library is queueing frames that may be shown late.
    private readonly Dictionary<string, (long At, PlaybackStats Stats)> _videoHistory = [];

    // The small always-on-top readout of the viewer's frame time, and the passes it is summarised from.
    private FrameStats[] _readoutBuffer = [];
    private double[] _readoutScratch = [];

    /// <summary>
    /// Initialises a new instance of the <see cref="PerformanceMonitorViewModel"/> class.
    /// </summary>
    public PerformanceMonitorViewModel(
        ITextMeasurer textMeasurer,
        Func<IBenchmarkReportViewModel> reportFactory,
        IViewModelContext viewModelContext)
        : base(viewModelContext)
    {
        _textMeasurer = textMeasurer;
        _reportFactory = reportFactory;
        DisplayName = "Performance Monitor";
    }

    protected override void OnViewAppeared()
    {
        base.OnViewAppeared();

        RenderLoopHostRegistry.Changed += HandleHostsChanged;

        AppSettings.Diagnostics.MeasureGpuTimeChanged += HandleMeasureGpuTimeChanged;
        OnPropertyChanged(nameof(MeasureGpuTime));

        RefreshHosts();

        // Due time 0 refreshes at once on appearing; the check keeps a second appearance from
        // starting another timer.
        if (_timer == null)
            _timer = new Timer(_ => Tick(), null, 0, PollMilliseconds);
    }

    protected override void OnViewDisappeared()
    {
        RenderLoopHostRegistry.Changed -= HandleHostsChanged;

        AppSettings.Diagnostics.MeasureGpuTimeChanged -= HandleMeasureGpuTimeChanged;

        // Disposing does not wait for a callback already running, so one Tick may still finish
        // after the view has gone.
        _timer?.Dispose();
        _timer = null;

        base.OnViewDisappeared();
    }

    private void HandleHostsChanged(object? sender, EventArgs e)
        => RefreshHosts();

    /// <summary>
    /// Keeps the list in its order while keeping the selection on the same host.
    /// </summary>
    private void RefreshHosts()
    {
        // Viewer first, then the presentation display, then the rest by ordinal name, so the list
        // order does not depend on culture or registration order.
        var ordered = RenderLoopHostRegistry.Hosts
            .OrderBy(h => h.Name == "Viewer" ? 0 : h.Name == "Presentation display" ? 1 : 2)
            .ThenBy(h => h.Name, StringComparer.Ordinal)
            .ToList();

        Hosts = ordered;

        // Keeps the current selection while its host is still registered; otherwise falls to the
        // first in order, or null when none remain.
        if (SelectedHost == null || !ordered.Contains(SelectedHost))
            SelectedHost = ordered.FirstOrDefault();
    }

    private void Tick()
    {
        // The timer can fire again before a refresh finishes, and SelectedHost's setter also calls
        // Tick; the exchange lets only one run at a time and the finally always releases it.
        if (Interlocked.Exchange(ref _ticking, 1) != 0)
            return;

        try
        {
            var host = SelectedHost;
            if (host == null)
            {
                Summary = null;
                Series = null;
                StateText = "No presentation host is running.";
                ContextText = DescribeContext(null);
                return;
            }

            var ring = host.Stats;

            // Buffers only grow, so a host with a smaller ring reuses the larger arrays; all three
            // are replaced together so they share one length.
            if (_buffer.Length < ring.Capacity)
            {
                _buffer = new FrameStats[ring.Capacity];
                _scratch = new double[ring.Capacity];
                _samples = new FrameSample[ring.Capacity];
            }

            int count = ring.Snapshot(_buffer);

            // Guards against a zero or negative target rate: a 60 fps target gives a 16.7 ms
            // budget, anything below 1 is treated as 1 fps.
            double budget = 1000d / Math.Max(1f, host.TargetFrameRate);
            BudgetMs = budget;

            var summary = FrameStatsSummary.Compute(_buffer, count, Window, _scratch);
            Summary = summary;
            Series = BuildSeries(count, budget);

            StateText = DescribeState(summary);
            ContextText = DescribeContext(host);
            PresentText = DescribePresent(host, summary);
            VideoText = DescribeVideo(host);

            UpdateReadout(host);
        }
        catch (Exception ex)
        {
            // The monitor is diagnostic; a failure here must never become an activation failure on screen.
            StateText = $"Monitor error: {ex.Message}";
        }
        finally
        {
            Volatile.Write(ref _ticking, 0);
        }
    }

    private FrameSeries? BuildSeries(int count, double budget)
    {
        if (count == 0)
            return null;

        var newest = _buffer[count - 1];
        long windowTicks = (long)(Window.TotalSeconds * Stopwatch.Frequency);

        // Walk back from the newest pass until its start falls outside the window.
        int first = count - 1;
        // Stops at index 0 even if that pass is older than the window, so the chart always has at
        // least the newest pass and never reads before the snapshot.
        while (first > 0 && newest.StartTimestamp - _buffer[first - 1].StartTimestamp <= windowTicks)
            first--;

        var n = new FrameSample[count - first];
        int i = 0;

        for (int k = first; k < count; k++)
        {
            ref readonly var f = ref _buffer[k];

            var flags = FrameSampleFlags.None;
            if (f.Outcome == PassOutcome.Rendered) flags |= FrameSampleFlags.Rendered;
            if (f.Outcome == PassOutcome.Faulted)  flags |= FrameSampleFlags.Faulted;
            if (f.Outcome == PassOutcome.Held)     flags |= FrameSampleFlags.Held;
            if (f.WasIdle)                         flags |= FrameSampleFlags.Idle;
            if (f.IsLate)                          flags |= FrameSampleFlags.Late;

            // A gen2 collection also moves the gen0/gen1 counts, so it is tested first and marks
            // the pass only as Gc2. The counts are those over the pass itself.
            if (f.Gc2 != 0)
                flags |= FrameSampleFlags.Gc2;
            else if (f.Gc0 + f.Gc1 != 0)
                flags |= FrameSampleFlags.Gc01;

            // The hand-off is counted inside the render time, so the render work left over never goes below zero.
            long handoff  = Math.Min(f.PresentTicks, f.RenderTicks);
            long renderWork = f.RenderTicks - handoff;

            // TimeSeconds is seconds relative to the newest pass, so it is zero or negative: a pass 2.5
            // s older than the newest plots at -2.5.
            n[i++] = new FrameSample(
                TimeSeconds:  (float)((double)(f.StartTimestamp - newest.StartTimestamp) / Stopwatch.Frequency),
                FrameMs:      (float)FrameStats.ToMilliseconds(f.FrameTicks),
                EngineMs:     (float)FrameStats.ToMilliseconds(f.DrainTicks + f.ClocksTicks + f.TracksTicks),
                PrepareMs:    (float)FrameStats.ToMilliseconds(f.PrepareTicks),
                RenderMs:     (float)FrameStats.ToMilliseconds(renderWork),
                PresentMs:    (float)FrameStats.ToMilliseconds(handoff),
                CommitMs:     (float)FrameStats.ToMilliseconds(f.CommitTicks + f.DisposeTicks + f.StateTicks),
                Flags:        flags);
        }

        return new FrameSeries(n, n.Length, Window.TotalSeconds, budget);
    }

    private string DescribePresent(IRenderLoopHost host, FrameStatsSummary summary)
    {
        var source = (host as IPresentationHost)?.RenderTarget as IPresentStatsSource;
        if (source == null)
        {
            _presentHistory.Clear();
            return "present: not reported by this target";
        }

        long now = Stopwatch.GetTimestamp();
        _presentHistory.Add((now, source.PresentedFrames, source.CoalescedFrames, source.HandOffTicks, source.PublishLatencyTicks));

        // Two windows of history is enough to always find one reading old enough to measure against.
        long windowTicks = (long)(Window.TotalSeconds * Stopwatch.Frequency);
        // Readings older than two windows are dropped; one more recent than a window always
        // survives, and the newest reading is always kept, so the list is never empty here.
        _presentHistory.RemoveAll(h => now - h.At > windowTicks * 2);

        // Falls back to the first kept reading when none is inside the window; otherwise the loop
        // picks the oldest reading still inside it, since the list is in time order.
        var oldest = _presentHistory[0];
        foreach (var reading in _presentHistory)
        {
            if (now - reading.At <= windowTicks)
            {
                oldest = reading;
                break;
            }
        }

        // Clamped to one millisecond so the first tick, where the only reading is the one just
        // added, divides by a small number rather than zero.
        double seconds = Math.Max((double)(now - oldest.At) / Stopwatch.Frequency, 0.001d);
        long presented = source.PresentedFrames - oldest.Presented;
        long coalesced = source.CoalescedFrames - oldest.Coalesced;
        // Per-frame figures are cumulative deltas divided by frames presented; with no frames
        // presented they show 0 rather than dividing by zero.
        double onRenderThread = presented > 0
            ? FrameStats.ToMilliseconds(source.HandOffTicks - oldest.HandOffTicks) / presented
            : 0d;

        long publishTicks = source.PublishLatencyTicks - oldest.PublishTicks;
        string latency = presented > 0 && publishTicks > 0
            ? $" · {FrameStats.ToMilliseconds(publishTicks) / presented:0.0} ms publish latency"
            : "";

        double cp = double.IsNaN(summary.PresentMeanMs) ? 0d : summary.PresentMeanMs;

        // The GPU completion interval. Frames averaged into a gap carry no GPU time; if a measuring context
        // is bound but none of them measured, the line says so rather than going quiet.
        string gpu;
        if (summary.GpuFrames <= 0)
        {
            // A context that cannot measure, or one the user turned measuring off, has nothing to report.
            gpu = GpuTiming.IsEnabled && source is IGpuTimingSource t && !t.IsTiming && summary.Rendered > 0
                ? " · gpu: no timer queries on this context"
                : "";
        }
        else
        {
            gpu = $" · gpu {summary.GpuMeanMs:0.00} ms/frame (max {summary.GpuMaxMs:0.00}, timer queries)";
        }

        return $"present: {presented / seconds:0.0} presented/s · {coalesced} coalesced · {cp:0.00} ms on the render thread · {onRenderThread:0.00} ms hand-off per frame{latency}{gpu}";
    }

    private void HandleMeasureGpuTimeChanged(object? sender, EventArgs e)
        => OnPropertyChanged(nameof(MeasureGpuTime));

    /// <summary>
    /// Whether the viewer's context times the GPU. Off by default: the queries cost a little on every
    /// frame, and the numbers are only worth that when somebody is measuring.
    /// </summary>
    public bool MeasureGpuTime
    {
        get => AppSettings.Diagnostics.MeasureGpuTime;
        set
        {
            var diagnostics = AppSettings.Diagnostics;
            // An unchanged value neither notifies nor saves.
            if (diagnostics.MeasureGpuTime == value)
                return;

            diagnostics.MeasureGpuTime = value;
            OnPropertyChanged(nameof(MeasureGpuTime));

            // Saved immediately: a settings glitch must not lose the user's setting.
            AppSettings.Save().HandleFaulted(LogAspect.Viewer);
        }
    }

    /// <summary>
    /// Off while a command-line or environment override is in force, so the state shown is the state in
    /// effect rather than one the switch would have no effect on.
    /// </summary>
    public bool CanSetMeasureGpuTime => GpuTiming.OverrideDescription == null;

    public string MeasureGpuTimeToolTip
    {
        get
        {
            string text = "Times each frame on the graphics card with OpenGL timer queries, shown as GPU time here and in " +
                          "the benchmark. The queries cost a little on every frame, so leave this off except when measuring.";

            string? overridden = GpuTiming.OverrideDescription;
            return overridden == null ? text : $"{text}\n\nOverridden by {overridden}.";
        }
    }

    /// <summary>
    /// Plays the short programme at pinned timecodes and reports what actually reached the output.
    /// </summary>
    public async Task RunBenchmark()
    {
        // Only one run at a time; the token source doubles as the running flag and is cleared in
        // the finally.
        if (_benchmarkCts != null)
            return;

        // The viewer is the surface the operator judges by, and the clip is shown on it.
        RefreshHosts();

        var viewerHost = Hosts.FirstOrDefault(h => h.Name == "Viewer");
        if (viewerHost is not IPresentationHost viewer)
        {
            BenchmarkText = "Benchmark: the viewer is not running.";
            return;
        }

        var cts = _benchmarkCts = new CancellationTokenSource();
        IsBenchmarkRunning = true;
        // Selecting the viewer also triggers an immediate refresh, so the panel shows the host
        // under test.
        SelectedHost = viewer;

        try
        {
            var benchmark = new PerformanceBenchmark(
                viewer,
                new BenchmarkComposer(_textMeasurer),
                EnsureClip,
                () => DescribeContext(viewer),
                new Progress<string>(text => BenchmarkText = text));

            var result = await benchmark.RunAsync(cts.Token);
            _lastBenchmark = result;

            string report = BenchmarkReport.Format(result).TrimEnd();

            // The result is already shown in full and copies to the clipboard, so the status line steps
            // aside rather than repeating one verdict under another.
            BenchmarkText = null;
            Log.Message("Presentation benchmark completed.", report);

            // The report opens in its own window rather than taking this panel over: it is wide, is
            // wanted beside the log, and "Copy report" is one click from taking it away.
            IsBenchmarkRunning = false;

            var window = _reportFactory();
            window.ReportText = report;

            await ViewModelContext.NavigationService.Show<DialogResult>(window);
        }
        catch (OperationCanceledException)
        {
            BenchmarkText = "Benchmark cancelled.";
        }
        catch (Exception ex)
        {
            BenchmarkText = $"Benchmark failed: {ex.Message}";
            Log.Warning("The presentation benchmark failed.", details: ex.ToString());
        }
        finally
        {
            IsBenchmarkRunning = false;
            _benchmarkCts = null;
            // Cleared before disposal so a cancel arriving afterwards finds no token source rather
            // than a disposed one.
            cts.Dispose();
        }
    }

    public void CancelBenchmark()
        => _benchmarkCts?.Cancel();

    private Task<string> EnsureClip(CancellationToken ct)
    {
        string ffmpeg = ViewModelContext.Paths.GetExecutablePath("ffmpeg", "ffmpeg");
        string prepared = ViewModelContext.FileManager.PreparePath(ffmpeg);
        string directory = Path.Combine(ViewModelContext.Paths.TempFolder, "benchmark");

        return BenchmarkClip.EnsureAsync(
            prepared,
            directory,
            ct);
    }

    /// <summary>
    /// Whether the benchmark is using the viewer.
    /// </summary>
    public bool IsBenchmarkRunning
    {
        get => _isBenchmarkRunning;
        private set
        {
            if (Notifier.SetProperty(ref _isBenchmarkRunning, value))
                OnPropertyChanged(nameof(CanRunBenchmark));
        }
    }

    /// <summary>
    /// Another run is refused while one is in progress; the Run button is enabled by this.
    /// </summary>
    public bool CanRunBenchmark => !_isBenchmarkRunning;

    /// <summary>
    /// The last benchmark run's summary. Empty until one has been run; while one runs it carries the
    /// activity line, which changes as the benchmark moves from encoding to measuring by itself.
    /// </summary>
    public string? BenchmarkText
    {
        get => _benchmarkText;
        private set
        {
            if (Notifier.SetProperty(ref _benchmarkText, value))
                OnPropertyChanged(nameof(HasBenchmarkText));
        }
    }

    /// <summary>
    /// Whether the panel shows the benchmark's status at all. Idle, it is empty, so its line is collapsed
    /// rather than sitting below the buttons as a blank paragraph.
    /// </summary>
    public bool HasBenchmarkText => !string.IsNullOrEmpty(_benchmarkText);

    /// <summary>
    /// How fast the media library is being fed frames and how fast those are then asked for, per player.
    /// </summary>
    private string DescribeVideo(IRenderLoopHost host)
    {
        var players = host.ActivePlayers;
        if (players.Count == 0)
        {
            _videoHistory.Clear();
            return "video: none";
        }

        long now = Stopwatch.GetTimestamp();
        var lines = new List<string>();
        var seen = new HashSet<string>();

        // Rates go over the same window as the frame statistics. A second was too short out of an 8 FPS
        // feed: whether that second caught three frames or five changed the number by a quarter.
        long windowTicks = (long)(Window.TotalSeconds * Stopwatch.Frequency);

        foreach (var player in players)
        {
            var current = player.GetStats();
            if (current is not { } stats)
                continue;

            // The name is the media name, which repeats when one file is on two outputs.
            string key = $"{stats.Name}#{player.GetHashCode()}";
            seen.Add(key);

            double feedFps = 0;
            long dropped = 0;
            long delayed = 0;

            // A player seen for the first time has no reference and shows zero feed, dropped and
            // delayed until the next tick.
            if (_videoHistory.TryGetValue(key, out var previous) && now > previous.At)
            {
                double seconds = (double)(now - previous.At) / Stopwatch.Frequency;

                feedFps = (stats.RenderCallbacks - previous.Stats.RenderCallbacks) / seconds;
                dropped = stats.FramesDropped - previous.Stats.FramesDropped;
                delayed = stats.FramesDelayed - previous.Stats.FramesDelayed;
            }

            // The reference reading is replaced only once it is older than the window, so rates
            // measure over up to ten seconds rather than since the last tick.
            if (!_videoHistory.TryGetValue(key, out var reference) || now - reference.At > windowTicks)
                _videoHistory[key] = (now, stats);

            lines.Add($"video: {stats.Name} · {stats.SourceFps:0.##} fps source · {feedFps:0.0} frames/s to the engine · dropped {dropped} · delayed {delayed} · {stats.Decoder} decode");
        }

        // Copied to a list first because entries are removed while iterating; players no longer
        // listed lose their history so a returning key starts fresh.
        foreach (string key in _videoHistory.Keys.ToList())
        {
            if (!seen.Contains(key))
                _videoHistory.Remove(key);
        }

        return lines.Count == 0 ? "video: none" : string.Join("\n", lines);
    }

    /// <summary>
    /// Refreshes the small always-on-top readout from the viewer's frames. It keeps sampling the viewer
    /// whichever host is selected above - the idle figures are what the readout is for.
    /// </summary>
    private void UpdateReadout(IRenderLoopHost selected)
    {
        var readout = PerformanceReadout.Current;
        if (!readout.IsVisible)
            return;

        // Falls back to the selected host when no viewer is registered, so the readout always has
        // a host to summarise.
        var viewerHost = Hosts.FirstOrDefault(h => h.Name == "Viewer") ?? selected;

        FrameStatsSummary summary;
        // Reuses the summary just computed when the viewer is the selected host, instead of
        // snapshotting its ring a second time.
        if (ReferenceEquals(viewerHost, selected) && Summary is { } selectedSummary)
        {
            summary = selectedSummary;
        }
        else
        {
            var ring = viewerHost.Stats;

            // Kept apart from the panel's buffers so the readout's snapshot cannot overwrite the
            // frames the chart was built from.
            if (_readoutBuffer.Length < ring.Capacity)
            {
                _readoutBuffer = new FrameStats[ring.Capacity];
                _readoutScratch = new double[ring.Capacity];
            }

            summary = FrameStatsSummary.Compute(_readoutBuffer, ring.Snapshot(_readoutBuffer), Window, _readoutScratch);
        }

        string state = summary.HeldNow ? "held" : summary.IdleNow ? "idle" : "active";
        string frame = double.IsNaN(summary.FrameP95Ms) ? "—" : $"{summary.FrameP95Ms:0.0} ms p95";

        readout.Text = $"{state} · {summary.RenderedPerSecond:0} rendered/s · {frame}\n{summary.Late} late · GC {summary.Gc0}/{summary.Gc1}/{summary.Gc2}";
    }

    /// <summary>
    /// Whether the small always-on-top readout of the viewer's frame time is shown.
    /// </summary>
    public bool IsReadoutVisible
    {
        get => PerformanceReadout.Current.IsVisible;
        set
        {
            if (PerformanceReadout.Current.IsVisible == value)
                return;

            PerformanceReadout.Current.IsVisible = value;

            // Clearing the text on hide means a reshown readout starts empty rather than with a
            // stale line.
            if (!value)
                PerformanceReadout.Current.Text = null;

            OnPropertyChanged(nameof(IsReadoutVisible));
        }
    }

    private static string DescribeState(FrameStatsSummary s)
    {
        if (s.Passes == 0)
            return "No passes yet.";

        string kind = s.HeldNow ? "Held" : s.IdleNow ? "Idle" : "Active";

        string frame = double.IsNaN(s.FrameP95Ms)
            ? "no frames"
            : $"frame p50 {s.FrameP50Ms:0.0} · p95 {s.FrameP95Ms:0.0} · p99 {s.FrameP99Ms:0.0} · max {s.FrameMaxMs:0.0} ms";

        return $"{kind} · {s.PassesPerSecond:0.0} passes/s · {s.RenderedPerSecond:0.0} rendered/s · {frame}";
    }

    private static string DescribeContext(IRenderLoopHost? host)
    {
        string gl = GlBackendSelection.ActiveSummary ?? "graphics context not created yet";

        if (host == null)
            return gl;

        var target = (host as IPresentationHost)?.RenderTarget;
        var size = target?.Resolution ?? new SizeI(0, 0);

        return $"{host.Name} · {size.Width}×{size.Height} · target {host.TargetFrameRate:0} fps (idle {host.IdleFrameRate:0}) · {target?.ToString() ?? "?"}\n{gl}";
    }

    /// <summary>
    /// Copies the current readout as text, for pasting into a report.
    /// </summary>
    public void CopyReport()
    {
        var summary = Summary;

        var builder = new System.Text.StringBuilder();
        builder.AppendLine($"OblaRo performance report — {DateTime.Now:yyyy-MM-dd HH:mm:ss}");
        builder.AppendLine(ContextText);

        // What the driver reported, even when it is not one this version knows to use: a fallback driver
        // shows here, which is exactly when this line is wanted.
        if (GlBackendSelection.ActiveDescription is { } driver)
            builder.AppendLine($"driver: {driver}");

        builder.AppendLine(StateText);

        // Detail lines are only written when the window has passes; context, driver and state are
        // always written.
        if (summary is { Passes: > 0 })
        {
            builder.AppendLine($"window {summary.Window.TotalSeconds:0.0} s: {summary.Passes} passes ({summary.IdlePasses} idle), " +
                               $"{summary.Rendered} rendered, {summary.Presented} presented, {summary.Coalesced} coalesced, " +
                               $"{summary.NoRender} no-render, {summary.Held} held, {summary.Faulted} faulted, {summary.Late} late");
            builder.AppendLine($"rates: {summary.PassesPerSecond:0.0} passes/s, {summary.RenderedPerSecond:0.0} rendered/s, " +
                               $"{summary.PresentedPerSecond:0.0} presented/s; budget {BudgetMs:0.0} ms");

            builder.AppendLine("stage means (rendered passes): " +
                               string.Join(", ", FrameStatsSummary.StageNames.Select((name, i) => $"{name} {summary.StageMeansMs[i]:0.00}")) + " ms");

            builder.AppendLine(PresentText);
            builder.AppendLine(VideoText);

            builder.AppendLine($"GC in window: gen0 {summary.Gc0}, gen1 {summary.Gc1}, gen2 {summary.Gc2}, pause {summary.GcPauseMs:0.0} ms");
        }

        // The last benchmark is appended even when the window has no passes.
        if (_lastBenchmark is { } benchmark)
        {
            builder.AppendLine();
            builder.Append(BenchmarkReport.Format(benchmark));
        }

        ViewModelContext.Clipboard.Set(builder.ToString());
    }

    public IReadOnlyList<IRenderLoopHost> Hosts
    {
        get => _hosts;
        private set => Notifier.SetProperty(ref _hosts, value);
    }

    /// <summary>
    /// The host whose frame times are being shown.
    /// </summary>
    public IRenderLoopHost? SelectedHost
    {
        get => _selectedHost;
        set
        {
            if (Notifier.SetProperty(ref _selectedHost, value))
                Tick();
        }
    }

    /// <summary>
    /// Statistics for the window behind <see cref="Series"/> and the chips beside it.
    /// </summary>
    public FrameStatsSummary? Summary
    {
        get => _summary;
        private set => Notifier.SetProperty(ref _summary, value);
    }

    /// <summary>
    /// The frame chart's data. Null before the first refresh.
    /// </summary>
    public FrameSeries? Series
    {
        get => _series;
        private set => Notifier.SetProperty(ref _series, value);
    }

    /// <summary>
    /// The selected host's size, rate, queue kind, and the graphics context's version string.
    /// </summary>
    public string? ContextText
    {
        get => _contextText;
        private set => Notifier.SetProperty(ref _contextText, value);
    }

    public string? StateText
    {
        get => _stateText;
        private set => Notifier.SetProperty(ref _stateText, value);
    }

    /// <summary>
    /// What crossed the hand-off.
    /// </summary>
    public string? PresentText
    {
        get => _presentText;
        private set => Notifier.SetProperty(ref _presentText, value);
    }

    public string? VideoText
    {
        get => _videoText;
        private set => Notifier.SetProperty(ref _videoText, value);
    }

    public double BudgetMs
    {
        get => _budgetMs;
        private set => Notifier.SetProperty(ref _budgetMs, value);
    }
}

/// <summary>
/// The viewer's last frame time, kept where it can be read without knowing which viewer tab is open.
/// </summary>
public sealed class PerformanceReadout : ObservableObject
{
    private bool _isVisible;
    private string? _text;

    public static PerformanceReadout Current { get; } = new();

    public bool IsVisible
    {
        get => _isVisible;
        set => Notifier.SetProperty(ref _isVisible, value);
    }

    public string? Text
    {
        get => _text;
        set => Notifier.SetProperty(ref _text, value);
    }
}
