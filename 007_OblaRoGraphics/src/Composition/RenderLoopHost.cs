using System.Diagnostics;
using OblaRo.Extensions;
using OblaRo.Graphics.Interaction;
using OblaRo.Graphics.Media;
using OblaRo.Graphics.Rendering;
using OblaRo.Logging;
using OblaRo.Media;

namespace OblaRo.Graphics.Composition;

/// <summary>
/// A host that renders continuously into one render target on its own loop. Commands arrive as
/// <see cref="HostMessage"/>s and are applied at the start of a pass, on the loop; the loop then
/// moves the media players with their clocks, evaluates the tracks, lays the interaction overlay
/// on top and renders. It paces at <see cref="TargetFrameRate"/> while anything moves and at
/// <see cref="IdleFrameRate"/> otherwise; a post or an invalidation wakes it at once.
/// </summary>
public abstract class RenderLoopHost<TFrameContext> : CompositionHost<TFrameContext>, IRenderLoopHost
	where TFrameContext : class, IFrameContext
{
	private const int MaxMessagesPerPass = 64;

	// A playing player is followed by its clock once the two are this close after a seek.
	private static readonly TimeSpan SourceFollowTolerance = TimeSpan.FromMilliseconds(100);

	private readonly HostMessageQueue _messages = new();
	private readonly List<HostMessage> _drained = [];
	private readonly SemaphoreSlim _wake = new(0, 1);
	private readonly SemaphoreSlim _passGate = new(1, 1);
	private readonly object _loopGate = new();
	private CancellationTokenSource? _loopCts;
	private Task _loop = Task.CompletedTask;
	private ComposedOverlay _overlay = ComposedOverlay.Empty;
	private IReadOnlyList<Id<Visual>> _trackInvalidatedVisuals = [];
	private IRenderTarget<TFrameContext>? _chromeFreeTarget;
	private bool _chromeFreeTargetMade;
	private bool _renderingChromeFree;
	private bool _dirty = true;
	private bool _stoodDown;
	private bool _showsChrome = true;
	private long _pass;
	private bool _loopEverStarted;

	protected RenderLoopHost(
		IRenderTarget<TFrameContext> target,
		IRenderer<TFrameContext> renderer,
		IInteractionController interaction,
		IBindingContext bindingContext)
		: base(renderer, interaction, bindingContext)
	{
		RenderTarget = target;
		Name = GetType().Name;
		RenderLoopHostRegistry.Register(this);
	}

	/// <summary>The target the loop renders into.</summary>
	protected IRenderTarget<TFrameContext> RenderTarget { get; }

	/// <inheritdoc />
	public string Name { get; set; }

	/// <inheritdoc />
	public bool ShowsChrome
	{
		get => _showsChrome;
		set
		{
			if (_showsChrome == value)
				return;
			_showsChrome = value;
			Invalidate();
		}
	}

	/// <inheritdoc />
	public float TargetFrameRate { get; set; } = 60f;

	/// <inheritdoc />
	public float IdleFrameRate => 1f;

	/// <inheritdoc />
	public FrameStatsRing Stats { get; } = new();

	/// <summary>Queues a message for the next pass. The first post starts the loop, unless it was started or stopped before.</summary>
	public void Post(HostMessage message)
	{
		_messages.Post(message);
		if (!_loopEverStarted)
			StartRenderLoop();
		Wake();
	}

	/// <inheritdoc />
	public void StartRenderLoop()
	{
		lock (_loopGate)
		{
			if (_loopCts is not null)
				return;
			_loopEverStarted = true;
			var cts = new CancellationTokenSource();
			_loopCts = cts;
			_loop = Task.Run(() => RunLoop(cts.Token));
		}
	}

	/// <inheritdoc />
	public async Task StopRenderLoop()
	{
		Task loop;
		lock (_loopGate)
		{
			_loopEverStarted = true;
			if (_loopCts is not { } cts)
				return;
			_loopCts = null;
			cts.Cancel();
			loop = _loop;
		}

		try
		{
			await loop.ConfigureAwait(false);
		}
		catch (OperationCanceledException)
		{
		}
	}

	/// <inheritdoc />
	public Task DetachAsync()
	{
		var applied = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
		Post(new DetachMessage { Applied = applied });
		// Without a running loop nothing would drain the message, so it is applied here.
		if (!IsLoopRunning)
			_ = RunPass(CancellationToken.None);
		return applied.Task;
	}

	/// <summary>Queues the attach; the loop applies it at the start of its next pass.</summary>
	public override Composition Attach(Composition composition, AttachMode mode = AttachMode.PreserveClocks)
	{
		Post(new AttachMessage(composition, mode));
		return composition;
	}

	/// <summary>Queues the detach; <see cref="DetachAsync"/> tells when it was applied.</summary>
	public override void Detach() =>
		Post(new DetachMessage());

	/// <inheritdoc />
	public override void Invalidate()
	{
		_dirty = true;
		Wake();
	}

	/// <summary>Finds the stale media off the loop and has the loop retire it.</summary>
	public override async Task ReleaseStaleMedia(Composition incoming)
	{
		var stale = await FindStaleMedia(incoming).ConfigureAwait(false);
		if (stale.Count > 0)
			Post(new RetireStaleSessionsMessage(stale));
	}

	/// <inheritdoc />
	public override Task<Raster> Capture(RasterEncoding encoding, CancellationToken ct = default) =>
		Capture(encoding, CaptureContent.Composite, ct);

	/// <summary>
	/// The composite is rendered again into the chrome-free capture target when there is one;
	/// otherwise, and for <see cref="CaptureContent.Full"/>, the render target's last frame is
	/// encoded.
	/// </summary>
	public override async Task<Raster> Capture(RasterEncoding encoding, CaptureContent content, CancellationToken ct = default)
	{
		await _passGate.WaitAsync(ct).ConfigureAwait(false);
		try
		{
			if (content == CaptureContent.Composite && ChromeFreeCaptureTarget is { } target)
			{
				TFrameContext? context = null;
				_renderingChromeFree = true;
				try
				{
					(IRenderFrame frame, context) = PrepareFrame(target);
					await RenderFrame(frame, target, context, ct).ConfigureAwait(false);
				}
				finally
				{
					_renderingChromeFree = false;
					context?.Dispose();
				}

				return await target.EncodeAsImage(encoding, ct).ConfigureAwait(false);
			}

			return await RenderTarget.EncodeAsImage(encoding, ct).ConfigureAwait(false);
		}
		finally
		{
			_passGate.Release();
		}
	}

	/// <summary>A target that renders the composite without chrome for captures, or null to capture the render target.</summary>
	protected virtual IRenderTarget<TFrameContext>? CreateChromeFreeCaptureTarget() => null;

	private IRenderTarget<TFrameContext>? ChromeFreeCaptureTarget
	{
		get
		{
			if (!_chromeFreeTargetMade)
			{
				_chromeFreeTargetMade = true;
				_chromeFreeTarget = CreateChromeFreeCaptureTarget();
			}

			return _chromeFreeTarget;
		}
	}

	/// <summary>The tracks at the current clocks, with the interaction overlay laid on top; chrome is left out where it isn't shown.</summary>
	protected override Visual GetMaterializedRoot()
	{
		var root = Runtime.EvaluateTracks(Clocks.Snapshot(), out _trackInvalidatedVisuals);
		var overlay = _overlay;

		if (!overlay.Patches.IsEmpty)
			root = VisualPatcher.Apply(root, overlay.Patches);

		var additional = overlay.AdditionalVisuals.AddRange(Interaction.Chrome);
		foreach (var added in additional)
			root = AddVisual(root, added);

		return _showsChrome && !_renderingChromeFree && !RenderTarget.ExcludesChrome ? root : root.WithoutChrome();
	}

	protected override IReadOnlyList<Id<Visual>> GetOverlayInvalidatedVisuals() =>
		_trackInvalidatedVisuals;

	private static Visual AddVisual(Visual root, AdditionalVisual added)
	{
		if (added.ParentId is not { } parentId || root.Id == parentId)
			return root with { Children = root.Children.Add(added.Visual) };

		var children = root.Children;
		for (var i = 0; i < children.Length; i++)
		{
			var child = AddVisual(children[i], added);
			if (!ReferenceEquals(child, children[i]))
				return root with { Children = children.SetItem(i, child) };
		}

		return root;
	}

	private bool IsLoopRunning
	{
		get
		{
			lock (_loopGate)
				return _loopCts is not null;
		}
	}

	private void Wake()
	{
		// At most one pending wake: a burst of posts wakes the loop once.
		if (_wake.CurrentCount == 0)
		{
			try
			{
				_wake.Release();
			}
			catch (SemaphoreFullException)
			{
			}
		}
	}

	private async Task RunLoop(CancellationToken ct)
	{
		var waitTicks = 0L;
		var requestedTicks = 0L;
		var wasIdle = false;

		while (!ct.IsCancellationRequested)
		{
			var active = await RunPass(ct, waitTicks, requestedTicks, wasIdle).ConfigureAwait(false);

			wasIdle = !active;
			var rate = active ? Math.Max(1f, TargetFrameRate) : IdleFrameRate;
			var interval = TimeSpan.FromSeconds(1d / rate);
			requestedTicks = (long)(interval.TotalSeconds * Stopwatch.Frequency);
			var waitStart = Stopwatch.GetTimestamp();
			try
			{
				await _wake.WaitAsync(interval, ct).ConfigureAwait(false);
			}
			catch (OperationCanceledException)
			{
				break;
			}

			waitTicks = Stopwatch.GetTimestamp() - waitStart;
		}
	}

	/// <summary>One pass: messages, clocks, tracks, render, state. Returns whether anything moves.</summary>
	private async Task<bool> RunPass(CancellationToken ct, long waitTicks = 0, long requestedWaitTicks = 0, bool wasIdle = false)
	{
		await _passGate.WaitAsync(ct).ConfigureAwait(false);
		var stats = new FrameStats
		{
			Pass = ++_pass,
			StartTimestamp = Stopwatch.GetTimestamp(),
			WaitTicks = waitTicks,
			RequestedWaitTicks = requestedWaitTicks,
			WasIdle = wasIdle,
			Outcome = PassOutcome.NoRender,
		};
		int gc0 = GC.CollectionCount(0), gc1 = GC.CollectionCount(1), gc2 = GC.CollectionCount(2);
		var gcPause = GC.GetTotalPauseDuration();
		var mark = Stopwatch.GetTimestamp();
		var active = false;

		try
		{
			_drained.Clear();
			_messages.Drain(_drained, MaxMessagesPerPass);
			active |= _drained.Count > 0 || _messages.Count > 0;
			ApplyHostMessages(_drained);
			Playback.ProcessMessages(_drained);
			_overlay = Interaction.ProcessMessages(_drained, State, this);
			stats.DrainTicks = Lap(ref mark);

			active |= Playback.ConsumePlayCommand();
			active |= Playback.AdvanceShuttle();
			active |= SyncPlayersWithClocks();
			stats.ClocksTicks = Lap(ref mark);

			if (_stoodDown && !_dirty)
				return active;

			if (_dirty)
				Runtime.Invalidate();
			active |= _dirty || !_overlay.IsEmpty || !State.ContentFinal;
			_dirty = false;

			TFrameContext? context = null;
			try
			{
				(IRenderFrame frame, context) = PrepareFrame(RenderTarget);
				stats.PrepareTicks = Lap(ref mark);
				active |= _trackInvalidatedVisuals.Count > 0 || frame.Effect.IsAnimated;

				var rendered = await RenderFrame(frame, RenderTarget, context, ct).ConfigureAwait(false);
				stats.RenderTicks = Lap(ref mark);
				stats.Outcome = PassOutcome.Rendered;

				CommitFrame(rendered, context);
				stats.CommitTicks = Lap(ref mark);
				_stoodDown = false;
			}
			catch (OperationCanceledException)
			{
				throw;
			}
			catch (Exception ex)
			{
				// A faulted draw stands the host down until something new arrives.
				stats.Outcome = PassOutcome.Faulted;
				stats.RenderFaulted = true;
				_stoodDown = true;
				Log.Warning($"Host {Name} could not render: {ex.GetType().Name}: {ex.Message}",
					LogAspect.Drawing_Render, ex.ToString());
			}
			finally
			{
				context?.Dispose();
				stats.DisposeTicks = Lap(ref mark);
			}

			UpdateState();
			stats.StateTicks = Lap(ref mark);

			if (RenderTarget is IPresentStatsSource present)
				stats.PresentTicks = present.TakePassPresentTicks();
			if (RenderTarget is IGpuTimingSource gpu)
			{
				stats.GpuTimedFrame = gpu.IsTiming ? gpu.CurrentTimedFrame : 0;
				if (gpu.TryTakeResolved(out var timedFrame, out var nanoseconds))
					Stats.TrySetGpuNanoseconds(timedFrame, nanoseconds);
			}

			active |= HasRunningClocks();
			return active;
		}
		finally
		{
			stats.IdleAfter = !active;
			stats.Gc0 = GC.CollectionCount(0) - gc0;
			stats.Gc1 = GC.CollectionCount(1) - gc1;
			stats.Gc2 = GC.CollectionCount(2) - gc2;
			stats.GcPauseTicks100ns = (GC.GetTotalPauseDuration() - gcPause).Ticks;
			Stats.Add(stats);
			_passGate.Release();
		}
	}

	private static long Lap(ref long mark)
	{
		var now = Stopwatch.GetTimestamp();
		var elapsed = now - mark;
		mark = now;
		return elapsed;
	}

	private void ApplyHostMessages(IReadOnlyList<HostMessage> messages)
	{
		foreach (var message in messages)
		{
			switch (message)
			{
				case AttachMessage m:
					ApplyAttach(m.Composition, m.Mode, propagateRuntimeState: false);
					_dirty = true;
					_stoodDown = false;
					break;
				case DetachMessage m:
					AbandonCarriedPlayers();
					ApplyDetach();
					_dirty = true;
					m.Applied?.TrySetResult();
					break;
				case ArmClockMessage m:
					ArmOneShotClock(m.Clock);
					break;
				case StagePrefetchMessage m:
					ApplyStagedPrefetchHints(m.Hints);
					break;
				case RetireStaleSessionsMessage m:
					ApplyRetireStale(m.Stale);
					break;
			}
		}
	}

	/// <summary>
	/// Moves each commanded player with its media clock: a seek on the clock seeks the player, a
	/// running clock plays it and a stopped one pauses it; a playing player then leads its clock.
	/// Returns whether any player plays.
	/// </summary>
	private bool SyncPlayersWithClocks()
	{
		var playing = false;
		foreach (var binding in ActivePlayerBindings)
		{
			var player = binding.Player;
			if (!Clocks.MediaClocks.TryGetValue(binding.VisualKey, out var clock) ||
				!PlayerCommandRegistry.CanCommand(player, PlayerCommandToken))
				continue;

			try
			{
				if (clock.Duration is null)
				{
					if (clock.PlaybackRange is { } clipRange)
						clock.SetDuration(clipRange.End);
					else if (player.Duration is { } duration)
						clock.SetDuration(duration);
				}

				// A clock held to a clip's range stops at the range's end.
				if (clock.IsRunning && clock.PlaybackRange is { } range && clock.Position >= range.End)
					Playback.PauseMedia(binding.VisualKey);

				if (clock.ConsumeSeekPending(out var precision))
					player.Seek(clock.Position, precision);

				var isPlaying = player.Status.State == PlaybackState.Playing;
				if (clock.IsRunning && !isPlaying && !player.HasReachedEnd)
				{
					player.SetRate((float)clock.Rate);
					player.Play();
					isPlaying = true;
				}
				else if (!clock.IsRunning && isPlaying)
				{
					player.Pause();
					isPlaying = false;
				}

				if (isPlaying && player.Position is { } position &&
					clock.ShouldFollowSource(position, SourceFollowTolerance))
					clock.SyncPositionFromSource(position);

				playing |= isPlaying;
			}
			catch (ObjectDisposedException)
			{
				// Player was disposed; nothing to do.
			}
		}

		return playing;
	}

	private bool HasRunningClocks()
	{
		if (Clocks.Timeline.IsRunning || Clocks.Cue.IsRunning)
			return true;

		foreach (var clock in Clocks.MediaClocks.Values)
		{
			if (clock.IsRunning)
				return true;
		}

		return false;
	}

	protected override void Dispose(bool disposing)
	{
		if (disposing)
		{
			RenderLoopHostRegistry.Unregister(this);
			StopRenderLoop().Wait(TimeSpan.FromSeconds(2));
			_chromeFreeTarget?.Dispose();
			_chromeFreeTarget = null;
		}

		base.Dispose(disposing);

		if (disposing)
			RenderTarget.Dispose();
	}
}
