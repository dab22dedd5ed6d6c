using System.Globalization;
using System.Runtime.InteropServices;
using System.Text;
using OblaRo.Graphics;
using OblaRo.Graphics.Media;
using OblaRo.Graphics.Rendering;
using OblaRo.IO;
using OblaRo.Logging;
using OblaRo.Spatial;
using OblaRo.Threading;
using SkiaSharp;
using Silk.NET.OpenGL;

namespace OblaRo.Media;

/// <summary>
/// A Skia-OpenGL <see cref="ISkiaAudiovisualSessionPlayer"/> backed by mpv <c>libmpv</c>, rendering the
/// session's video into a GL framebuffer owned by this player.
/// </summary>
/// <remarks>
/// mpv owns its render context; this player owns only the GL objects it creates for presentation.
/// Redraws are driven by <c>mpv_render_context_update</c>, and cores are reused through <see cref="MpvCorePool"/>.
/// </remarks>
[ServiceRegistration(
	CreationPolicy.Transient,
	typeof(ISkiaAudiovisualSessionPlayer),
	typeof(IAudiovisualSessionPlayer))]
public partial class MpvSessionPlayer 
	: Disposable
	, ISkiaAudiovisualSessionPlayer
{
	/// <summary>
	/// Held in fields so the delegates stay reachable while mpv holds the function pointers made
	/// from them; a collected delegate would leave mpv calling freed thunks.
	/// </summary>
	private readonly MpvOpenGlGetProcAddress _getProcAddressDelegate;
	private readonly MpvRenderUpdateCallback _updateCallbackDelegate;
	private readonly MpvWakeupCallback _wakeupCallbackDelegate;
	private readonly nint _getProcAddressPtr;
	private readonly nint _updateCallbackPtr;
	private readonly nint _wakeupCallbackPtr;
	private nint _mpv;
	// mpv's renderer state, released explicitly on the context thread alongside _framebuffer.
	private nint _renderContext;
	// The handle's owner: returned to <see cref="MpvCorePool"/> at dispose, or terminated as a whole if the
	// core could not be reset.
	private readonly MpvCore _core;
	// The framebuffer mpv renders into; owned by this player along with CurrentFrameImage.
	private GlFramebufferTarget? _framebuffer;
	// Resolved once the file's real display size is known, so Load does not report the clip until the first frame can be shown.
	private TaskCompletionSource? _pendingFrameSize;
	// 0 or 1 only when set by Interlocked; accessed otherwise with Volatile.
	private int _processingMpvEvents;
	// Wakeups that arrived while a drain was running; lets one worker run mpv_wait_event until empty
	// and pick up any arrivals during its last iteration.
	private int _pendingMpvWakeups;
	private int _startFileSeen;
	private int _seekInFlight;
	private int _eofReached;
	// A seek was requested and mpv has not yet acknowledged it.
	private int _awaitingSeekEvent;
	// Whether the current presentation has a frame that can be shown.
	private int _frameDelivered;
	// A decoded frame is ready, but rendering it has been deferred to EnsureRendered.
	private int _redrawPending;
	private static int _warmedUp;

	private const ulong SeekReplyUserData = 1;
	private string? _loadedPath;
	private long _renderCallbacks;

	public event EventHandler? Render;

	private float _rate = 1f;
	private long _positionSecondsBits = BitConverter.DoubleToInt64Bits(double.NaN);
	private long _durationSecondsBits = BitConverter.DoubleToInt64Bits(double.NaN);
	private PlaybackStatus _status = PlaybackStatus.Unloaded;

	// Without a known video size (e.g. audio) there is no frame to wait for.
	public bool HasCurrentFrame =>
		FrameSize is not { Width: > 0, Height: > 0 }
		|| Volatile.Read(ref _frameDelivered) != 0;

	// A seek clears the end-of-file state until it completes.
	public bool HasReachedEnd =>
		Volatile.Read(ref _seekInFlight) == 0
		&& Volatile.Read(ref _eofReached) != 0;

	internal static readonly IReadOnlyList<(string Option, string Value)> CoreOptions =
	[
		("vo", "libmpv"),
		("terminal", "no"),
		("msg-level", "all=v"),
		// Start paused; playback begins on Play.
		("pause", "yes"),
		("keep-open", "always"),
		// Keep seeks responsive on clips with sparse keyframes.
		("hr-seek-demuxer-offset", "2"),
		("audio-display", "no"),
	];

	public unsafe MpvSessionPlayer(IGlRenderDevice glDevice)
	{
		GlDevice = glDevice;
		FrameSize = default;
		DisplaySize = default;
		Status = PlaybackStatus.Unloaded;

		_getProcAddressDelegate = GetProcAddress;
		_updateCallbackDelegate = OnMpvRenderUpdate;
		_wakeupCallbackDelegate = OnMpvWakeup;
		_getProcAddressPtr = Marshal.GetFunctionPointerForDelegate(_getProcAddressDelegate);
		_updateCallbackPtr = Marshal.GetFunctionPointerForDelegate(_updateCallbackDelegate);
		_wakeupCallbackPtr = Marshal.GetFunctionPointerForDelegate(_wakeupCallbackDelegate);

		// A pre-warmed core skips the construction cost, leaving only callback rebinding and the event drain.
		var rented = MpvCorePool.TryRent(glDevice);
		if (rented is not null)
		{
			_core = rented;
			AttachRentedCore(rented);
			return;
		}

		CreateMpv();
		_core = new MpvCore { Handle = _mpv, Device = glDevice };
	}

	/// <summary>
	/// Adopts a core rented from <see cref="MpvCorePool"/>: takes its handle and render context, attaches this
	/// player's wakeup and render update callbacks, and drains the events that predate that attachment.
	/// </summary>
	private void AttachRentedCore(MpvCore core)
	{
		_mpv = core.Handle;
		_renderContext = core.RenderContext;
		Mpv.mpv_set_wakeup_callback(_mpv, _wakeupCallbackPtr, IntPtr.Zero);
		if (_renderContext != IntPtr.Zero)
		{
			Mpv.mpv_render_context_set_update_callback(_renderContext, _updateCallbackPtr, IntPtr.Zero);
		}
		// Drains without waiting: a timeout of 0 returns MpvEventId.None as soon as the queue is
		// empty.
		while (Marshal.PtrToStructure<MpvEvent>(Mpv.mpv_wait_event(_mpv, 0)).EventId is not MpvEventId.None)
		{
			// Events from before the callbacks were attached cannot belong to the next file.
		}
	}

	/// <summary>
	/// Constructs a throwaway player on a pool thread and creates its render context on the GL context thread,
	/// so the first real playback does not pay the cold render-context creation cost. Only the first call runs.
	/// </summary>
	public static void Warmup(IGlRenderDevice glDevice)
	{
		if (Interlocked.Exchange(ref _warmedUp, 1) == 1)
		{
			return;
		}

		Task.Run(() =>
		{
			try
			{
				var player = new MpvSessionPlayer(glDevice);
				glDevice.GlContext.Dispatcher.Invoke(() =>
				{
					var mpv = player._mpv;
					if (!player.IsDisposed && mpv != IntPtr.Zero && player._renderContext == IntPtr.Zero)
					{
						player.CreateRenderContext(mpv);
					}
				});
				player.Dispose();
			}
			catch (Exception)
			{
				// Warm-up is best effort.
			}
		});
	}

	public async Task Load(string path)
	{
		_loadedPath = path;
		var pendingSize = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
		_pendingFrameSize = pendingSize;
		Status = new PlaybackStatus(PlaybackState.Loading, _rate);
		// A fresh playback of this instance is not at EOF until mpv reports otherwise, and an earlier frame must not satisfy HasCurrentFrame before the new first frame.
		Volatile.Write(ref _eofReached, 0);
		Volatile.Write(ref _awaitingSeekEvent, 0);
		Volatile.Write(ref _frameDelivered, 0);
		Volatile.Write(ref _redrawPending, 0);

		// First Load creates the render context on the GL thread; a render context already attached is
		// skipped here. _renderContext only changes on the GL dispatcher thread, so the read is dispatched too.
		await GlDevice.GlContext.Dispatcher.InvokeAsync(() =>
		{
			var mpv = _mpv;
			if (IsDisposed || mpv == IntPtr.Zero || _renderContext != IntPtr.Zero) return;
			CreateRenderContext(mpv);
		});

		var mpvNow = _mpv;
		if (IsDisposed || mpvNow == IntPtr.Zero)
		{
			return;
		}

		// Cleared right before loadfile; FileLoaded and VideoReconfig are ignored for sizing until
		// StartFile for this file sets it again.
		Volatile.Write(ref _startFileSeen, 0);
		SendLoadFile(mpvNow, path);

		// Audio paths have no frame to wait for; video waits at most 2 seconds for the first size,
		// then reports Paused anyway.
		if (!PathHelper.IsAudioPath(path) && !pendingSize.Task.IsCompleted)
		{
			var completed = await Task.WhenAny(pendingSize.Task, Task.Delay(TimeSpan.FromSeconds(2)));
			// Awaiting the completed task rethrows its cancellation, which Shutdown triggers
			// through TrySetCanceled.
			if (completed == pendingSize.Task) await pendingSize.Task;
		}

		Status = new PlaybackStatus(PlaybackState.Paused, _rate);
	}

	private IntPtr RequireHandle()
	{
		ThrowIfDisposed();

		var mpv = _mpv;
		ObjectDisposedException.ThrowIf(mpv == IntPtr.Zero, this);
		return mpv;
	}

	public void Play()
	{
		var mpv = RequireHandle();
		if (OperatingSystem.IsMacOS())
		{
			MacCoreAudio.EnsureOutputBufferSize();
		}
		CheckMpv(Mpv.mpv_set_option_string(mpv, Utf8Z("pause"), Utf8Z("no")), "set pause no");
		Status = new PlaybackStatus(PlaybackState.Playing, _rate);
	}
	public void Pause()
	{
		var mpv = RequireHandle();
		CheckMpv(Mpv.mpv_set_option_string(mpv, Utf8Z("pause"), Utf8Z("yes")), "set pause yes");
		Status = new PlaybackStatus(PlaybackState.Paused, _rate);
	}

	public void SetRate(float rate)
	{
		var mpv = RequireHandle();
		// A rate of zero or below is ignored, as is a repeat of the current rate, so no seek is
		// issued for either.
		if (rate <= 0 || _rate == rate)
		{
			return;
		}

		var value = rate.ToString(CultureInfo.InvariantCulture);
		CheckMpv(Mpv.mpv_set_option_string(mpv, Utf8Z("speed"), Utf8Z(value)), "set speed");
		_rate = rate;
		PlaybackStatus current, updated;
		do
		{
			current = Status;
			updated = current with { PlaybackRate = rate };
		}
		while (!TryPublishStatus(current, updated));

		// Re-seeks to the current position after a speed change; Position is null while a seek is
		// in flight, so no second seek stacks on it.
		if (Position is { } position)
		{
			Seek(position);
		}
	}

	public void SetVolume(float volume)
	{
		var mpv = RequireHandle();
		// Maps 0..1 to mpv's 0..100 scale: 0.25 becomes "25", and 1.5 is clamped to "100".
		var mpvVolume = (Math.Clamp(volume, 0, 1) * 100).ToString(CultureInfo.InvariantCulture);
		CheckMpv(Mpv.mpv_set_option_string(mpv, Utf8Z("volume"), Utf8Z(mpvVolume)), "set volume");
	}

	public void SetMuted(bool muted)
	{
		var mpv = RequireHandle();
		CheckMpv(Mpv.mpv_set_option_string(mpv, Utf8Z("mute"), Utf8Z(muted ? "yes" : "no")), "set mute");
	}

	public void Seek(TimeSpan position, SeekPrecision precision = SeekPrecision.Interactive)
	{
		ThrowIfDisposed();
		GlDevice.GlContext.Dispatcher.Invoke(() =>
		{
			if (IsDisposed || _mpv == IntPtr.Zero) return;
			var modeText = precision == SeekPrecision.Exact ? "exact" : "absolute";
			var positionText = position.TotalSeconds.ToString("0.###", CultureInfo.InvariantCulture);
			// Arguments are NUL-separated for SendCommand; 12.3456 seconds with Exact gives seek,
			// 12.346, exact, info.
			var command = string.Join('\0', "seek", positionText, modeText, "info");
			// Set before the command goes out, so Position reads null and HasReachedEnd false from
			// this moment until PlaybackRestart.
			Volatile.Write(ref _seekInFlight, 1);
			Volatile.Write(ref _eofReached, 0);
			// Cleared by the Seek event; until then a PlaybackRestart belongs to the state before
			// this seek and must not mark a frame delivered.
			Volatile.Write(ref _awaitingSeekEvent, 1);
			Volatile.Write(ref _frameDelivered, 0);
			Log.State("Mpv: seek now", _mpv != 0);
			SendCommand(_mpv, command);
		});
	}

	// Renders the pending frame into the framebuffer. Runs on the GL context's thread.
	public void EnsureRendered()
	{
		if (IsDisposed || _renderContext == IntPtr.Zero)
		{
			return;
		}

		GlDevice.GlContext.Dispatcher.Invoke(() =>
		{
			var renderContext = _renderContext;
			var surface = _framebuffer;
			if (IsDisposed || surface is null || renderContext == IntPtr.Zero)
			{
				return;
			}

			var flags = Mpv.mpv_render_context_update(renderContext);
			// Exchanged whether or not mpv reports a new frame, so a deferred redraw is drawn once
			// and then cleared.
			var redrawPending = Interlocked.Exchange(ref _redrawPending, 0) != 0;
			// MPV_RENDER_UPDATE_FRAME
			if ((flags & 1UL) == 0 && !redrawPending)
			{
				return;
			}

			RenderToFramebuffer(renderContext, surface.FramebufferId, surface.Width, surface.Height);
		});
	}

	/// <summary>
	/// Advances mpv past the pending frame without drawing it, and marks a redraw as pending so the next
	/// <see cref="EnsureRendered"/> presents the clip's current frame.
	/// </summary>
	public unsafe void SkipFrame()
	{
		if (IsDisposed || _renderContext == IntPtr.Zero)
		{
			return;
		}

		GlDevice.GlContext.Dispatcher.Invoke(() =>
		{
			var renderContext = _renderContext;
			if (IsDisposed || renderContext == IntPtr.Zero)
			{
				return;
			}

			// MPV_RENDER_UPDATE_FRAME
			if ((Mpv.mpv_render_context_update(renderContext) & 1UL) == 0)
			{
				return;
			}

			// The skipped frame leaves the framebuffer stale, so the next EnsureRendered draws
			// even if mpv reports no new frame.
			Volatile.Write(ref _redrawPending, 1);
			// Skia's queued GL work is flushed before mpv uses the context, and Skia's cached GL
			// state is reset afterwards because mpv changed it.
			GlDevice.GrContext.Flush();

			var skip = 1;
			var block = 0;
			var parameters = stackalloc MpvRenderParam[3];
			// The skip flag makes mpv advance its frame queue without drawing, and block 0 keeps
			// the GL thread from waiting for the frame's target time.
			parameters[0] = new MpvRenderParam { Type = MpvRenderParamType.SkipRendering,       Data = &skip };
			parameters[1] = new MpvRenderParam { Type = MpvRenderParamType.BlockForTargetTime,  Data = &block };
			parameters[2] = new MpvRenderParam { Type = MpvRenderParamType.Invalid,             Data = null };
			CheckMpv(Mpv.mpv_render_context_render(renderContext, parameters), "mpv_render_context_render (skip)");
			GlDevice.GrContext.ResetContext();
		});
	}

	protected override void Dispose(bool disposing)
	{
		if (IsDisposed)
		{
			return;
		}
		Status = new PlaybackStatus(PlaybackState.Unloaded, 1);

		if (disposing)
		{
			Render = null;
		}

		var renderContext = _renderContext;
		var mpv = _mpv;
		// Zeroed before the callbacks are cleared, so a wakeup or drain that runs concurrently
		// sees no handle and returns early.
		_renderContext = IntPtr.Zero;
		_mpv = IntPtr.Zero;
		FrameSize = default;
		DisplaySize = default;

		// On the finalizer path the GL objects are dropped without touching the dispatcher or mpv,
		// and the core is neither returned nor destroyed.
		if (!disposing)
		{
			_framebuffer = null;
			CurrentFrameImage = null;
		}
		else
		{
			GlDevice.GlContext.Dispatcher.Invoke(() =>
			{
				if (renderContext != IntPtr.Zero)
				{
					// Stops mpv from calling back into this player once it is gone.
					Mpv.mpv_render_context_set_update_callback(renderContext, IntPtr.Zero, IntPtr.Zero);
				}
				if (mpv != IntPtr.Zero)
				{
					Mpv.mpv_set_wakeup_callback(mpv, IntPtr.Zero, IntPtr.Zero);
				}
				// Waits for any running drain to finish after the callbacks are cleared, so no
				// drain touches the framebuffer or status once they are retired below.
				while (Volatile.Read(ref _processingMpvEvents) == 1)
				{
					Thread.Sleep(1);
				}

				var image = CurrentFrameImage;
				var framebuffer = _framebuffer;
				CurrentFrameImage = null;
				_framebuffer = null;
				// Flush and synchronous submit finish Skia's pending work on the frame before its
				// GL objects are handed to Retired.
				GlDevice.GrContext.Flush();
				GlDevice.GrContext.Submit(true);
				// Retired rather than freed at once, since a composite already submitted may still
				// sample the image.
				GlDevice.Retired.Retire(image);
				GlDevice.Retired.Retire(framebuffer);
			});

			if (mpv != IntPtr.Zero)
			{
				// Runs after the GL dispatch above, so the framebuffer is already retired before
				// the core can be rented by another player.
				if (TryResetForReuse(mpv))
				{
					// The core keeps its render context while it sits in the pool.
					MpvCorePool.Return(_core);
				}
				else
				{
					if (renderContext != IntPtr.Zero)
					{
						GlDevice.GlContext.Dispatcher.Invoke(() =>
						{
							Mpv.mpv_render_context_free(renderContext);
						});
					}
					Mpv.mpv_terminate_destroy(mpv);
				}
			}
        }


		base.Dispose(disposing);
	}

	/// <summary>
	/// Stages the core for <see cref="MpvCorePool"/>: <c>stop</c> the current file, restore
	/// <c>pause</c>/<c>speed</c>/<c>volume</c>/<c>mute</c>, and drain events until mpv reports <c>idle-active</c>.
	/// Returns <c>false</c> if any step fails, the core does not go idle in time, or it shuts down.
	/// </summary>
	private static unsafe bool TryResetForReuse(IntPtr mpv)
	{
		try
		{
			// mpv_command takes a NULL-terminated array of UTF-8 strings.
			fixed (byte* stop = Utf8Z("stop"))
			{
				var args = stackalloc byte*[2] { stop, null };
				if (Mpv.mpv_command(mpv, (IntPtr) args) < 0)
				{
					return false;
				}
			}
			if (Mpv.mpv_set_option_string(mpv, Utf8Z("pause"),  Utf8Z("yes")) < 0 ||
				Mpv.mpv_set_option_string(mpv, Utf8Z("speed"),  Utf8Z("1"))   < 0 ||
				Mpv.mpv_set_option_string(mpv, Utf8Z("volume"), Utf8Z("100")) < 0 ||
				Mpv.mpv_set_option_string(mpv, Utf8Z("mute"),   Utf8Z("no"))  < 0)
			{
				return false;
			}
			var stopwatch = System.Diagnostics.Stopwatch.StartNew();
			// Exits only when idle-active reads true, after about 3 seconds, on Shutdown, or on an
			// exception.
			for (;;)
			{
				var waited = Marshal.PtrToStructure<MpvEvent>(Mpv.mpv_wait_event(mpv, 0));
				if (waited.EventId == MpvEventId.None)
				{
					if (Mpv.mpv_get_property_flag(mpv, Utf8Z("idle-active"), MpvFormat.Flag, out var idle) >= 0
					    && idle != 0)
					{
						return true;
					}
					if (stopwatch.Elapsed > TimeSpan.FromSeconds(3))
					{
						// A core that does not go idle is not reused.
						return false;
					}
					// Wait briefly for the transition to idle.
					if (Marshal.PtrToStructure<MpvEvent>(Mpv.mpv_wait_event(mpv, 0.05)).EventId == MpvEventId.Shutdown)
					{
						// A shut-down core cannot be reused.
						return false;
					}
				}
			}
		}
		catch
		{
			return false; // the discard is a complete path; only the reuse was declined
		}
	}

	private bool TryValidateVideoSize(IntPtr mpv, out bool frameSizeChanged, out bool displaySizeChanged)
	{
		frameSizeChanged = false;
		displaySizeChanged = false;
		if (mpv == IntPtr.Zero)
		{
			return false;
		}

		if (!TryGetRenderTargetSize(mpv, out var width, out var height) || width <= 0 || height <= 0)
		{
			return false;
		}

		if (!TryGetDisplaySize(mpv, out var displayWidth, out var displayHeight))
		{
			displayWidth = width;
			displayHeight = height;
		}

		// A quarter-turn rotation exchanges the display width and height.
		var rotationValid = TryGetRotation(mpv, out var rotation);
		if (rotationValid && IsTipped(rotation))
		{
			(displayWidth, displayHeight) = (displayHeight, displayWidth);
		}

		var frameSize = new SizeI(displayWidth, displayHeight);
		var displaySize = frameSize.ToSize();
		displaySizeChanged = !displaySize.IsEquivalent(DisplaySize);
		DisplaySize = displaySize;

		// A missing framebuffer forces creation even when the size matches, as on the first file
		// of a rented core.
		if (frameSize != FrameSize || _framebuffer is null)
		{
			FrameSize = frameSize;
			frameSizeChanged = true;
			// Queued rather than invoked, since this runs on a drain thread and must not block on
			// the GL thread; the swap happens later on the GL thread.
			GlDevice.GlContext.Dispatcher.InvokeAsync(() =>
			{
				if (IsDisposed || _mpv == IntPtr.Zero) return;

				GlDevice.Retired.Retire(CurrentFrameImage);
				GlDevice.Retired.Retire(_framebuffer);
				_framebuffer = new GlFramebufferTarget(GlDevice, frameSize.Width, frameSize.Height, false);
				CurrentFrameImage = _framebuffer.CreateImageView(GRSurfaceOrigin.TopLeft);
			});
		}
		// Resolves the pending Load even though the framebuffer may still be queued;
		// HasCurrentFrame stays false until PlaybackRestart.
		_pendingFrameSize?.TrySetResult();
		_pendingFrameSize = null;

		return true;
	}

	private static bool TryGetRenderTargetSize(IntPtr mpv, out int width, out int height)
	{
		if (TryGetPair(mpv, "video-out-params/w", "video-out-params/h", out width, out height))
		{
			return true;
		}

		width = 0;
		height = 0;
		return false;
	}

	private static bool TryGetRotation(IntPtr mpv, out int degrees)
	{
		if (TryGetInt64Property(mpv, "video-out-params/rotate", out var value)
		    || TryGetInt64Property(mpv, "video-params/rotate", out value))
		{
			// Throws OverflowException for values outside the int range; DrainMpvEvents swallows
			// it.
			degrees = checked((int)value);
			return true;
		}
		degrees = 0;
		return false;
	}

	/// <summary>
	/// Whether a rotation angle exchanges the display width and height: true for quarter turns (90 or 270 degrees) only.
	/// </summary>
	internal static bool IsTipped(int rotationDegrees)
	{
		// Normalises negative angles too: -90 gives 270 and 450 gives 90, both tipped.
		var turns = ((rotationDegrees % 360) + 360) % 360;
		return turns is 90 or 270;
	}

	private static bool TryGetDisplaySize(IntPtr mpv, out int width, out int height)
	{
		if (TryGetPair(mpv, "video-out-params/dw", "video-out-params/dh", out width, out height))
		{
			return true;
		}

		if (TryGetPair(mpv, "dwidth", "dheight", out width, out height))
		{
			return true;
		}

		width = 0;
		height = 0;
		return false;
	}

	private unsafe void RenderToFramebuffer(IntPtr renderContext, uint framebufferId, int width, int height)
	{
		// Skia's commands are flushed before the framebuffer is rebound, so they land in their own
		// target.
		GlDevice.GrContext.Flush();

		// Bind and size the target framebuffer.
		GlDevice.GlContext.GL.BindFramebuffer(GLEnum.Framebuffer, framebufferId);
		GlDevice.GlContext.GL.Viewport(0, 0, (uint) width, (uint) height);

		var status = GlDevice.GlContext.GL.CheckFramebufferStatus(GLEnum.Framebuffer);
		if (status != GLEnum.FramebufferComplete)
		{
			throw new InvalidOperationException($"Framebuffer incomplete: {status}");
		}
		var fbo = new MpvOpenGlFbo
		{
			Fbo = checked((int) framebufferId),
			Width = width,
			Height = height,
			InternalFormat = 0x8058, // GL_RGBA8
		};
		var flipY = 0;

		{
			var parameters = stackalloc MpvRenderParam[3];
			parameters[0] = new MpvRenderParam { Type = MpvRenderParamType.OpenGlFbo, Data = &fbo };
			parameters[1] = new MpvRenderParam { Type = MpvRenderParamType.FlipY, Data = &flipY };
			parameters[2] = new MpvRenderParam { Type = MpvRenderParamType.Invalid, Data = null };

			CheckMpv(Mpv.mpv_render_context_render(renderContext, parameters), "mpv_render_context_render");
			GlDevice.GrContext.Flush();
			// mpv leaves GL bindings and state changed; every Skia cached state is reset so its
			// next draw rebinds from scratch.
			GlDevice.GrContext.ResetContext(GRBackendState.All);
		}
	}

	private void CreateMpv()
	{
		_mpv = Mpv.mpv_create();
		if (_mpv == IntPtr.Zero)
		{
			throw new InvalidOperationException("mpv_create failed.");
		}

		foreach (var (option, value) in CoreOptions)
		{
			CheckMpv(Mpv.mpv_set_option_string(_mpv, Utf8Z(option), Utf8Z(value)), $"set {option}");
		}
		// With no usable audio device mpv uses a null output instead of failing the file.
		CheckMpv(Mpv.mpv_set_option_string(_mpv, Utf8Z("audio-fallback-to-null"), Utf8Z("yes")), "set audio-fallback-to-null");
		if (GlContext.Backend == GlBackend.Warp) {
			var result = Mpv.mpv_set_option_string(_mpv, Utf8Z("gpu-dumb-mode"), Utf8Z("yes"));
			if (result < 0) {
				// Not fatal: the session renders on the normal path.
				Log.Warning(
					"mpv rejected gpu-dumb-mode on the WARP backend; the session renders on the normal path: " +
					DescribeMpvError(result),
					LogAspect.Media);
			}
		}
		if (OperatingSystem.IsMacOS())
		{
			CheckMpv(Mpv.mpv_set_option_string(_mpv, Utf8Z("hwdec"), Utf8Z("videotoolbox-copy")), "set hwdec");
		}

		Mpv.mpv_set_wakeup_callback(_mpv, _wakeupCallbackPtr, IntPtr.Zero);
		// Must precede mpv_initialize, as must the options above; the property observations must
		// follow it.
		CheckMpv(Mpv.mpv_request_log_messages(_mpv, Utf8Z("warn")), "request log messages");
		CheckMpv(Mpv.mpv_initialize(_mpv), "mpv_initialize");
		// Each property has its own reply ID; all four lead to the same PropertyChange handling.
		CheckMpv(Mpv.mpv_observe_property(_mpv, 2001UL, Utf8Z("time-pos"), MpvFormat.Double), "observe time-pos");
		CheckMpv(Mpv.mpv_observe_property(_mpv, 2002UL, Utf8Z("duration"), MpvFormat.Double), "observe duration");
		CheckMpv(Mpv.mpv_observe_property(_mpv, 2003UL, Utf8Z("pause"), MpvFormat.Flag), "observe pause");
		CheckMpv(Mpv.mpv_observe_property(_mpv, 2004UL, Utf8Z("eof-reached"), MpvFormat.Flag), "observe eof-reached");
	}

	private unsafe void CreateRenderContext(IntPtr mpv)
	{
		fixed (byte* apiType = Utf8Z("opengl"))
		{
			var openGlInit = new MpvOpenGlInitParams
			{
				GetProcAddress = _getProcAddressPtr,
				GetProcAddressCtx = IntPtr.Zero,
			};

			var parameters = stackalloc MpvRenderParam[3];
			parameters[0] = new MpvRenderParam { Type = MpvRenderParamType.ApiType, Data = apiType };
			parameters[1] = new MpvRenderParam { Type = MpvRenderParamType.OpenGlInitParams, Data = &openGlInit };
			parameters[2] = new MpvRenderParam { Type = MpvRenderParamType.Invalid, Data = null };

			CheckMpv(Mpv.mpv_render_context_create(out _renderContext, mpv, parameters), "mpv_render_context_create");
		}
		// mpv changed GL state while creating its renderer, so Skia must not rely on its cached
		// state.
		GlDevice.GrContext.ResetContext(GRBackendState.All);
		Mpv.mpv_render_context_set_update_callback(_renderContext, _updateCallbackPtr, IntPtr.Zero);
		// Record the render context on the core, and keep the GetProcAddress delegate alive as long as the core.
		_core.RenderContext = _renderContext;
		_core.GetProcAddressKeepAlive = _getProcAddressDelegate;
	}
	private unsafe IntPtr GetProcAddress(IntPtr ctx, byte* name)
	{
		var procName = Marshal.PtrToStringUTF8((IntPtr)name);
		if (procName is null)
		{
			return IntPtr.Zero;
		}

		return GlContext.GetProcAddress(procName);
	}
	// Called by mpv when a new frame is available; may run on any thread.
	private void OnMpvRenderUpdate(IntPtr ctx)
	{
		Interlocked.Increment(ref _renderCallbacks);
		RaiseRender();
	}

	public PlaybackStats? GetStats()
	{
		var mpv = _mpv;
		if (IsDisposed || mpv == IntPtr.Zero || _loadedPath is null)
		{
			return null;
		}

		TryGetInt64Property(mpv, "frame-drop-count", out var dropped);
		TryGetInt64Property(mpv, "decoder-frame-drop-count", out var decoderDropped);
		TryGetInt64Property(mpv, "vo-delayed-frame-count", out var vsyncDelayed);
		TryGetDoubleProperty(mpv, "container-fps", out var frameRate);
		string? hwdec = null;
		var value = Mpv.mpv_get_property_string(mpv, Utf8Z("hwdec-current"));
		if (value != IntPtr.Zero)
		{
			hwdec = Marshal.PtrToStringUTF8(value);
			Mpv.mpv_free(value);
		}

		return new PlaybackStats(
			Path.GetFileName(_loadedPath),
			Interlocked.Read(ref _renderCallbacks),
			dropped + decoderDropped,
			vsyncDelayed,
			string.IsNullOrEmpty(hwdec) || hwdec == "no" ? "software" : hwdec,
			frameRate);
	}

	private void OnMpvWakeup(IntPtr ctx)
	{
		if (IsDisposed || _mpv == IntPtr.Zero)
		{
			return;
		}

		// Never call mpv from the wakeup callback. Only mark that it arrived, and process it from a pool thread.
		Interlocked.Increment(ref _pendingMpvWakeups);
		// Each wakeup schedules a worker, but the gate in ProcessMpvEvents collapses concurrent
		// ones into a single drain.
		_ = Task.Run(ProcessMpvEvents);
	}

	private void ProcessMpvEvents()
	{
		if (IsDisposed || _mpv == IntPtr.Zero)
		{
			return;
		}

		// Only one worker drains at a time; the others return and rely on the counter to make the
		// owner loop again.
		if (Interlocked.Exchange(ref _processingMpvEvents, 1) == 1)
		{
			return;
		}

		try
		{
			do
			{
				// Clearing before the drain, not after, means a wakeup landing mid-drain leaves
				// the counter non-zero and forces another pass.
				Interlocked.Exchange(ref _pendingMpvWakeups, 0);
				DrainMpvEvents();
			} while (Volatile.Read(ref _pendingMpvWakeups) != 0 && !IsDisposed);
		}
		finally
		{
			Volatile.Write(ref _processingMpvEvents, 0);
		}

		if (Volatile.Read(ref _pendingMpvWakeups) != 0 && !IsDisposed && _mpv != IntPtr.Zero)
		{
			// A wakeup may have arrived after this worker observed pending_wakeups = 0 but before it cleared the gate; no thread would then own it.
			_ = Task.Run(ProcessMpvEvents);
		}
	}

	private void DrainMpvEvents()
	{
		try
		{
			for (; ; )
			{
				var mpv = _mpv;
				if (IsDisposed || mpv == IntPtr.Zero)
				{
					return;
				}

				var ev = Marshal.PtrToStructure<MpvEvent>(Mpv.mpv_wait_event(mpv, 0));
				switch (ev.EventId)
				{
					case MpvEventId.None:
						// Queue empty.
						return;
					case MpvEventId.Shutdown:
						_pendingFrameSize?.TrySetCanceled();
						_pendingFrameSize = null;
						return;
					case MpvEventId.StartFile:
						Volatile.Write(ref _startFileSeen, 1);
						continue;
					case MpvEventId.FileLoaded:
					case MpvEventId.VideoReconfig:
						RefreshTimings(mpv);
						// Events before StartFile of the current load refresh timings only and
						// leave the size unchanged.
						if (Volatile.Read(ref _startFileSeen) == 0)
						{
							continue;
						}
						// Render is raised only when the display size changes, so a reconfig with
						// the same size stays silent.
						if (TryValidateVideoSize(mpv, out _, out var displaySizeChanged))
						{
							if (!displaySizeChanged)
							{
								continue;
							}
							RaiseRender();
						}
						continue;
					case MpvEventId.PropertyChange:
						RefreshTimings(mpv);
						SyncPauseState(mpv);
						SyncEofState(mpv);
						continue;
					case MpvEventId.LogMessage:
						LogMpvMessage(ev.Data);
						continue;
					case MpvEventId.Seek:
						// Position and end-of-file are unreliable until PlaybackRestart closes the seek.
						Volatile.Write(ref _seekInFlight, 1);
						Volatile.Write(ref _eofReached, 0);
						Volatile.Write(ref _awaitingSeekEvent, 0);
						Volatile.Write(ref _frameDelivered, 0);
						continue;
					case MpvEventId.PlaybackRestart:
						RefreshTimings(mpv);
						Volatile.Write(ref _seekInFlight, 0);
						// Covers a PlaybackRestart that arrives before any size was validated, so
						// the first frame is not left without a target.
						if (_framebuffer is null)
						{
							var size = FrameSize;
							if (size.Width <= 0 && Volatile.Read(ref _startFileSeen) != 0 && TryValidateVideoSize(mpv, out _, out _))
							{
								RaiseRender();
							}
						}
						// A restart that comes before mpv has acknowledged a pending seek is not
						// taken as that seek's completed frame.
						if (Volatile.Read(ref _awaitingSeekEvent) != 0)
						{
							continue;
						}
						// Defer the draw and presentation to EnsureRendered on the GL context's thread.
						Volatile.Write(ref _redrawPending, 1);
						Volatile.Write(ref _frameDelivered, 1);
						continue;
					case MpvEventId.GetPropertyReply:
					case MpvEventId.SetPropertyReply:
					case MpvEventId.AudioReconfig:
						continue;
					case MpvEventId.CommandReply:
						if (ev.Error < 0)
						{
							if (ev.ReplyUserData is not SeekReplyUserData)
							{
								continue;
							}
						}
						continue;
					case MpvEventId.EndFile:
						continue;
				}
			}
		}
		catch (Exception)
		{
			// Runs on a pool thread; an exception must not escape.
		}
	}
	private void LogMpvMessage(IntPtr data)
	{
		if (data == IntPtr.Zero)
		{
			return;
		}

		var message = Marshal.PtrToStructure<MpvEventLogMessage>(data);
		var text = Marshal.PtrToStringUTF8(message.Text) ?? string.Empty;
		// mpv terminates each message with a newline; skip messages without a payload.
		if (text.TrimEnd('\n').Length == 0)
		{
			return;
		}
	}

	private void RefreshTimings(IntPtr mpv)
	{
		if (mpv == IntPtr.Zero)
		{
			return;
		}

		if (TryGetDoubleProperty(mpv, "time-pos", out var position))
		{
			Volatile.Write(ref _positionSecondsBits, BitConverter.DoubleToInt64Bits(position));
		}

		if (TryGetDoubleProperty(mpv, "duration", out var duration))
		{
			Volatile.Write(ref _durationSecondsBits, BitConverter.DoubleToInt64Bits(duration));
		}
	}

	private void SyncEofState(IntPtr mpv)
	{
		if (mpv == IntPtr.Zero)
		{
			return;
		}

		if (Mpv.mpv_get_property_flag(mpv, Utf8Z("eof-reached"), MpvFormat.Flag, out var eofReached) < 0)
		{
			return;
		}

		Volatile.Write(ref _eofReached, eofReached != 0 ? 1 : 0);
	}

	private void SyncPauseState(IntPtr mpv)
	{
		// Leaves Loading and Unloaded untouched, so Load and Dispose decide those states rather
		// than mpv's pause property.
		if (mpv == IntPtr.Zero || Status.State is not (PlaybackState.Paused or PlaybackState.Playing))
		{
			return;
		}

		if (Mpv.mpv_get_property_flag(mpv, Utf8Z("pause"), MpvFormat.Flag, out var isPaused) < 0)
		{
			return;
		}

		var state = isPaused != 0 ? PlaybackState.Paused : PlaybackState.Playing;
		PlaybackStatus current, updated;
		do
		{
			current = Status;
			// Re-checked inside the loop because another thread may have changed Status since the
			// first check.
			if (current.State is not (PlaybackState.Playing or PlaybackState.Paused) || current.State == state)
			{
				return;
			}
			updated = current with { State = state };
		}
		while (!TryPublishStatus(current, updated));
	}

	private void RaiseRender()
	{
		Render?.Invoke(this, EventArgs.Empty);
	}

	private static bool TryGetPair(IntPtr mpv, string widthProperty, string heightProperty, out int width, out int height)
	{
		width = 0;
		height = 0;

		if (!TryGetInt64Property(mpv, widthProperty, out var widthValue))
		{
			return false;
		}
		if (!TryGetInt64Property(mpv, heightProperty, out var heightValue))
		{
			return false;
		}
		if (widthValue <= 0 || heightValue <= 0)
		{
			return false;
		}
		width = checked((int) widthValue);
		height = checked((int) heightValue);
		return true;
	}

	private static bool TryGetInt64Property(IntPtr mpv, string name, out long value)
	{
		return Mpv.mpv_get_property(mpv, Utf8Z(name), MpvFormat.Int64, out value) >= 0;
	}

	private static bool TryGetDoubleProperty(IntPtr mpv, string name, out double value)
	{
		return Mpv.mpv_get_property_double(mpv, Utf8Z(name), MpvFormat.Double, out value) >= 0;
	}

	protected IGlRenderDevice GlDevice { get; }
	protected IGlContext GlContext => GlDevice.GlContext;
	public SKImage? CurrentFrameImage { get; private set; }
	public SizeI FrameSize { get; private set; }
	public Size DisplaySize { get; private set; }
	/// <summary>
	/// Null while a seek is in flight, because time-pos then still reflects the pre-seek position.
	/// </summary>
	public TimeSpan? Position => Volatile.Read(ref _seekInFlight) != 0
		? null
		: ToTime(Volatile.Read(ref _positionSecondsBits));

	internal static TimeSpan? ToTime(long secondsBits)
	{
		var seconds = BitConverter.Int64BitsToDouble(secondsBits);
		// The initial NaN and negative values read as unknown; mpv's position and duration arrive
		// as doubles stored in long bits for atomic reads.
		if (double.IsNaN(seconds) || seconds < 0)
		{
			return null;
		}

		return TimeSpan.FromSeconds(seconds);
	}

	public TimeSpan? Duration => ToTime(Volatile.Read(ref _durationSecondsBits));

	public IDispatcher Dispatcher => GlContext.Dispatcher;

	public PlaybackStatus Status
	{
		get => Volatile.Read(ref _status);
		private set => Volatile.Write(ref _status, value);
	}

	// A compare-and-swap rather than a read-modify-write, so concurrent status updates do not overwrite each other.
	private bool TryPublishStatus(PlaybackStatus basedOn, PlaybackStatus updated)
	{
		// PlaybackStatus is compared by reference here, so a record rebuilt with equal values
		// still fails the swap and the caller retries with a fresh read.
		return Interlocked.CompareExchange(ref _status, updated, basedOn) == basedOn;
	}

	/// <summary>
	/// mpv expects NUL-terminated UTF-8; the array is not pinned, so callers passing it to native
	/// code rely on the marshaller or fixed.
	/// </summary>
	internal static byte[] Utf8Z(string value) => Encoding.UTF8.GetBytes(value + '\0');

	/// <summary>
	/// Queues <c>loadfile</c>; how it goes arrives as StartFile, FileLoaded and VideoReconfig events.
	/// </summary>
	private static void SendLoadFile(IntPtr mpv, string path) => SendCommand(mpv, string.Join('\0', "loadfile", path), 0);

	/// <summary>
	/// Queues a command given as NUL-separated arguments; mpv parses it before returning, and its
	/// result comes back as a CommandReply event tagged with <paramref name="replyUserData"/>.
	/// </summary>
	private static unsafe void SendCommand(IntPtr mpv, string command, ulong replyUserData = SeekReplyUserData)
	{
		var args = command.Split('\0').Select(Utf8Z).ToArray();
		var pins = args.Select(a => GCHandle.Alloc(a, GCHandleType.Pinned)).ToArray();
		try
		{
			var pointers = stackalloc IntPtr[args.Length + 1];
			for (var i = 0; i < args.Length; i++)
				pointers[i] = pins[i].AddrOfPinnedObject();
			pointers[args.Length] = IntPtr.Zero;
			CheckMpv(Mpv.mpv_command_async(mpv, replyUserData, (IntPtr)pointers), $"mpv_command_async {command.Split('\0')[0]}");
		}
		finally
		{
			foreach (var pin in pins)
				pin.Free();
		}
	}

	private static void CheckMpv(int result, string operation)
	{
		if (result < 0)
		{
			Guard.Break();
			throw new InvalidOperationException($"{operation} failed: {DescribeMpvError(result)}");
		}
	}

	private static string DescribeMpvError(int result)
	{
		var message = Marshal.PtrToStringUTF8(Mpv.mpv_error_string(result));
		return message ?? $"mpv error {result}";
	}

}
