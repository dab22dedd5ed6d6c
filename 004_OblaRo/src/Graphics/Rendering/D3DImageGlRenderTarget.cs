using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Threading;
using OblaRo.Media;
using OblaRo.Spatial;
using OblaRo.Threading;
using SkiaSharp;
using Silk.NET.Direct3D9;
using Silk.NET.OpenGL;

namespace OblaRo.Graphics.Rendering;

/// <summary>
/// A render target that exposes its output as a WPF
/// <see cref="System.Windows.Interop.D3DImage"/>.
///
/// <para>
/// The work is produced by an internal <see cref="SkiaRenderTarget"/>
/// whose drawing surface lives in a GL framebuffer shared with Direct3D 9.
/// Recording and flushing that surface on the GL context is what
/// fills the texture -- DirectX only ever presents it.
/// </para>
/// </summary>
/// <remarks>
/// Construct and dispose on the GL render thread.
/// </remarks>
public class D3DImageGlRenderTarget : SkiaRenderTarget, ID3DImageRenderTarget
{
    // Four buffers rotate between rendering, presentation and display.
    private const int BufferCount = 4;

    /// <summary>Supporting interop machinery.</summary>
    private readonly D3D9GlInterop _interop;

    ///<summary>
    /// Per-buffer color targets: the shared Direct3D 9 / GL surface and the Skia
    /// surface view over it.
    ///
    /// <para>
    /// Both are created in <see cref="CreateSurface"/> on the render thread and
    /// replaced wholesale there.
    /// </para>
    ///</summary>
    private DxGlSharedSurface[]? _buffers;
    private SKSurface[]? _views;

    /// <summary>
    /// Per-buffer lifecycle state, rotated as the buffers circulate
    /// between the renderer and DirectX on <see cref="OnEndRender"/> and
    /// <see cref="Present"/>; covered by <see cref="_swapLock"/>.
    ///
    /// <para>
    /// The states form a cycle: <see cref="BufferState.Free"/> -&gt;
    /// <see cref="BufferState.Rendering"/> -&gt; <see cref="BufferState.Front"/> -&gt;
    /// <see cref="BufferState.Presenting"/> -&gt; <see cref="BufferState.Displayed"/>
    /// -&gt; <see cref="BufferState.Free"/>. A Front buffer that is superseded before
    /// it is presented goes straight back to Free.
    /// </para>
    /// </summary>
    private enum BufferState
    {
        /// <summary>Clear for rendering reuse.</summary>
        Free,
        /// <summary>Currently the GL render target; not yet presented.</summary>
        Rendering,
        /// <summary>Fully rendered; awaiting a UI presentation.</summary>
        Front,
        /// <summary>Being handed to the D3DImage on the UI thread.</summary>
        Presenting,
        /// <summary>The back buffer currently committed to the D3DImage.</summary>
        Displayed,
    }

    private BufferState[]? _states;

    /// <summary>
    /// The D3DImage that presents the output; created on the UI thread.
    /// </summary>
    private D3DImage? _image;

    /// <summary>
    /// Non-zero while a present invoke is queued but not yet executed,
    /// coalescing re-render requests into one UI-thread visit.
    /// </summary>
    private int _presentPending;

    /// <summary>
    /// True while a frame is being recorded between
    /// <see cref="OnBeginRender"/> and <see cref="OnEndRender"/>;
    /// guards against an <see cref="OnEndRender"/> call that has no
    /// matching selected buffer.
    /// </summary>
    private bool _rendering;

    ///<summary>
    /// Surfaces retired by a re-creation, awaiting disposal on the render
    /// thread (<see cref="DisposeRetired"/>).
    /// </summary>
    private readonly List<(DxGlSharedSurface Shared, SKSurface Surface)> _retired = [];

    /// <summary>
    /// Serializes access to the <see cref="_buffers"/> / <see cref="_views"/> /
    /// <see cref="_states"/> arrays. <see cref="CreateSurface"/> (render thread) replaces
    /// the arrays while the UI thread reads them in
    /// <see cref="Present"/> and the front-buffer-available handler.
    /// </summary>
    private readonly object _swapLock = new();

    /// <summary>
    /// The buffer currently serving as the GL render target, or
    /// <c>-1</c> before the first selection.
    /// </summary>
    private int _currentIndex = -1;

