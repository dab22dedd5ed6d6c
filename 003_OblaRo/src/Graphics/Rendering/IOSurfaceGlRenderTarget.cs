using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using Atlantis;
using OblaRo.Graphics.Composition;
using OblaRo.Interop;
using OblaRo.Spatial;
using OblaRo.Threading;
using SkiaSharp;

namespace OblaRo.Graphics.Rendering;

/// <summary>
/// The macOS present path. Each pass renders into one buffer of a four-buffer ring of
/// IOSurface-backed GL textures; every completed buffer is handed, on the UI thread, to each
/// window's <see cref="IOSurfacePresenter"/>. There is no CPU read-back: the surface the GL
/// context rendered into is the one the presenters consume.
/// </summary>
public sealed class IOSurfaceGlRenderTarget : SkiaRenderTarget, IPresenterRenderTarget, IPresentStatsSource
{
    private readonly Dispatcher? _uiDispatcher;
    private bool _rendering;
    /// <summary>
    /// True from the first queued PresentLoop until it starts, so a burst of completed passes
    /// queues only one UI invoke.
    /// </summary>
    private bool _presentQueued;
    /// <summary>
    /// UI thread only; keeps a second PresentLoop from publishing while the first is suspended in
    /// an await.
    /// </summary>
    private bool _presenting;
    private readonly PresentCounters _counters = new();
    private readonly object _presentLock = new();

    // Replaced by CreateSurface. The old generation is retired rather than disposed, since a
    // presenter may still be reading its buffers.
    private Generation? _generation;
    private readonly GenerationRetirement<Generation> _retired = new();

    // The presenters (one per window). UI thread only.
    private readonly List<IOSurfacePresenter> _presenters = [];

    /// <summary>
    /// Minus one until the first generation exists; OnEndRender treats a negative index as nothing
    /// acquired.
    /// </summary>
    private int _currentIndex = -1;

    public IOSurfaceGlRenderTarget(IGlRenderDevice glDevice, Dispatcher uiDispatcher)
        : base(glDevice.GlContext.Dispatcher, glDevice.Retired)
    {
        GlDevice = glDevice;
        EnableGpuTiming(glDevice.GlContext);
        _uiDispatcher = uiDispatcher;
    }

    private IGlRenderDevice GlDevice { get; }

    protected override SKSurface CreateSurface(SKImageInfo info)
    {
        Dispatcher.ThrowIfNotSynchronized();

        // The UI dispatcher isn't synchronized with the GL dispatcher, and a frame may be in
        // it being imported. Retire the old generation rather than Dispose it.
        _retired.Retire(_generation);

        // The ring size is tied to this array; PresentRing gets the same length.
        Buffer[] buffers = new Buffer[4];
        var generation = new Generation { Buffers = buffers, Ring = new PresentRing(buffers.Length) };
        try
        {
            for (int index = 0; index < buffers.Length; index++)
            {
                var texture = new IOSurfaceTexture(GlDevice, info.Width, info.Height);
                buffers[index] = new Buffer
                {
                    GenerationId = generation.Id,
                    Texture = texture,
                    View = texture.CreateSurfaceView()
                };
            }
        }
        catch
        {
            // Buffers not yet created are null, hence the null-conditional dispose.
            foreach (Buffer cleanup in buffers)
                cleanup?.Dispose();
            throw;
        }

        // Skia's cached GL state is reset whenever a new generation of surfaces is created.
        GlDevice.GrContext.ResetContext();

        // The presenting side reads the generation and index under this lock, so both change
        // together.
        lock (_presentLock)
        {
            _generation = generation;
            _currentIndex = 0;
        }
        Log.Info($"IOSurface present: generation {generation.Id} is {buffers.Length} × {info.Width}x{info.Height} " +
                $"(IOSurface ids {string.Join(", ", Array.ConvertAll(buffers, buffer => OblaRo.Interop.IOSurface.GetId(buffer.SurfaceRef)))}, {OblaRo.Interop.IOSurface.GetBytesPerRow(buffers[0].SurfaceRef)} bytes/row).");

        return buffers[0].View;
    }

