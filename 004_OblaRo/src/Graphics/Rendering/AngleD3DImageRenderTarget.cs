using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Threading;
using OblaRo.Graphics.Composition;
using Severity = OblaRo.Logging.LogAspect;
using OblaRo.Spatial;
using OblaRo.Threading;
using SkiaSharp;

namespace OblaRo.Graphics.Rendering;

/// <summary>
/// The <see cref="ID3DImageRenderTarget"/> for the WPF platform: renders through the
/// ANGLE-on-Direct3D-11 context (<see cref="IGlRenderDevice"/>) into surfaces whose memory is
/// shared with a Direct9Ex device, and presents the <see cref="D3DImage"/>.
/// </summary>
/// <remarks>
/// <para>
/// Frame chain:
/// scene pass (ANGLE/D3D11 → shared texture) → copy via the D3D9 device → presented D3D9
/// surface → <see cref="D3DImage"/> on the UI thread.
/// </para>
/// </remarks>
public sealed class AngleD3DImageRenderTarget : SkiaRenderTarget, ID3DImageRenderTarget
{
	/// <summary>
	/// How long the UI thread waits for the D3DImage lock before skipping the frame
	/// (the render thread must never block on the UI thread).
	/// </summary>
	private static readonly Duration LockTimeout = new(TimeSpan.FromMilliseconds(50));

	/// <summary>
	/// Swap-chain buffers in the rotation: one the UI thread may hold mid-present, one
	/// freshly rendered, one spare, plus one free of slack. Buffer reuse is gated by the
	/// per-buffer state rotation (a buffer is never rendered into while the UI thread owns
	/// it), not by rotation distance.
	/// </summary>
	private const int BufferCount = 4;

	/// <summary>
	/// Maximum consecutive <see cref="D3DImage.TryLock"/> misses before a pending present
	/// is dropped — past the bound the UI thread is treated as busy elsewhere; a fresh frame
	/// re-requests presentation, so the drop costs one cycle, never the frame. Retries are
	/// re-posted at Background priority, never timer-paced.
	/// </summary>
	private const int MaxPresentRetries = 20;

	/// <summary>Consecutive try-lock misses in the current present burst (UI thread).</summary>
	private int _presentRetries;

	/// <summary>Consecutive try-lock misses while re-establishing after a front-buffer change (UI thread).</summary>
	private int _redirtyRetries;

	/// <summary>
	/// Whether back-buffer hand-offs are currently being rejected by the host — edge
	/// for <see cref="ReportHandOffFailure"/> so a failing host is reported once, not
	/// per frame.
	/// </summary>
	private bool _handOffFailing;
	/// <summary>
	/// Owned by this target and released only on the render dispatcher; every shared texture of the
	/// ring and the back buffer is created on it.
	/// </summary>
	private readonly D3D9ExDevice _d3d;
	private Generation? _generation;
	private Buffer[]? _buffers;

	/// <summary>
	/// One state per buffer of the current ring, read and written only under _swapLock; a fresh
	/// array with every entry Free replaces it whenever the ring is rebuilt.
	/// </summary>
	private BufferState[]? _states;
	/// <summary>
	/// The generation whose back buffer the image is bound to; retired generations equal to it are
	/// kept alive by DisposeRetired.
	/// </summary>
	private Generation? _imageGeneration;
	/// <summary>
	/// The generation snapshotted by a present in flight on the UI thread; kept alive by
	/// DisposeRetired until that present ends. Read and written only under _swapLock.
	/// </summary>
	private Generation? _presentingGeneration;
	private readonly Dispatcher? _uiDispatcher;
	private D3DImage? _image;
	/// <summary>
	/// Set on the render thread so the image is requested only once, even though surfaces are
	/// recreated on every resize.
	/// </summary>
	private bool _imageRequested;

	/// <summary>Whether a present request is already queued on the UI dispatcher (at most one pending).</summary>
	private int _presentPending;

	/// <summary>
	/// Number of attached presentation displays; frames are presented only while at least one
	/// is attached. Updated with <see cref="Interlocked"/> from any thread.
	/// </summary>
	private int _consumers;