    /// <summary>
    /// Blocks until the UI thread has created the D3DImage, so _image is set before the constructor
    /// returns.
    /// </summary>
    public D3DImageGlRenderTarget(IGlRenderDevice glDevice)
        : base(glDevice.GlContext.Dispatcher)
    {
        GlDevice = glDevice;
        _interop = new D3D9GlInterop(glDevice);

        // The D3DImage is created on the UI thread.
        Application.Current.Dispatcher.Invoke(() => {
            // 96 DPI on both axes maps one surface pixel to one device-independent unit.
            var image = new D3DImage(96, 96);
            image.IsFrontBufferAvailableChanged +=
                OnFrontBufferAvailableChanged;
            _image = image;
        });
    }

    /// <summary>
    /// Determines whether the interop path can be created on
    /// <paramref name="glDevice"/>.
    /// </summary>
    public static bool IsSupported(IGlRenderDevice glDevice)
        => D3D9GlInterop.IsSupported(glDevice);

    /// <inheritdoc/>
    protected override SKSurface CreateSurface(SKImageInfo info)
    {
        // Runs on the GL thread only; the GL objects and _retired belong to it.
        this.Dispatcher.ThrowIfNotSynchronized();

        // Reap surfaces retired by a prior re-creation first.
        DisposeRetired();

        DxGlSharedSurface[]? oldShared = _buffers;
        if (oldShared != null)
        {
            for (int i = 0; i < oldShared.Length; i++)
            {
                // _views is assigned together with _buffers, so it is non-null here and index i is
                // the view over oldShared[i].
                _retired.Add((oldShared[i], _views![i]));
            }
        }

        DxGlSharedSurface[] shared = new DxGlSharedSurface[BufferCount];
        SKSurface[] views = new SKSurface[BufferCount];

        for (int i = 0; i < BufferCount; i++)
        {
            DxGlSharedSurface s = new(_interop, info.Width, info.Height);
            shared[i] = s;
            views[i] = s.CreateSurfaceView();
            // Unlock does nothing if the lock isn't held, so every buffer leaves here unlocked;
            // OnBeginRender locks only the one it selects.
            s.Unlock();
        }

        // The three parallel arrays must be replaced as one unit, lest the UI
        // thread read a torn mix of them across the swap.
        lock (_swapLock)
        {
            _buffers = shared;
            _views = views;
            // A new array is all Free, since Free is the zero value. Index 0 matches the returned
            // view but stays Free until OnBeginRender selects it.
            _states = new BufferState[BufferCount];
            _currentIndex = 0;
        }

        return views[0];
    }

    /// <inheritdoc/>
    protected override void OnBeginRender()
    {
        this.Dispatcher.ThrowIfNotSynchronized();
        base.OnBeginRender();

        // Read outside the lock because only the render thread ever writes _buffers.
        DxGlSharedSurface[]? shared = _buffers;
        if (shared is null)
        {
            // No surface has been created yet. Nothing to select.
            return;
        }

        lock (_swapLock)
        {
            // Prefer a free buffer; otherwise reuse the Front buffer, dropping
            // that not-yet-presented frame. The buffers being presented or
            // displayed are never selected.
            int i = Array.IndexOf(_states!, BufferState.Free);
            if (i < 0)
            {
                i = Array.IndexOf(_states!, BufferState.Front);
            }

            if (i < 0)
            {
                // Reached only when no buffer is Free or Front.
                throw new InvalidOperationException(
                    "No swap-chain buffer is available to render into.");
            }

            _currentIndex = i;
            _states![_currentIndex] = BufferState.Rendering;
        }

        // The base records into Surface, so switching it routes this frame into the selected
        // buffer.
        this.Surface = _views![_currentIndex];

        // Hold the interop lock while GL renders into the buffer.
        shared[_currentIndex].Lock();
        _rendering = true;
    }