    protected override void OnBeginRender()
    {
        Dispatcher.ThrowIfNotSynchronized();
        base.OnBeginRender();
        Generation? generation = _generation;
        if (generation == null)
            return;

        // The ring picks the buffer to render into; it is acquired under the lock because the UI
        // thread takes and completes buffers concurrently.
        lock (_presentLock)
            _currentIndex = generation.Ring.AcquireForRender();
        Surface = generation.Buffers[_currentIndex].View;
        _rendering = true;
    }

    protected override void OnEndRender(IEnumerable<ExtentI> dirty, bool presentable)
    {
        Dispatcher.ThrowIfNotSynchronized();
        base.OnEndRender(dirty, presentable);

        // EndRender runs for abandoned passes too (null canvas); no buffer was acquired then.
        Generation? generation = _generation;
        if (!_rendering || generation == null || _currentIndex < 0)
            return;
        _rendering = false;

        long flushBegin = Stopwatch.GetTimestamp();
        // Flush and a synchronous submit finish the GPU work before the buffer is marked ready, so
        // a presenter never imports a half-rendered surface.
        GlDevice.GrContext.Flush();
        GlDevice.GrContext.Submit(true);
        _counters.AddPassPresentTicks(Stopwatch.GetTimestamp() - flushBegin);

        bool queue;
        lock (_presentLock)
        {
            // A false return means the ring will not present this buffer, so nothing is queued.
            if (!generation.Ring.EndRender(_currentIndex, presentable, out bool coalesced))
                return;

            if (coalesced)
                _counters.Coalesced();

            queue = !_presentQueued;
            _presentQueued = true;
        }

        // One dispatcher invoke per *idle-to-busy* transition, not per present —
        // PresentLoop drains every buffer that completed while a publish was in flight, so a
        // burst of coalesced presents pays for one UI round trip, not one each.
        if (queue)
            _uiDispatcher?.InvokeAsync(PresentLoop);

        InputTrace.Mark(queue ? "present queued from the GL thread" : "present coalesced into the queued op (GL thread)");
    }

    // UI thread. Drains every buffer the ring has made ready, publishing each to every presenter.
    private async void PresentLoop()
    {
        // Cleared first so a pass completing during this loop queues a new invoke instead of being
        // missed.
        lock (_presentLock)
            _presentQueued = false;

        // An overlapping queued PresentLoop (two transitions between UI dispatcher rounds)
        // must not publish while this one is still awaiting its presenters: the observer
        // could receive the frames in the wrong order. One loop at a time.
        if (_presenting)
            return;
        _presenting = true;
        try
        {
            // The lock is held only to take a buffer, never across the await.
            while (!IsDisposed)
            {
                Generation generation;
                int index;
                Buffer buffer;
                lock (_presentLock)
                {
                    Generation? current = _generation;
                    if (current == null)
                        return;

                    generation = current;
                    index = generation.Ring.TakeFront();
                    if (index < 0)
                        return;

                    buffer = generation.Buffers[index];
                }

                long publishBegin = Stopwatch.GetTimestamp();
                bool published = false;
                long latencyTicks = 0L;
                long handOffTicks;
                try
                {
                    // Every presenter is started before any is awaited, so windows receive the
                    // frame together.
                    Task<long>[] publishes = _presenters.Select(presenter => presenter.PublishAsync(buffer)).ToArray();
                    handOffTicks = Stopwatch.GetTimestamp() - publishBegin;

                    // A negative latency is a publish the presenter did not take: not a present.
                    foreach (Task<long> publish in publishes)
                    {
                        long ticks = await publish;
                        if (ticks >= 0L)
                        {
                            published = true;
                            latencyTicks = Math.Max(latencyTicks, ticks);
                        }
                    }
                }
                finally
                {
                    lock (_presentLock)
                    {
                        // A buffer from a generation that has since been replaced is not reported
                        // back to the current ring.
                        if (_generation == generation)
                            generation.Ring.PublishCompleted(index, published);
                    }
                }

                // Only publishes at least one presenter took are counted as presents.
                if (published)
                {
                    InputTrace.Mark("frame published to the IOSurface presenters (UI thread)");
                    _counters.Presented(handOffTicks, latencyTicks);
                }
            }
        }
        finally
        {
            _presenting = false;
        }
    }