	/// <summary>Whether between <see cref="SkiaRenderTarget"/> begin/end hooks (render thread exclusive).</summary>
	private bool _rendering;

	private readonly PresentCounters _counters = new();

	/// <summary>Generations to dispose once the image has let go (it may still hold one's back buffer).</summary>
	private readonly List<Generation> _retired = [];
	private readonly object _swapLock = new();


	/// <summary>Buffer the render thread draws into; -1 when unset.</summary>
	private int _currentIndex = -1;

	/// <summary>
	/// Bind a presentation display: Skia renders on the render dispatcher of
	/// <paramref name="glDevice"/> (<see cref="GlDevice"/>), the <see cref="D3DImage"/>
	/// hand-off runs on <paramref name="uiDispatcher"/> — the WPF application's dispatcher by default.
	/// </summary>
	public AngleD3DImageRenderTarget(IGlRenderDevice glDevice, Dispatcher? uiDispatcher = null)
		: base(glDevice.GlContext.Dispatcher, glDevice.Retired)
	{
		GlDevice = glDevice;
		EnableGpuTiming(glDevice.GlContext);
		_uiDispatcher = uiDispatcher ?? System.Windows.Application.Current?.Dispatcher;
		_d3d = new D3D9ExDevice();
	}


	/// <summary>
	/// The presentation display backend applies where it can hand frames to the UI: a
	/// hardware-accelerated WPF process (the <see cref="D3DImage"/> hand-off is
	/// hardware-only) over a GL backend that renders ANGLE → D3D11 and can share
	/// D3D handles.
	/// </summary>
	public static bool IsSupported(IGlRenderDevice glDevice)
	{
		// The D3DImage hand-off only exists on Windows under the WPF runtime.
		if (OperatingSystem.IsWindows() is false || Globals.Platform.Runtime.IsMicrosoftWpf is false)
		{
			return false;
		}

		// The high word of the tier value is the rendering tier, so a result of 0 means no
		// hardware acceleration, under which D3DImage cannot present.
		if (RenderOptions.ProcessRenderMode == RenderMode.SoftwareOnly || RenderCapability.Tier >> 16 == 0)
		{
			return false;
		}

		var context = glDevice.GlContext;
		if (context.Backend is not GlBackend.AngleD3D11)
		{
			return false;
		}

		// The capability check runs on the backend's dispatcher: its EGL display is
		// released there at device teardown, so an inline query off the owning dispatcher
		// races that release; on the owning dispatcher it cannot overlap the release.
		return context.Dispatcher.Invoke(
			() => context.IsExtensionSupported("EGL_ANGLE_d3d_share_handle_client_buffer"));
	}


	/// <summary>
	/// Rebuild the swap chain for the new surface size: the previous chain moves into the
	/// retired queue, then fresh shared textures and a fresh back buffer (handed to the
	/// image on the UI thread) are created.
	/// </summary>
	protected override SKSurface? CreateSurface(SKImageInfo info)
	{
		Dispatcher.ThrowIfNotSynchronized();
		// Runs first so generations the image has already let go are freed before a new ring adds
		// to memory use.
		DisposeRetired();

		if (_generation is not null)
		{
			_retired.Add(_generation);
		}

		var buffers = new Buffer[BufferCount];
		for (var i = 0; i < BufferCount; i++)
		{
			// Each slot pairs a shareable D3D9 texture with its ANGLE import over the same shared
			// handle, so Skia draws straight into memory the D3D9 device can copy from.
			var texture = new D3D9SharedTexture(_d3d, info.Width, info.Height, shared: true);
			var shared = new AngleSharedTexture(GlDevice, info.Width, info.Height, texture.SharedHandle);
			buffers[i] = new Buffer { Texture = texture, Shared = shared, View = shared.CreateSurfaceView() };
		}

		var generation = new Generation
		{
			Buffers = buffers,
			BackBuffer = new D3D9SharedTexture(_d3d, info.Width, info.Height, shared: false),
		};

		// The ring change is an external ANGLE state mutation: discard cached GPU
		// state so the next record's gl.* calls take effect directly.
		GlDevice.GrContext.ResetContext();

		// Install the ring under the swap lock: the render thread's slot selection
		// and the UI thread's snapshot both read it. Retired generations stay referenced
		// until DisposeRetired() finds the image no longer holds them.
		lock (_swapLock)
		{
			_generation = generation;
			_buffers = buffers;
			_states = new BufferState[BufferCount];
			// Slot 0 is returned below as the initial surface, so the current index must match it.
			_currentIndex = 0;
		}

		return buffers[0].View;
	}