    /// <inheritdoc/>
    protected override void OnEndRender(IEnumerable<ExtentI> dirty)
    {
        this.Dispatcher.ThrowIfNotSynchronized();
        base.OnEndRender(dirty);

        DxGlSharedSurface[]? shared;
        // _rendering stays false when OnBeginRender returned early with no buffers, or when this
        // frame has already ended.
        if (!_rendering || (shared = _buffers) == null || _currentIndex < 0)
        {
            // Make sure a stray call never mucks anything up.
            return;
        }
        _rendering = false;

        // Flush and submit Skia's work before handing the buffer to DirectX.
        GlDevice.GrContext.Flush();
        GlDevice.GrContext.Submit(syncCpu: false);

        // Releasing the interop lock hands the rendered content to DirectX.
        shared[_currentIndex].Unlock();

        // Free the previous, never-presented Front buffer (if any) and make
        // the just-rendered buffer the new Front buffer.
        lock (_swapLock)
        {
            // At most one Front exists, so a newer frame replaces an older unpresented one rather
            // than queueing behind it.
            int i = Array.IndexOf(_states!, BufferState.Front);

            if (i >= 0)
            {
                _states![i] = BufferState.Free;
            }

            _states![_currentIndex] = BufferState.Front;
        }

        // The present request. Requests are coalesced; one UI-thread invoke
        // is queued at a time.
        if (Interlocked.Exchange(ref _presentPending, 1) == 0)
        {
            _image?.Dispatcher.BeginInvoke(
                Present, DispatcherPriority.Render);
        }
    }

    /// <summary>
    /// Runs on the UI thread, and presents the current <see cref="BufferState.Front"/>
    /// buffer through the D3DImage.
    /// </summary>
    private void Present()
    {
        // Cleared before reading state, so a frame ending during this visit queues another one
        // instead of going unpresented.
        Interlocked.Exchange(ref _presentPending, 0);

        // If the image is gone or not available, the request is dropped.
        D3DImage? image;
        // When the front buffer is unavailable, the Front buffer stays Front and may be reused or
        // presented on a later visit.
        if (IsDisposed || (image = _image) == null ||
            !image.IsFrontBufferAvailable)
        {
            return;
        }

        DxGlSharedSurface? surface;
        BufferState[]? states = null;
        int front;

        lock (_swapLock)
        {
            BufferState[]? states2;
            DxGlSharedSurface[]? buffers = null;

            bool noRenderTargets = (states2 = _states!) == null || (buffers = _buffers) == null;

            if (noRenderTargets)
            {
                return;
            }

            // _buffers and _states are replaced together under _swapLock in
            // CreateSurface, so arrays are consistent.
            states = states2;
            // front is also used in the finally block, after the lock has been released.
            front = Array.IndexOf(states!, BufferState.Front);
            if (front < 0 || buffers![front].IsDisposed)
            {
                return;
            }
            surface = buffers[front];

            // While Presenting, neither OnBeginRender nor OnEndRender can select or free this
            // buffer outside the lock.
            states[front] = BufferState.Presenting;
        }

        try
        {
            image.Lock();
            try
            {
                // The back buffer may only be set between Lock and Unlock; the dirty rect covers
                // the whole image so all of it is refreshed.
                image.SetBackBuffer(D3DResourceType.IDirect3DSurface9, surface.SurfacePtr, true);
                image.AddDirtyRect(new(0, 0, image.PixelWidth, image.PixelHeight));
            }
            finally
            {
                image.Unlock();
            }
        }
        finally
        {
            // Runs even if SetBackBuffer throws, so the buffer always leaves Presenting when the
            // arrays are unchanged.
            lock (_swapLock)
            {
                // Mark Displayed only if the state array is still current.
                BufferState[] statesForBlend;
                // If CreateSurface swapped the arrays meanwhile, front indexes the old set; the
                // new array is left alone.
                if (_states != null && states != null && (statesForBlend = _states) == states)
                {
                    // The previously displayed buffer is returned to Free.
                    int prev = Array.IndexOf(statesForBlend, BufferState.Displayed);
                    if (prev >= 0)
                    {
                        statesForBlend[prev] = BufferState.Free;
                    }

                    statesForBlend[front] = BufferState.Displayed;
                }
            }
        }
    }

    /// <summary>
    /// Re-commits the displayed buffer when the D3DImage's front buffer becomes
    /// available again.
    /// </summary>
    private void OnFrontBufferAvailableChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        D3DImage? image = _image;
        // The event fires on both transitions; only the return to available needs a re-commit.
        if (image is not { IsFrontBufferAvailable: true })
        {
            return;
        }