    // Re-queues the loop for the buffer the ring is currently showing.
    internal void RequestRepublish()
    {
        bool queue;
        lock (_presentLock)
        {
            Generation? generation = _generation;
            if (generation == null || !generation.Ring.TryRepublishDisplayed())
                return;

            queue = !_presentQueued;
            _presentQueued = true;
        }

        if (queue)
            _uiDispatcher?.InvokeAsync(PresentLoop);
    }

    /// <summary>Creates a window's presenter (UI thread).</summary>
    public UIElement CreatePresenter()
    {
        _uiDispatcher?.VerifyAccess();

        var presenter = new IOSurfacePresenter(this);
        _presenters.Add(presenter);
        var host = new AvaloniaHost { Content = presenter };
        Log.Info($"IOSurface present: presenter {_presenters.Count} created (AvaloniaHost).");
        return host;
    }

    /// <summary>Releases a window's presenter (UI thread).</summary>
    public void ReleasePresenter(UIElement presenter)
    {
        _uiDispatcher?.VerifyAccess();

        if (presenter is AvaloniaHost host
            && host.Content is IOSurfacePresenter p)
        {
            // Removed before Release so the loop never publishes to a released presenter.
            _presenters.Remove(p);
            p.Release();
            host.Content = null;
        }
    }

    // Per-pass flush+submit time (the output banner's render-time term).
    public long TakePassPresentTicks() => _counters.TakePassPresentTicks();

    public long PresentedFrames => _counters.PresentedFrames;
    public long CoalescedFrames => _counters.CoalescedFrames;
    public long HandOffTicks => _counters.HandOffTicks;
    public long PublishLatencyTicks => _counters.PublishLatencyTicks;

    public override string ToString() => "IOSurface present through AvaloniaHost (no read-back, 4-buffer ring)";

    internal PresentRing.BufferState[] RingStates
    {
        get
        {
            lock (_presentLock)
            {
                Generation? generation = _generation;
                // A snapshot copy taken under the lock, empty when there is no generation.
                return generation?.Ring.States.ToArray() ?? [];
            }
        }
    }

    internal nint SurfaceRefOf(PresentRing.BufferState state)
    {
        lock (_presentLock)
        {
            Generation? generation = _generation;
            if (generation == null)
                return nint.Zero;

            int index = generation.Ring.IndexOf(state);
            return index < 0 ? nint.Zero : generation.Buffers[index].SurfaceRef;
        }
    }

    internal int RetiredGenerationCount =>
        Dispatcher.InvokeChecked(() => _retired.Count);

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            // Presenters are released on the UI thread first, so none is importing or showing a
            // buffer when the GL resources are torn down on the GL dispatcher.
            _uiDispatcher?.Invoke(() =>
            {
                foreach (IOSurfacePresenter presenter in _presenters)
                    presenter.Release();
                _presenters.Clear();
            });
            Dispatcher.InvokeChecked(() =>
            {
                // Clear Skia's reference first: the surfaces and their IOSurfaces are about to go.
                Surface = null;
                // Retired generations are disposed here too, since no presenter will read them
                // after disposal.
                _retired.Dispose();
                _generation?.Dispose();
                _generation = null;
            });
        }

        base.Dispose(disposing);
    }

    internal sealed class Buffer : IDisposable
    {
        private static long _nextId;

        public required long GenerationId;
        public required IOSurfaceTexture Texture;
        public required SKSurface View;

        public int Width => Texture.Width;
        public int Height => Texture.Height;
        public nint SurfaceRef => Texture.SurfaceRef;

        public void Dispose()
        {
            View.Dispose();
            Texture.Dispose();
        }

        /// <summary>
        /// Ids are unique across all threads and generations, starting at one.
        /// </summary>
        public readonly long Id = Interlocked.Increment(ref _nextId);
    }

    private sealed class Generation : IDisposable
    {
        private static long _nextId;

        public required Buffer[] Buffers;
        public required PresentRing Ring;

        public void Dispose()
        {
            foreach (Buffer buffer in Buffers)
                buffer.Dispose();
        }

        public readonly long Id = Interlocked.Increment(ref _nextId);
    }
}