	/// <summary>
	/// Create the <see cref="D3DImage"/> once, on the UI thread, and request the first
	/// presentation.
	/// </summary>
	protected override void OnSurfaceCreated(SKImageInfo info)
	{
		Dispatcher.ThrowIfNotSynchronized();

		base.OnSurfaceCreated(info);
		if (_imageRequested)
		{
			return;
		}

		// Set before the post so a second surface created before the UI callback runs does not
		// create a second image.
		_imageRequested = true;

		_uiDispatcher?.InvokeAsync(
			() =>
			{
				if (IsDisposed)
				{
					return;
				}

				// Dots per inch of 96 make one image pixel one device-independent unit.
				var image = new D3DImage(96, 96);
				image.IsFrontBufferAvailableChanged += OnFrontBufferAvailableChanged;
				_image = image;

				ImageChanged?.Invoke(this, EventArgs.Empty);

				// Request the first present once the host has had a dispatcher beat to
				// attach the image. Presentation is consumer-driven — a display attaching
				// also requests a present, which can both precede and follow this.
				RequestPresentAfterNextRenderPass();
			});
	}


	/// <summary>
	/// A presentation display has started consuming frames; presentation resumes so the
	/// first frame shows. Thread-agnostic.
	/// </summary>
	public void AttachConsumer()
	{
		// Only the transition from zero to one consumer requests a present; later attachments find
		// presentation already running.
		if (Interlocked.Increment(ref _consumers) == 1)
		{
			RequestPresentAfterNextRenderPass();
		}
	}


	/// <summary>
	/// A consuming display has detached; once none remains presentation idles until the next
	/// <see cref="AttachConsumer"/>.
	/// </summary>
	public void DetachConsumer()
	{
		Interlocked.Decrement(ref _consumers);
	}


	/// <summary>
	/// Defer the present request one dispatcher beat (Loaded priority) so the UI thread has
	/// attached the image before the first present.
	/// </summary>
	private void RequestPresentAfterNextRenderPass()
		=> _image?.Dispatcher.BeginInvoke(DispatcherPriority.Loaded,
			new Action(RequestPresent));


	/// <summary>
	/// Before the pass: claim an exclusively-held ring slot. Free buffers win; a pending
	/// frame (<see cref="BufferState.Front"/>) is overwritten only when no free buffer exists.
	/// </summary>
	protected override void OnBeginRender()
	{
		Dispatcher.ThrowIfNotSynchronized();

		base.OnBeginRender();

		if (_buffers is null)
		{
			return;
		}

		lock (_swapLock)
		{
			// A Displayed or Presenting buffer is never picked, so the UI thread's copy source and
			// the shown frame are not drawn over mid-use.
			var index = Array.IndexOf(_states!, BufferState.Free);
			if (index < 0)
			{
				index = Array.IndexOf(_states!, BufferState.Front);
			}

			if (index < 0)
			{
				// Cannot occur with four buffers, since at most one each is Front, Presenting and
				// Displayed, which leaves one Free.
				throw new InvalidOperationException("No swap-chain buffer is available to render into.");
			}

			_currentIndex = index;
			_states![_currentIndex] = BufferState.Rendering;
		}

		Surface = _buffers[_currentIndex].View;
		_rendering = true;
	}


