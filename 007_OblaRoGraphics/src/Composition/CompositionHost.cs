using OblaRo.Extensions;
using OblaRo.Graphics.Animation;
using OblaRo.Graphics.Interaction;
using OblaRo.Graphics.Media;
using OblaRo.Graphics.Media.Prefetch;
using OblaRo.Graphics.Rendering;
using OblaRo.Logging;
using OblaRo.Media;
using OblaRo.Spatial;

namespace OblaRo.Graphics.Composition;

/// <summary>Long-running host for a composition. Owns state, animation, and recomputation for a specific <see cref="Renderer"/>.</summary>
public abstract class CompositionHost<TFrameContext> : NotifyingDisposable, ICompositionHost
	where TFrameContext : class, IFrameContext
{
	// Bound for the existing-session probe behind stale-media eviction: attach never waits
	// on it longer than this, and leftover media is cleaned up later instead.
	private static readonly TimeSpan StaleMediaProbeTimeout = TimeSpan.FromMilliseconds(500);

	// Outgoing players a composition attach carried over for the incoming scene (`Attach`).
	private sealed class CarriedPlayers
	{
		public CarriedPlayers(List<ActivePlayerInfo> bindings)
		{
			// Players[i] is always Bindings[i].Player. The list is copied once at construction.
			Bindings = bindings;

			List<IAudiovisualSessionPlayer> players = [];
			players.AddRange(bindings.Select(b => b.Player));
			Players = players;
		}

		public IReadOnlyList<ActivePlayerInfo> Bindings
		{ get; }

		public IReadOnlyList<IAudiovisualSessionPlayer> Players
		{ get; }
	}

	private readonly IBindingContext _bindingContext;
	private Aspect _aspect;
	private CarriedPlayers _carriedPlayers;
	private Viewport _frozenCropViewport;
	private PlaybackStatus _lastTickedPlaybackStatus;
	private SemanticKey? _lastTickedControlledKey;
	private long _lastRuntimeRevision;
	private CompositionState _state = CompositionState.Empty;
	private int _outputHeight = 1080;

	/// <summary>Reused buffer for the keys of media whose load failures began since the last update.</summary>
	private readonly List<SemanticKey> _newlyFaultedMedia = [];

	/// <summary>The token used to acquire and release exclusive command ownership of player sessions.</summary>
	protected object PlayerCommandToken { get; } = new();

	/// <inheritdoc />
	public Id<ICompositionHost> Id { get; } = Id<ICompositionHost>.NextId();

	/// <inheritdoc />
	public event EventHandler StateChanged;

	/// <inheritdoc />
	public event EventHandler<ClockSnapshot> ClockTicked;

	/// <summary>The prefetch scope that delivered hints land in and whose lifetime bounds all of this host's prefetch activity.</summary>
	protected PrefetchScope PrefetchScope { get; }

	/// <summary>The attach-tied prefetch scope this host publishes staged hints into.</summary>
	protected PrefetchScope StagingPrefetchScope { get; }

	/// <summary>The identity under which this host's attached scene borrows media sessions.</summary>
	protected SessionOwner SessionOwner { get; }

	/// <summary>The composition runtime driving this host.</summary>
	protected CompositionRuntime Runtime { get; private set; }

	/// <inheritdoc/>
	public IReadOnlyList<IAudiovisualSessionPlayer> ActivePlayers =>
		_carriedPlayers?.Players ?? Runtime.ActivePlayers;

	/// <summary>Every distinct internal media session active in the composition, keyed per occurrence.</summary>
	protected IReadOnlyList<ActivePlayerInfo> ActivePlayerBindings =>
		_carriedPlayers?.Bindings ?? Runtime.ActivePlayerBindings;

	/// <summary>The renderer bound to this host.</summary>
	protected IRenderer<TFrameContext> Renderer { get; }

	/// <summary>The clock manager driving animations and media progress.</summary>
	protected ClockManager Clocks { get; }

	/// <summary>The interaction controller this host renders into.</summary>
	protected IInteractionController Interaction { get; }

	/// <inheritdoc/>
	public IPlaybackController Playback { get; }

	/// <inheritdoc />
	public int OutputHeight
	{
		get => _outputHeight;
		set
		{
			// Setting an unchanged value does not invalidate the runtime.
			if (value != _outputHeight)
			{
				_outputHeight = value;
				Invalidate();
			}
		}
	}

	/// <inheritdoc />
	public CompositionState State => _state;

	/// <inheritdoc />
	public Aspect Aspect
	{
		get => _aspect;
		set
		{
			if (value != _aspect)
			{
				_aspect = value;
				Invalidate();
			}
		}
	}

	/// <inheritdoc />
	public Viewport ContentViewport { get; private set; } = Viewport.Full;

	/// <inheritdoc />
	public bool CropToContent { get; set; } = false;

	/// <inheritdoc />
	public Vector ContentViewportOffset { get; private set; }

	/// <summary>Builds a host backed by <paramref name="renderer"/> and <paramref name="interaction"/>; reads media from <paramref name="bindingContext"/> against <paramref name="time"/>'s clock.</summary>
	protected CompositionHost(
		IRenderer<TFrameContext> renderer,
		IInteractionController interaction,
		IBindingContext bindingContext,
		TimeProvider time = null)
	{
		Renderer = renderer;
		Interaction = interaction;
		SessionOwner = new SessionOwner($"host:{Id}");
		// Both scopes derive their names from this host's Id and share its session owner.
		PrefetchScope = new PrefetchScope($"{nameof(ICompositionHost)}:{Id}") { Owner = SessionOwner };
		StagingPrefetchScope = new PrefetchScope($"{nameof(ICompositionHost)}:{Id}:staging") { Owner = SessionOwner };
		_bindingContext = bindingContext;
		_aspect = Aspect.Ratio16x9;
		_state = CompositionState.Empty;
		Clocks = new ClockManager(time);
		Playback = new PlaybackController(Clocks);
		// Starting from an empty composition means Runtime is never null, even before the first
		// attach.
		Runtime = BuildRuntime(Composition.Empty);
	}

	/// <inheritdoc/>
	public virtual Task<Raster> Capture(RasterEncoding encoding, CaptureContent content, CancellationToken ct = default) =>
		Capture(encoding, ct);

	/// <inheritdoc />
	public abstract Task<Raster> Capture(RasterEncoding encoding, CancellationToken ct = default);

	/// <inheritdoc/>
	public virtual void Invalidate() =>
		Runtime.Invalidate();

	/// <inheritdoc/>
	public virtual Composition Attach(Composition composition, AttachMode mode = AttachMode.PreserveClocks)
	{
		ApplyAttach(composition, mode, propagateRuntimeState: false);
		return composition;
	}

	/// <inheritdoc/>
	public virtual void Detach() =>
		ApplyDetach();

	/// <inheritdoc/>
	public virtual async Task ReleaseStaleMedia(Composition incoming)
	{
		// Attach proceeds on this thread regardless of how long the existing-session probe takes;
		// the eviction applies if and when the probe completes, bounded by a probe timeout.
		var stale = await FindStaleMedia(incoming);
		if (stale.Count > 0)
			ApplyRetireStale(stale);
	}

	/// <summary>The session evictions an attach to <paramref name="incoming"/> requires; the caller applies them (`ApplyRetireStale`) on the host thread.</summary>
	protected async Task<StaleSessions> FindStaleMedia(Composition incoming)
	{
		// Distinct real media paths in the incoming composition; virtual players don't borrow
		// shared sessions, so a virtual entry can't hold media this host needs.
		HashSet<string> mediaPaths = null;
		foreach (var visual in incoming.Root.FindVisuals(static v =>
			v.Key.TryGetMediaDescriptor(out var d) && d.IsTimeBased()))
		{
			// Empty paths are skipped, and the set removes duplicates when several visuals share
			// one file.
			if (visual.Key.TryGetMediaDescriptor(out var descriptor) &&
				!string.IsNullOrEmpty(descriptor.Path))
				(mediaPaths ??= new()).Add(descriptor.Path);
		}

		// No real media in the incoming composition means nothing it relies on can evict;
		// foreign media is cleaned up when its owners attach or release.
		if (mediaPaths == null)
			return StaleSessions.None;

		// Probe composition staging off the caller's thread and bound the wait: attach doesn't
		// itself need to observe the existing sessions, so on timeout it proceeds and the
		// cleanup that was forgone resolves later through this continuation.
		var find = FindStaleSessions(mediaPaths, ActivePlayers);
		// An already completed probe skips the timed wait. After a timeout this returns no
		// evictions for the current attach.
		if (!find.IsCompleted &&
			await Task.WhenAny(find, Task.Delay(StaleMediaProbeTimeout)).ConfigureAwait(false) != find)
		{
			// Fire-and-forget, but a faulted probe should still surface.
			find.HandleFaulted(LogAspect.Drawing_Render);
			return StaleSessions.None;
		}

		return await find.ConfigureAwait(false);
	}

	/// <summary>Immutable snapshot of the existing media sessions competing with <paramref name="mediaPaths"/>; no mutation.</summary>
	protected Task<StaleSessions> FindStaleSessions(
		IReadOnlyCollection<string> mediaPaths, IReadOnlyCollection<IAudiovisualSessionPlayer> keep) =>
		_bindingContext.FindStaleSessions(SessionOwner, mediaPaths, keep);

	/// <summary>Applies a snapshot: drops the foreign sessions immediately and disposes the retired owned ones in the background, logging any dispose fault.</summary>
	protected void ApplyRetireStale(StaleSessions stale)
	{
		var retired = _bindingContext.RetireStaleSessions(stale);
		// With nothing retired there is no reapply and no disposal task.
		if (retired.Count == 0)
			return;

		// Presentation never reads disposed sessions: if the live scene borrowed one from the
		// evicted owner, re-apply the mounted composition so only live sessions are bound
		// and further frames stop retrying a staleness that has already been resolved.
		var live = ActivePlayers;
		// Reapplying happens before the disposal below is scheduled, so the live scene is rebound
		// before its sessions go away.
		if (retired.Players.Any(p => live.Contains(p)))
			ReapplyCompositionAfterRetire();

		Task.Run(retired.DisposeSessions).HandleFaulted(LogAspect.Drawing_Render);
	}

	/// <summary>Re-applies the mounted composition after staleness evicted a live session, to stop presenting it; clocks are preserved and no players are carried.</summary>
	protected virtual void ReapplyCompositionAfterRetire() =>
		ApplyAttach(Runtime.Composition, AttachMode.PreserveClocks, propagateRuntimeState: false, carryPlayers: false);

	/// <summary>Binds <paramref name="composition"/> in <paramref name="mode"/>. <paramref name="propagateRuntimeState"/> carries the prior bindings forward; otherwise the runtime starts fresh. <paramref name="carryPlayers"/> keeps the prior scene's players alive for matching incoming media (composition attach); transition attach passes <see langword="false"/> because outgoing media jumps to the transition span's start, which would clobber incoming media sourced from the same file.</summary>
	protected void ApplyAttach(Composition composition, AttachMode mode, bool propagateRuntimeState, bool carryPlayers = true)
	{
		// Runs before the runtime is replaced because ActivePlayerBindings still reads the
		// outgoing runtime here. Only a clock-preserving attach with carryPlayers can carry
		// players; any other attach pauses and releases every player this host commands.
		PauseActivePlayers(carryPlayers && mode == AttachMode.PreserveClocks ? composition : null);
		// Captured before BuildRuntime replaces the runtime that holds these bindings.
		var priorBindings = Runtime.PreviousBindings;
		Runtime = BuildRuntime(composition);
		if (propagateRuntimeState)
			Runtime.PreviousBindings = priorBindings;
		ApplyAttachModeToClocks(mode);
		SyncMediaClockDriver(composition);
		Clocks.BindOneShotClocks(composition);
		// Non-preserving modes always drop controlled media, even when its key survives the sync
		// above.
		if (mode != AttachMode.PreserveClocks)
			Playback.SetControlledMedia(null);
		// Runs after the runtime and clocks are rebound, so the snapshot sees the new composition
		// and bumps the revision.
		UpdateState();
		_bindingContext.AddPrefetchHints(composition.PrefetchHints, PrefetchScope);

		// Evicting released ownerless sessions (foreign staleness is resolved in `ReleaseStaleMedia`)
		// runs in the background to keep this thread free.
		Task.Run(() => _bindingContext.EvictUnusedSessions()).HandleFaulted(LogAspect.Drawing_Render);
	}

	/// <summary>Pauses any playing root media and unbinds clocks; shared by <see cref="Detach"/> and <see cref="Dispose(bool)"/>.</summary>
	protected void ApplyDetach()
	{
		// Controlled playback is paused before the bound players are paused and released.
		Playback.Pause();
		PauseActivePlayers();
		Runtime = BuildRuntime(Composition.Empty);
		SyncMediaClockDriver(Composition.Empty);
		Clocks.BindOneShotClocks(Composition.Empty);
		// `Detach` discards every prefetch source the host knows about: committed and staged.
		_bindingContext.AddPrefetchHints([], PrefetchScope);
		ApplyStagedPrefetchHints([]);
		UpdateState();
	}

	/// <summary>Replaces the host's staging prefetch scope with <paramref name="hints"/>, emptying it when <paramref name="hints"/> is empty.</summary>
	protected void ApplyStagedPrefetchHints(IReadOnlyList<PrefetchHint> hints) =>
		_bindingContext.AddPrefetchHints(hints, StagingPrefetchScope);

	/// <summary>Pauses and releases exclusive command ownership of every internal media session bound to this host's runtime, except media carried into <paramref name="carryInto"/>.</summary>
	/// <remarks>Releasing ownership matters beyond pausing: a paused but still-owned session stays blocked for other commanders once the next composition no longer lists it in `ActivePlayers`.</remarks>
	private void PauseActivePlayers(Composition carryInto = null)
	{
		var bindings = ActivePlayerBindings;
		List<ActivePlayerInfo> carried = null;

		foreach (var binding in bindings)
		{
			var player = binding.Player;
			// Sessions this host cannot command are left alone, neither paused nor released.
			if (!PlayerCommandRegistry.CanCommand(player, PlayerCommandToken))
				continue;

			try
			{
				var playing = player.Status.State == PlaybackState.Playing;

				if (carryInto != null && IsCarried(binding.VisualKey, playing, carryInto))
				{
					(carried ??= []).Add(binding);
					// A carried binding skips the release below and keeps its command ownership
					// into the next scene.
					continue;
				}

				if (playing)
					player.Pause();
			}
			catch (ObjectDisposedException)
			{
				// Player was disposed; nothing to do.
			}

			// Reached even when the player was already disposed, so ownership is still released.
			PlayerCommandRegistry.Release(player, PlayerCommandToken);
		}

		// Stays null when nothing is carried, so ActivePlayers falls back to the runtime. While it
		// is set, ActivePlayers reports the carried players until CommitFrame settles them.
		_carriedPlayers = carried == null ? null : new(carried);
	}

	/// <summary>Whether the player at <paramref name="key"/> carries into <paramref name="incoming"/>: it has a media clock that is running or whose player isn't playing, and the incoming composition still shows the visual.</summary>
	private bool IsCarried(SemanticKey key, bool isPlaying, Composition incoming)
	{
		if (Clocks.MediaClocks.TryGetValue(key, out var clock))
		{
			// A running clock carries the player, and so does a player that isn't playing. A
			// playing player whose clock is stopped is never carried.
			if (clock.IsRunning || !isPlaying)
				return incoming.Root.FindFirstVisual(key) != null;
		}

		return false;
	}

	/// <summary>Stops carried players the incoming composition ended up not displaying, releasing their ownership.</summary>
	private void SettleCarriedPlayers()
	{
		if (_carriedPlayers is not { } carried)
			return;

		_carriedPlayers = null;
		var resolved = Runtime.ActivePlayers;

		foreach (var player in carried.Players)
		{
			if (!resolved.Contains(player))
				StopCarriedPlayer(player);
		}
	}

	/// <summary>Abandons every carried player, stopping the playing ones: the host no longer shows this composition.</summary>
	protected void AbandonCarriedPlayers()
	{
		if (_carriedPlayers is not { } carried)
			return;

		_carriedPlayers = null;

		foreach (var player in carried.Players)
			StopCarriedPlayer(player);
	}

	/// <summary>Pauses a carried player this host gave up on and releases its ownership.</summary>
	private void StopCarriedPlayer(IAudiovisualSessionPlayer player)
	{
		try
		{
			if (player.Status.State == PlaybackState.Playing)
				player.Pause();
		}
		catch (ObjectDisposedException)
		{
			// Player was disposed; nothing to do.
		}
		catch (Exception ex)
		{
			// Failures other than disposal are logged, and the finally block still releases
			// ownership.
			Log.Warning($"Host {Id} could not pause a carried player: {ex.GetType().Name}: {ex.Message}",
				LogAspect.Media_Playback, ex.ToString());
		}
		finally
		{
			PlayerCommandRegistry.Release(player, PlayerCommandToken);
		}
	}

	private void ApplyAttachModeToClocks(AttachMode mode)
	{
		switch (mode)
		{
			// Resets both clocks to zero. ResetCueClock resets only the cue clock, and any other
			// mode leaves the clocks untouched.
			case AttachMode.ResetAllClocks:
				Clocks.Timeline.Seek(TimeSpan.Zero);
				Clocks.Cue.Seek(TimeSpan.Zero);
				break;
			case AttachMode.ResetCueClock:
				Clocks.Cue.Seek(TimeSpan.Zero);
				break;
			case AttachMode.PreserveClocks:
				break;
			default:
				break;
		}
	}

	private void SyncMediaClockDriver(Composition composition)
	{
		Clocks.SetCueDriver(composition.MediaClockDriver);

		// Outgoing transition visuals get no new clock. An existing clock whose key is still
		// present anywhere survives the sweep below.
		foreach (var visual in composition.Root.FindVisuals(static v =>
			!SceneTransitions.IsOutgoing(v.Key) && v.Key.TryGetMediaDescriptor(out var d) && d.IsTimeBased()))
			Clocks.GetOrCreateMediaClock(visual.Key);

		// Keys are gathered first because removing clocks while enumerating MediaClocks.Keys would
		// modify the collection being iterated.
		List<SemanticKey> staleKeys = null;
		foreach (var key in Clocks.MediaClocks.Keys)
		{
			var present = false;
			foreach (var _ in composition.Root.FindVisuals(v => v.Key == key))
			{
				present = true;
				break;
			}
			if (!present)
				(staleKeys ??= []).Add(key);
		}

		if (staleKeys != null)
			foreach (var staleKey in staleKeys)
				Clocks.RemoveMediaClock(staleKey);

		// If the controllable player went away, drop back to the cue clock.
		if (Playback.ControlledMediaKey is { } controlled && !Clocks.MediaClocks.ContainsKey(controlled))
			Playback.SetControlledMedia(null);
	}

	/// <summary>Wraps the host's materialized root (<see cref="GetMaterializedRoot"/>) in a frame, together with any overlay-invalidated visuals and the current pointer effect.</summary>
	protected (IRenderFrame frame, TFrameContext context) PrepareFrame(IRenderTarget<TFrameContext> target)
	{
		var info = FrameRenderInfo.Create(OutputHeight, Aspect) with
		{
			Clocks = Clocks.Snapshot(),
			Owner = SessionOwner,
		};
		var context = target.BeginFrame(info, _bindingContext);
		try
		{
			var frame = Runtime.PrepareFrame(info, context,
				GetMaterializedRoot(), GetOverlayInvalidatedVisuals());
			frame.Effect = Interaction.Snapshot().PointerEffect;
			// An animated pointer effect invalidates every frame until it stops animating.
			if (frame.Effect.IsAnimated)
				Runtime.Invalidate(); // Keep redrawing while the effect animates
			return (frame, context);
		}
		catch
		{
			// The context is disposed only on failure. On success, ownership passes to the caller
			// with the returned frame.
			context.Dispose();
			throw;
		}
	}

	/// <summary>IDs of additional visuals whose materialization inputs changed this frame, beyond the runtime's own; none by default.</summary>
	protected virtual IReadOnlyList<Id<Visual>> GetOverlayInvalidatedVisuals() => [];

	/// <summary>The root visual the host materializes each frame; the runtime composition by default.</summary>
	protected virtual Visual GetMaterializedRoot() =>
		Runtime.Composition.Root;

	/// <summary>Renders <paramref name="frame"/> into <paramref name="target"/> on the renderer's dispatcher thread and, when <see cref="CropToContent"/>, narrows the content viewport to the rendered bounds.</summary>
	protected async Task<IRenderedFrame> RenderFrame(
		IRenderFrame frame, IRenderTarget<TFrameContext> target, TFrameContext context, CancellationToken ct)
	{
		if (CropToContent)
		{
			// While the crop is frozen (`ShouldFreezeCrop`), reuse the last computed viewport.
			if (ShouldFreezeCrop() && _frozenCropViewport is { } frozen)
				frame.Viewport = frozen;
			else
			{
				var bounds = frame.GetContentBounds().ToExtent();
				// Empty bounds fall back to the full viewport instead of a zero-sized crop.
				if (bounds.IsEmpty)
					frame.Viewport = Viewport.Full;
				else
				{
					// Convert pixel bounds to the normalized Extent that Viewport works in.
					var normalized = bounds.Scale(1f / frame.RenderInfo.Resolution.ToVector()); // Inverse scale
					frame.Viewport = new(normalized);
				}

				// Cached even when it fell back to Viewport.Full.
				_frozenCropViewport = frame.Viewport;
			}
		}

		ContentViewport = frame.Viewport;
		// The pixel offset of the viewport's top-left corner. At 1920x1080, (0.25,0.25) gives
		// (480,270).
		ContentViewportOffset = frame.Viewport.NormalizedViewBounds.TopLeft.ToVector() * frame.RenderInfo.Resolution.ToVector();
		// ContentViewport and the offset are already updated when cancellation is observed. Only
		// the render itself is skipped.
		ct.ThrowIfCancellationRequested();
		return await Renderer.Dispatcher.InvokeAsync(() => Renderer.Render(frame, target, context), ct);
	}

	/// <summary>Whether this frame's content crop stays at the last computed viewport when content cropping is on; <see langword="false"/> by default.</summary>
	protected virtual bool ShouldFreezeCrop() => false;

	/// <summary>Records the rendered frame's load faults, settles carried players and starts one-shot media clocks, unless the render faulted.</summary>
	protected void CommitFrame(IRenderedFrame frame, IFrameContext context)
	{
		Runtime.CommitFrame(frame, context);

		// The render bound every session; release players this composition ended up not displaying.
		SettleCarriedPlayers();

		// One-shot clocks start only after a render that did not fault, so they are never started
		// by a broken frame.
		if (!Runtime.LastRenderFaulted)
			Clocks.StartOneShotClocks();
	}

	/// <summary>Schedules the one-shot clock at <paramref name="key"/> to run from the next update.</summary>
	protected void ArmOneShotClock(SemanticKey key) =>
		Clocks.ArmOneShotClock(key);

	/// <summary>Recomputes <see cref="State"/> and fires the appropriate change events; no-op if the runtime, content flags, media faults, interaction, and clocks are unchanged.</summary>
	protected void UpdateState()
	{
		var previous = _state;
		var runtime = Runtime.Snapshot();

		// Runs before the clock snapshot so that pauses caused by new faults show up in this
		// state.
		ApplyMediaFaultsToClocks(runtime);

		var clocks = Clocks.Snapshot();
		var interaction = Interaction.Snapshot();

		// A new but still empty fault list is not a change. For example, swapping one empty list
		// for another yields false.
		var mediaFaultsChanged = !ReferenceEquals(runtime.MediaFaults, previous.MediaFaults) &&
			(runtime.MediaFaults.Count != 0 || previous.MediaFaults.Count != 0);
		var clocksChanged = runtime.Composition != previous.Composition ||
			runtime.Revision != _lastRuntimeRevision ||
			runtime.ContentReady != previous.ContentReady ||
			runtime.ContentFinal != previous.ContentFinal ||
			mediaFaultsChanged ||
			interaction != previous.Interaction;

		_lastRuntimeRevision = runtime.Revision;
		var notify = clocksChanged;
		// The revision rises by exactly one per notified change, whatever number of inputs
		// changed.
		var revision = notify ? previous.Revision + 1 : previous.Revision;
		_state = new CompositionState(revision, runtime.Composition, runtime.Frame, interaction, clocks, runtime.ContentReady, runtime.ContentFinal, runtime.MediaFaults);

		if (notify)
			StateChanged?.Invoke(this, EventArgs.Empty);

		var playbackStatus = Playback.PlaybackStatus;
		var controlledKey = Playback.ControlledMediaKey;
		// ClockTicked also fires when only the playback status or the controlled key changed, with
		// no clock change.
		var playbackChanged = playbackStatus != _lastTickedPlaybackStatus || controlledKey != _lastTickedControlledKey;
		_lastTickedPlaybackStatus = playbackStatus;
		_lastTickedControlledKey = controlledKey;

		if (clocks.HasClockStateChangesFrom(previous.Clocks) || playbackChanged)
			ClockTicked?.Invoke(this, clocks);
	}

	/// <summary>Pauses media clocks whose player's load faults just began, so the scene advances past broken media; no-op unless new faults appeared since last update.</summary>
	private void ApplyMediaFaultsToClocks(in RuntimeSnapshot runtime)
	{
		// The buffer is reused across updates, so it is cleared before each fill.
		_newlyFaultedMedia.Clear();
		Clocks.UpdateFaultedSources(runtime.MediaFaults, runtime.ContentReady, _newlyFaultedMedia);

		// Controlled playback may deliberately stay playing regardless of faults.
		if (_newlyFaultedMedia.Count == 0 || Playback.PlaysFaultedMedia)
			return;

		foreach (var key in _newlyFaultedMedia)
		{
			if (Clocks.MediaClocks.TryGetValue(key, out var clock) && clock.IsRunning)
				Playback.PauseMedia(key);
		}
	}

	/// <summary>Builds the runtime that drives <paramref name="composition"/>.</summary>
	protected CompositionRuntime BuildRuntime(Composition composition) =>
		new(composition);

	/// <summary>Detaches and disposes the renderer when <paramref name="disposing"/>.</summary>
	protected override void Dispose(bool disposing)
	{
		if (disposing)
		{
			// Detaches first so players are released before the renderer goes away.
			ApplyDetach();
			Renderer.Dispose();
		}

		base.Dispose(disposing);
	}
}