        DxGlSharedSurface? surface = null;

        lock (_swapLock)
        {
            if (_states != null && _buffers != null)
            {
                // The buffer last committed is restored, not a newer Front frame; that one arrives
                // through Present.
                int i = Array.IndexOf(_states, BufferState.Displayed);

                if (i >= 0 && !_buffers[i].IsDisposed)
                {
                    surface = _buffers[i];
                }
            }
        }

        if (surface is null)
        {
            return;
        }

        image.Lock();
        try
        {
            image.SetBackBuffer(D3DResourceType.IDirect3DSurface9, surface.SurfacePtr, true);
            image.AddDirtyRect(new(0, 0, image.PixelWidth, image.PixelHeight));
        }
        finally
        {
            image.Unlock();
        }
    }

    /// <inheritdoc/>
    ///
    /// <remarks>
    /// Marshals to the render dispatcher when called from another thread,
    /// and holds the interop lock of the current buffer while encoding.
    /// </remarks>
    public override async Task<Raster> EncodeAsImage(
        RasterEncoding encoding = RasterEncoding.Tif,
        CancellationToken ct = default)
    {
        // GL state and the interop lock are only touched on the render dispatcher.
        if (!this.Dispatcher.IsSynchronized)
        {
            return await
                this.Dispatcher.InvokeAsync(
                    () => this.EncodeAsImage(encoding, ct), ct).
                ConfigureAwait(false);
        }

        DxGlSharedSurface[]? buffers = _buffers;

        DxGlSharedSurface? shared = (buffers != null) && _currentIndex >= 0 ?
                                    buffers[_currentIndex] : null;

        bool locked = false;

        // During a frame the buffer is already locked; only a lock taken here is released in the
        // finally block.
        if (shared is { IsLocked: false })
        {
            shared.Lock();
            locked = true;
        }

        try
        {
            return await base.EncodeAsImage(encoding, ct).ConfigureAwait(false);
        }
        finally
        {
            if (locked)
            {
                shared!.Unlock();
            }
        }
    }

    /// <summary>
    /// Disposes the surfaces of superseded buffer sets. Render dispatcher only.
    /// </summary>
    private void DisposeRetired()
    {
        this.Dispatcher.ThrowIfNotSynchronized();

        foreach ((DxGlSharedSurface Shared, SKSurface Surface) pair in _retired)
        {
            // The view renders into the shared surface's framebuffer, so it goes first.
            pair.Surface.Dispose();
            pair.Shared.Dispose();
        }

        _retired.Clear();
    }

    /// <remarks>
    /// The D3DImage is detached and blanked on its own dispatcher; the
    /// buffers are disposed on the render dispatcher.
    /// </remarks>
    protected override void Dispose(bool disposing)
    {
        base.Dispose(disposing);

        if (disposing)
        {
            if (_image is D3DImage image)
            {
                // Cleared at once so OnEndRender stops queueing presents and Present drops them.
                _image = null;

                // Detach the handler and blank the committed surface.
                image.Dispatcher.Invoke(() => {
                    image.IsFrontBufferAvailableChanged -=
                        OnFrontBufferAvailableChanged;

                    image.Lock();
                    // A null surface detaches the shared buffer from the image before the buffers
                    // are disposed.
                    image.SetBackBuffer(
                        D3DResourceType.IDirect3DSurface9,
                        default);
                    image.Unlock();
                });
            }

            this.Dispatcher.InvokeChecked(() => {
                DisposeRetired();

                if (_buffers != null)
                {
                    for (int i = 0; i < BufferCount; i++)
                    {
                        // Each view is disposed before the surface it draws into.
                        _views![i].Dispose();
                        _buffers[i].Dispose();
                    }

                    _buffers = null;
                    _views = null;
                    _states = null;
                }
            });

            // Disposed last; every shared surface uses it.
            _interop.Dispose();
        }
    }

    /// <summary>
    /// The GL device driving rendering.
    /// </summary>
    protected IGlRenderDevice GlDevice { get; }

    /// <summary>
    /// The <see cref="System.Windows.Interop.D3DImage"/> that presents the
    /// rendered output.
    /// </summary>
    public D3DImage Image => _image!;
}