	/// <summary>
	/// The scene drew: flush and submit the GPU work, then — unless the frame was cancelled —
	/// mark the buffer as the pending front frame and request presentation on the UI thread.
	/// </summary>
	protected override void OnEndRender(IEnumerable<ExtentI> dirty, bool presentable)
	{
		Dispatcher.ThrowIfNotSynchronized();

		base.OnEndRender(dirty, presentable);

		if (_rendering is false || _buffers is null || _currentIndex < 0)
		{
			return;
		}

		_rendering = false;

		// Hand the frame to the GPU outside the swap lock: the flush submits GPU work, so
		// slot mutation stays lock-only while the lengthy submission does not.
		var flushStart = Stopwatch.GetTimestamp();
		GlDevice.GrContext.Flush();
		// The submission must finish before the buffer is marked Front, or the UI thread's D3D9
		// copy could read an incomplete frame.
		GlDevice.GrContext.Submit(true);

		_counters.AddPassPresentTicks(Stopwatch.GetTimestamp() - flushStart);

		if (presentable is false)
		{
			// Cancelled midway (or the target is being torn down): the frame is partial or
			// will never present, so its buffer returns to the free pool. State is set under
			// _swapLock — the UI thread snapshots the ring under it.
			lock (_swapLock)
			{
				_states![_currentIndex] = BufferState.Free;
			}

			return;
		}

		lock (_swapLock)
		{
			var previousFront = Array.IndexOf(_states!, BufferState.Front);
			if (previousFront >= 0)
			{
				// The consumer pulled fewer frames than were rendered: the older pending
				// frame is superseded and never presents — coalesced, not dropped.
				_states![previousFront] = BufferState.Free;
				_counters.Coalesced();
			}

			_states![_currentIndex] = BufferState.Front;
		}

		RequestPresent();
	}


	/// <summary>Queue at most one presentation request on the UI dispatcher.</summary>
	private void RequestPresent()
	{
		var image = _image;
		// Exchange to 1 means only the first caller since the last Present posts; later callers
		// rely on that pending post to pick up the newest Front buffer.
		if (image is not null && Interlocked.Exchange(ref _presentPending, 1) == 0)
		{
			// Above input, at Render priority: under sustained UI input a Background-priority
			// present could starve, while Render-priority work is served ahead of input processing.
			image.Dispatcher.BeginInvoke(DispatcherPriority.Render, new Action(Present));
		}
	}


	/// <summary>UI thread: copy the pending front frame into the image's back buffer and mark it dirty.</summary>
	private void Present()
	{
		// Released first: presentations coalesce, so a request queued after this point finds a
		// new frame and is never lost.
		Interlocked.Exchange(ref _presentPending, 0);

		// With zero consumers the Front buffer stays Front, so the present that AttachConsumer
		// requests shows it.
		if (IsDisposed || _image is not { } image || Volatile.Read(in _consumers) == 0)
		{
			// No consumer: frames stay pending (an attaching display requests a present).
			return;
		}

		Buffer? sourceBuffer;
		Generation? snapshot;
		BufferState[]? states;
		int index;

		lock (_swapLock)
		{
			states = _states;
			var buffers = _buffers;
			var generation = _generation;

			if (states is null || buffers is null || generation is null)
			{
				return;
			}

			snapshot = generation;
			index = Array.IndexOf(states, BufferState.Front);
			// A disposed texture means the ring was released during teardown; copying from it
			// would touch freed memory.
			if (index < 0 || buffers[index].Texture.IsDisposed)
			{
				return;
			}

			sourceBuffer = buffers[index];

			// Claimed: the render thread won't overwrite it while this present is in flight.
			states[index] = BufferState.Presenting;
			_presentingGeneration = snapshot;
		}

		// The 50 ms bound on the lock keeps the UI thread from stalling on the image.
		if (TryLock(image) is false)
		{
			var retry = ++_presentRetries <= MaxPresentRetries
				&& image.Dispatcher.HasShutdownStarted is false;

			lock (_swapLock)
			{
				_presentingGeneration = null;
				// The reference check skips the write when a resize replaced the ring, since the
				// old index would then point into the new array.
				if (ReferenceEquals(_states, states))
				{
					// After 20 misses the buffer is set Free so the render thread may reuse it;
					// the next rendered frame requests presentation again.
					states[index] = retry ? BufferState.Front : BufferState.Free;
				}
			}

			if (retry)
			{
				// Deferred re-post at below-input priority (never a tight re-post), so the
				// retries do not starve the UI thread's own input work.
				if (Interlocked.Exchange(ref _presentPending, 1) == 0)
				{
					image.Dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(Present));
				}
			}
			else
			{
				_presentRetries = 0;
			}

			return;
		}

		// A successful lock starts a new retry burst, so earlier misses do not shorten it.
		_presentRetries = 0;

		// The back buffer belongs to the snapshotted generation, so a ring replacement
		// that lands mid-present does not affect it.
		var backBuffer = snapshot.BackBuffer;

		var presentStart = Stopwatch.GetTimestamp();

		try
		{
			var deviceLost = false;

			try
			{
				// Rebind the image only when it does not yet hold the snapshotted generation.
				if (!ReferenceEquals(_imageGeneration, snapshot))
				{
					// The back buffer is rebound only once per generation, since each rebind makes
					// the image take the surface again.
					image.SetBackBuffer(D3DResourceType.IDirect3DSurface9, backBuffer.SurfacePtr, true);

					lock (_swapLock)
					{
						// Set under the lock because DisposeRetired on the render thread reads it
						// to decide which retired generation must stay alive.
						_imageGeneration = snapshot;
					}
				}

				// The copy into the back buffer runs while the image is locked.
				_d3d.Copy(sourceBuffer.Texture, backBuffer);
				// The whole image is marked dirty because the copy replaces every pixel.
				image.AddDirtyRect(new Int32Rect(0, 0, image.PixelWidth, image.PixelHeight));
			}
			catch (Exception ex) when (IsHandOffFailure(ex))
			{
				// The host rejected the hand-off: the frame is dropped and reported once;
				// the next frame tries again.
				deviceLost = true;

				ReportHandOffFailure(ex);
			}
			finally
			{
				image.Unlock();
			}

			if (deviceLost is false)
			{
				_handOffFailing = false;
				OblaRo.Graphics.Composition.InputTrace.Mark("frame presented to the D3DImage (UI thread)");
				_counters.Presented(Stopwatch.GetTimestamp() - presentStart, 0L);
			}
		}
		finally
		{
			// Runs on every path after the claim, including a rejected hand-off, so the buffer
			// never stays Presenting and out of rotation.
			lock (_swapLock)
			{
				_presentingGeneration = null;
				if (ReferenceEquals(_states, states))
				{
					// This buffer becomes the displayed one; the previously displayed buffer
					// returns to the free pool.
					var shown = Array.IndexOf(states, BufferState.Displayed);
					if (shown >= 0)
					{
						states[shown] = BufferState.Free;
					}

					states[index] = BufferState.Displayed;
				}
			}
		}
	}


	/// <summary>Try the D3DImage lock and back it off on failure — TryLock leaves the image locked on a miss.</summary>
	private static bool TryLock(D3DImage image)
	{
		if (image.TryLock(LockTimeout))
		{
			return true;
		}

		// The code treats a miss as leaving the image locked, so Unlock restores the unlocked
		// state before a retry.
		image.Unlock();
		return false;
	}


	/// <summary>Front buffer availability changed: restart the redirty burst, then rebind the held generation.</summary>
	private void OnFrontBufferAvailableChanged(object? sender, DependencyPropertyChangedEventArgs e)
	{
		_redirtyRetries = 0;
		Redirty();
	}


	/// <summary>UI thread: rebind and re-dirty the image so presentation re-establishes after the host re-allocates its front buffer, then request a fresh present.</summary>
	private void Redirty()
	{
		if (IsDisposed
			|| _image is not { } image
			|| Volatile.Read(in _consumers) == 0)
		{
			return;
		}

		Generation? generation;

		// Read the held generation under the swap lock; the rebind below stays hand-off
		// guarded, as the generation can retire mid-hand-off.
		lock (_swapLock)
		{
			generation = _imageGeneration;
		}

		if (generation is not null && generation.BackBuffer.IsDisposed is false)
		{
			if (TryLock(image) is false)
			{
				// The lock is still held elsewhere: retry with a deferred re-post, bounded like the present retries.
				var retry = ++_redirtyRetries <= MaxPresentRetries && image.Dispatcher.HasShutdownStarted is false;

				if (retry)
				{
					// The reposted Redirty resets no counter, so the 20-try bound covers the whole
					// burst.
					image.Dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(Redirty));
				}

				return;
			}

			try
			{
				image.SetBackBuffer(D3DResourceType.IDirect3DSurface9, generation.BackBuffer.SurfacePtr, true);
				image.AddDirtyRect(new Int32Rect(0, 0, image.PixelWidth, image.PixelHeight));
				_handOffFailing = false;
			}
			catch (Exception ex) when (IsHandOffFailure(ex))
			{
				// Same hand-off rejection the present path tolerates; the next present re-attempts once the host accepts frames again.
				ReportHandOffFailure(ex);
			}
			finally
			{
				image.Unlock();
			}
		}

		// Also covers a generation retired before the redirty landed: a fresh frame re-establishes presentation.
		RequestPresent();
	}

	/// <summary>
	/// Whether <paramref name="ex"/> is the host's hand-off refusal rather than a
	/// defect: a COM rejection, or the invalid-operation and argument failures a
	/// destroyed host resource produces.
	/// </summary>
	private static bool IsHandOffFailure(Exception ex) =>
		ex is InvalidOperationException or COMException or ArgumentException;


	/// <summary>
	/// Records a hand-off rejection — edge-triggered (the burst that hits it logs
	/// once), with the rejection type and message.
	/// </summary>
	private void ReportHandOffFailure(Exception ex)
	{
		if (_handOffFailing)
		{
			return;
		}

		_handOffFailing = true;

		OblaRo.Log.Warning("Presentation display: a frame could not be handed to the D3DImage; it is dropped and the next one tries again.", Severity.SystemGraphics, ex.ToString());
	}

	/// <summary>
	/// Render thread: dispose retired generations the image has let go of — the one the
	/// <see cref="D3DImage"/> still holds stays alive until it is rebound.
	/// </summary>
	private void DisposeRetired()
	{
		Dispatcher.ThrowIfNotSynchronized();

		Generation? current;
		Generation? presenting;
		lock (_swapLock)
		{
			current = _imageGeneration;
			presenting = _presentingGeneration;
		}

		// Iterates backwards so RemoveAt does not shift entries not yet visited.
		for (var i = _retired.Count - 1; i >= 0; i--)
		{
			if (!ReferenceEquals(_retired[i], current) && !ReferenceEquals(_retired[i], presenting))
			{
				_retired[i].Dispose();
				_retired.RemoveAt(i);
			}
		}
	}

	/// <summary>Whether the image's current generation still owns a live back buffer. Test hook.</summary>
	internal bool HeldGenerationIsAlive
	{
		get
		{
			lock (_swapLock)
			{
				var current = _imageGeneration;
				return current is not null && current.BackBuffer.IsDisposed is false;
			}
		}
	}

	/// <summary>Generations awaiting release on the next render-thread pass. Test hook.</summary>
	internal int RetiredGenerationCount
	{
		get
		{
			lock (_swapLock)
			{
				return _retired.Count;
			}
		}
	}

	/// <inheritdoc />
	protected override void Dispose(bool disposing)
	{
		if (disposing)
		{
			// Release the surface on the render dispatcher before the base teardown.
			Dispatcher.InvokeChecked(() =>
			{
				Surface?.Flush();
				Surface = null;
			});
		}

		base.Dispose(disposing);

		if (disposing)
		{
			var image = _image;
			_image = null;

			// The image belongs to the UI thread: unbind it there, then release the
			// Direct3D chain; without a running UI dispatcher the chain is released directly.
			if (image is not null && image.Dispatcher.HasShutdownStarted is false)
			{
				image.Dispatcher.BeginInvoke((Action)(() =>
				{
					// Attempt numbering starts at 1, so at most 20 lock attempts are made before
					// the chain is released anyway.
					ClearImageThenRelease(image, 1);
				}));
			}
			else
			{
				ReleaseDirect3D();
			}
		}

	}


	/// <summary>
	/// UI thread (deferred): detach, unbind the back buffer — the image stops holding
	/// our textures — then tear down the chain. The unbind is retried like the present
	/// and redirty retries while the lock is contended; once the retries run out or the
	/// dispatcher shuts down, the chain is released anyway.
	/// </summary>
	private void ClearImageThenRelease(D3DImage image, int attempt)
	{
		// Unsubscribed on every attempt; the unsubscribe has no effect after the first removal.
		image.IsFrontBufferAvailableChanged -= OnFrontBufferAvailableChanged;

		if (TryLock(image))
		{
			try
			{
				// Passing IntPtr.Zero unbinds the back buffer.
				image.SetBackBuffer(D3DResourceType.IDirect3DSurface9, IntPtr.Zero);
			}
			finally
			{
				image.Unlock();
			}
		}
		else if (attempt < MaxPresentRetries && image.Dispatcher.HasShutdownStarted is false)
		{
			image.Dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(() =>
			{
				ClearImageThenRelease(image, attempt + 1);
			}));
			return;
		}

		// Cleared even when the unbind failed after the retries, so DisposeRetired no longer keeps
		// any generation alive.
		lock (_swapLock)
		{
			_imageGeneration = null;
		}

		ReleaseDirect3D();
	}


	/// <summary>Tear the Direct3D chain down on the render dispatcher, which owns it.</summary>
	private void ReleaseDirect3D()
	{
		Dispatcher.InvokeAsyncChecked(() =>
		{
			lock (_swapLock)
			{
				// Cleared again on the render thread, so the direct release path also frees every
				// retired generation.
				_imageGeneration = null;
			}

			DisposeRetired();
			_generation?.Dispose();
			_generation = null;
			_buffers = null;
			_states = null;
			// The device goes last, after every texture created on it is released.
			_d3d.Dispose();
		});
	}


	/// <summary>The ANGLE device backing the scene pass.</summary>
	public IGlRenderDevice GlDevice { get; }

	/// <summary>The presentation image (created on the UI thread once a surface exists).</summary>
	public D3DImage? Image => _image;


	/// <inheritdoc />
	public event EventHandler? ImageChanged;

	/// <inheritdoc />
	public long TakePassPresentTicks() => _counters.TakePassPresentTicks();

	/// <inheritdoc />
	public long PresentedFrames => _counters.PresentedFrames;

	/// <inheritdoc />
	public long CoalescedFrames => _counters.CoalescedFrames;

	/// <inheritdoc />
	public long HandOffTicks => _counters.HandOffTicks;


	/// <summary>
	/// A swap-chain buffer: the shared D3D9 texture, its ANGLE import, and the Skia
	/// surface drawn into it.
	/// </summary>
	private sealed class Buffer : IDisposable
	{
		public required D3D9SharedTexture Texture { get; init; }
		public required AngleSharedTexture Shared { get; init; }
		public required SKSurface View { get; init; }

		public void Dispose()
		{
			// Released in reverse order of creation: the Skia surface, then the ANGLE import, then
			// the D3D9 texture whose shared memory both use.
			View.Dispose();
			Shared.Dispose();
			Texture.Dispose();
		}
	}


	/// <summary>Buffer lifecycle across the two threads; the UI thread may hold a snapshot mid-present.</summary>
	private enum BufferState
	{
		/// <summary>Available for rendering; claimed first.</summary>
		Free,

		/// <summary>Owned by the render thread for the duration of one pass.</summary>
		Rendering,

		/// <summary>Rendered, awaiting presentation; the render thread may overwrite it only when no <see cref="Free"/> buffer exists.</summary>
		Front,

		/// <summary>A present-side copy is in flight: the render thread neither claims nor overwrites it.</summary>
		Presenting,

		/// <summary>The last frame copied to the image; not claimed for rendering until a newer frame is displayed.</summary>
		Displayed,
	}

	/// <summary>Everything tied to one swap-chain size: render buffers, image back buffer.</summary>
	private sealed class Generation : IDisposable
	{
		public required Buffer[] Buffers { get; init; }

		/// <summary>The image's back buffer, the target of the per-present GPU copy.</summary>
		public required D3D9SharedTexture BackBuffer { get; init; }


		public void Dispose()
		{
			foreach (var buffer in Buffers)
			{
				buffer.Dispose();
			}

			// The back buffer is released after the ring, so it follows the same order as
			// creation.
			BackBuffer.Dispose();
		}
	}
}
