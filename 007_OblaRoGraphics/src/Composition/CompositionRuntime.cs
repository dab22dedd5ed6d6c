using OblaRo.Graphics.Media;
using OblaRo.Graphics.Rendering;

namespace OblaRo.Graphics.Composition;

/// <summary>
/// Represents the runtime a <see cref="Composition"/> is running in, logically constructing a frame from its current track state.
/// </summary>
public class CompositionRuntime
{
    private LayoutManager LayoutManager { get; } = new LayoutManager();
    private bool _invalidateNextFrame;
    private bool _frameChanged;
    /// <summary>
    /// Revisions start at 1 and only increase, once per commit that follows a changed frame.
    /// </summary>
    private long _revision = 1;
    private IReadOnlyList<MediaFault> _snapshotFaults = MediaFault.None;
    private readonly TrackEvaluator _trackEvaluator;
    private Visual? _layoutRequestRoot;
    private IReadOnlyList<BindingRequest>? _layoutRequests;

    /// <summary>
    /// Specifies the players used and the context they're being used in while previously composing and rendering a frame.
    /// </summary>
    private IReadOnlyList<ActivePlayerInfo> ResolvedPlayers { get; set; } = Array.Empty<ActivePlayerInfo>();

    /// <summary>
    /// Constructs a runtime for a provided composition.
    /// </summary>
    /// <param name="composition">The composition driving the runtime.</param>
    public CompositionRuntime(Composition composition)
    {
        Composition = composition;
        _trackEvaluator = new TrackEvaluator(composition);
    }

    /// <summary>
    /// Applies track state from the current clock snapshot and returns the root visual for the frame.
    /// </summary>
    /// <param name="clocks">Current clock state indexed by clock element id.</param>
    /// <param name="invalidatedVisuals">Outputs the visuals whose mounted state (and so rendering) changed this evaluation.</param>
    /// <returns>The root visual of the materialized track state.</returns>
    public Visual EvaluateTracks(ClockSnapshot clocks, out IReadOnlyList<Id<Visual>> invalidatedVisuals)
    {
        return _trackEvaluator.Evaluate(clocks, out invalidatedVisuals);
    }

    /// <summary>
    /// The <see cref="ClockAction"/> thresholds crossed by the most recent <see cref="EvaluateTracks"/>, in track-evaluation order.
    /// </summary>
    public IReadOnlyList<TrackEvaluator.TrackCrossing> ClockActionCrossings => _trackEvaluator.ClockActionCrossings;

    /// <summary>
    /// Whether any track has an event at or before the clock it's locked to that hasn't fired yet.
    /// </summary>
    /// <param name="isClock">Recognizes a semantic keys representing a clock element. Clock element keys are not statically bound as they are scene and group definition specific.</param>
    public bool HasUnfiredEventsOn(Func<SemanticKey, bool> isClock) => _trackEvaluator.HasUnfiredEventsOn(isClock);

    /// <summary>
    /// Gets the current runtime snapshot.
    /// </summary>
    /// <returns>An immutable runtime snapshot.</returns>
    public RuntimeSnapshot Snapshot()
    {
        var contentReady = false;
        var contentFinal = false;
        List<MediaFault>? faults = null;

        if (PreviousBindings is { } bindings)
        {
            // Both flags start false when the last render faulted. An unresolved entry clears both
            // flags, and a non-final entry clears only ContentFinal. With no binding snapshot yet,
            // both stay false.
            contentReady = !LastRenderFaulted;
            contentFinal = !LastRenderFaulted;
            foreach (var entry in bindings.Entries.Values)
            {
                if (entry.State == BindingState.Unresolved)
                {
                    contentReady = false;
                    contentFinal = false;
                }
                else if (!entry.IsFinal)
                {
                    contentFinal = false;
                }

                var fault = entry.Fault;
                // Faults are deduplicated by descriptor. The first fault seen for a descriptor is
                // kept, in the order Entries enumerates.
                if (fault is not null && (faults is null || !ContainsDescriptor(faults, fault.Descriptor)))
                {
                    (faults ??= []).Add(fault);
                }
            }
        }

        return new(
            _revision,
            Composition,
            PreviousRender?.GetResults() ?? FrameResult.Empty,
            contentReady,
            contentFinal,
            ReuseFaultsIfUnchanged(faults));
    }

    private static bool ContainsDescriptor(List<MediaFault> faults, MediaDescriptor descriptor)
    {
        foreach (var fault in faults)
        {
            if (fault.Descriptor == descriptor)
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Returns the fault collection of the previous snapshot when it holds the same faults, so that snapshots
    /// stay stable; otherwise stores and returns the given faults.
    /// </summary>
    /// <param name="faults">The collection of materialized faults.</param>
    /// <returns>The effective collection that will be returned to identical callers in identical states.</returns>
    private IReadOnlyList<MediaFault> ReuseFaultsIfUnchanged(List<MediaFault>? faults)
    {
        // An empty or absent fault list always maps to the shared MediaFault.None instance.
        if (faults is null || faults.Count == 0)
        {
            _snapshotFaults = MediaFault.None;
            return _snapshotFaults;
        }

        // Reuse needs the same count and the same fault instances in the same order. A new fault
        // object with equal contents, or a reordering, produces a new list and so a different
        // snapshot value.
        if (faults.Count == _snapshotFaults.Count)
        {
            var unchanged = true;
            for (var i = 0; i < faults.Count; i++)
            {
                if (!ReferenceEquals(faults[i], _snapshotFaults[i]))
                {
                    unchanged = false;
                    break;
                }
            }

            if (unchanged)
            {
                return _snapshotFaults;
            }
        }

        _snapshotFaults = faults;
        return _snapshotFaults;
    }

    /// <summary>
    /// Invalidates all bindings on the next frame compose.
    /// </summary>
    public void Invalidate()
    {
        // This affects renders only; layouts are not invalidated by it. The flag is consumed by
        // the next InvalidateRenders.
        _invalidateNextFrame = true;
    }

    /// <summary>
    /// Composes a new frame from the materialized root, invalidating layouts and renders based on what has changed since the previous frame.
    /// </summary>
    /// <param name="renderInfo">The render information of the frame.</param>
    /// <param name="context">Encapsulates the owned <see cref="IRenderFrame">frame</see> and all <see cref="BindingResolution">resolved bindings</see>.</param>
    /// <param name="materializedRoot">The already-materialized root of the current track state, used as-is rather than re-evaluated here.</param>
    /// <param name="invalidatedVisuals">Visuals whose layout/render must be re-run for a structural change, e.g. those whose mounted state changed when tracks were evaluated.</param>
    public IRenderFrame PrepareFrame(
        FrameRenderInfo renderInfo,
        IFrameBindingContext context,
        Visual materializedRoot,
        IReadOnlyList<Id<Visual>>? invalidatedVisuals = null)
    {
        var frame = new ComposedFrame(materializedRoot, renderInfo);
        // Cached state from the previous frame is copied first so the invalidations below can
        // selectively discard it. Reversing the order would overwrite those invalidations.
        PreviousRender?.CopyTo(frame);

        // A viewport change reflows every layout measured against it, so no per-visual layout carries over.
        if (PreviousRender is { } previousRender && !HasSameFrameGeometry(previousRender.RenderInfo, renderInfo))
        {
            frame.InvalidateLayouts();
        }

        // Overlay invalidation must precede layout so that layout re-measures those subtrees.
        // Layout must precede render-state preparation.
        InvalidateOverlayVisuals(frame, invalidatedVisuals);
        var geometryChanged = LayoutFrame(frame, context);
        PrepareRenderStates(frame, context);

        // This flag accumulates across every PrepareFrame call and is cleared only in CommitFrame,
        // so several prepares before one commit still advance the revision by exactly one.
        _frameChanged |= IsInvalidated || geometryChanged || invalidatedVisuals is { Count: > 0 };
        return frame;
    }

    /// <summary>
    /// Only resolution, width and height decide whether layouts carry over. Other differences in
    /// the render info do not force a reflow.
    /// </summary>
    private static bool HasSameFrameGeometry(FrameRenderInfo a, FrameRenderInfo b) =>
        a.Resolution == b.Resolution && a.Size.Width == b.Size.Width && a.Size.Height == b.Size.Height;

    /// <summary>
    /// Commits the frame and all resolved bindings as well as updates the revision and all bindings.
    /// </summary>
    /// <remarks>
    /// The resolved <see cref="IReadOnlyList{T}">bindings</see> and
    /// <see cref="IBindingSnapshot">snapshot</see> are owned and returned by the
    /// <see cref="IFrameBindingContext">context</see>.
    /// </remarks>
    /// <param name="frame">The frame being composed.</param>
    /// <param name="context">The binding context the frame was composed with.</param>
    public void CommitFrame(IRenderedFrame frame, IFrameBindingContext context)
    {
        var players = new List<ActivePlayerInfo>();
        var sessionPlayers = new List<IAudiovisualSessionPlayer>();
        foreach (var binding in context.ResolvedBindings)
        {
            // Players are deduplicated with List.Contains. For a player bound more than once, the
            // first binding supplies the descriptor and the visual key. Bindings whose content is
            // not a playback source with a player are skipped.
            if (binding.Content is not IPlaybackSource { Player: { } session } || sessionPlayers.Contains(session))
            {
                continue;
            }

            sessionPlayers.Add(session);
            players.Add(new(session, binding.Descriptor, binding.Request.VisualKey));
        }

        // Both player lists are replaced wholesale on each commit, so players unused in this frame
        // drop out.
        ResolvedPlayers = players;
        _activePlayers = sessionPlayers;
        PreviousBindings = context.BindingSnapshot;
        // Only an IRenderFrame can report a render fault. Any other IRenderedFrame is treated as
        // not faulted.
        LastRenderFaulted = frame is IRenderFrame rf && rf.RenderFaulted;
        PreviousRender = frame;
        if (_frameChanged)
        {
            _revision++;
            _frameChanged = false;
        }
    }

    public bool LastRenderFaulted { get; private set; }

    /// <summary>
    /// Lays out the given visual root and commits it to the current frame.
    /// </summary>
    /// <remarks>
    /// Layout bindings are re-queried only when the frame's root changes; otherwise the cached
    /// requests from the previous frame are reused.
    /// </remarks>
    /// <param name="frame">The frame being composed.</param>
    /// <param name="context">The binding context the frame is composed with.</param>
    private bool LayoutFrame(ComposedFrame frame, IFrameBindingContext context)
    {
        // The cache is keyed on the root's reference. A different root object re-queries even if
        // it is equivalent.
        if (_layoutRequests is null || !ReferenceEquals(_layoutRequestRoot, frame.Root))
        {
            _layoutRequests = frame.GetLayoutBindings();
            _layoutRequestRoot = frame.Root;
        }

        // Bindings are still resolved every frame even when the requests are cached, so the
        // revisions compared below are current.
        var bindings = context.ResolveBindings(_layoutRequests);
        var changed = InvalidateLayouts(frame, bindings);

        // Any layout change re-measures proxied/anchored visuals against state held on another tree, which the
        // per-key binding dirty-check cannot see — so re-measure all of them.
        if (changed)
        {
            InvalidateCrossTreeDependents(frame);
        }

        LayoutManager.UpdateLayout(frame, context);
        return changed;
    }

    private void PrepareRenderStates(ComposedFrame frame, IFrameBindingContext context)
    {
        var requests = frame.GetRenderBindings();
        var bindings = context.ResolveBindings(requests);

        InvalidateRenders(frame, bindings);
        PrepareRenderStates(frame.Root, frame, context);
    }

    /// <summary>
    /// Visits every visual so each one has a render state before the frame is committed.
    /// </summary>
    private void PrepareRenderStates(Visual visual, ComposedFrame frame, IFrameBindingContext context)
    {
        frame.GetRenderState(visual, context);
        foreach (var child in visual.Children)
        {
            PrepareRenderStates(child, frame, context);
        }
    }

    /// <summary>
    /// Ids are collected in pre-order: the visual first, then its descendants depth-first.
    /// </summary>
    private static Id<Visual>[] GetAssociatedIds(Visual visual)
    {
        var ids = new List<Id<Visual>>();
        Collect(visual, ids);
        return [.. ids];

        static void Collect(Visual visual, List<Id<Visual>> ids)
        {
            ids.Add(visual.Id);
            foreach (var child in visual.Children)
            {
                Collect(child, ids);
            }
        }
    }

    private static void InvalidateOverlayVisuals(ComposedFrame frame, IReadOnlyList<Id<Visual>>? visualIds)
    {
        if (visualIds is not { Count: > 0 })
        {
            return;
        }

        foreach (var visualId in visualIds)
        {
            var visual = frame.FindVisual(visualId);
            if (visual is not null)
            {
                // The whole subtree is invalidated, both layout and render, for each id.
                var ids = GetAssociatedIds(visual);
                frame.InvalidateLayout(ids);
                foreach (var id in ids)
                {
                    frame.InvalidateRender(id);
                }
            }
        }

        InvalidateCrossTreeDependents(frame);
    }

    /// <summary>
    /// Re-measures every proxied or anchored visual that depends on state held by another tree. These are
    /// re-run whenever anything is re-laid out (see: <see cref="Layout.Anchored"/> and <see cref="Layout.Proxy"/>)
    /// </summary>
    private static void InvalidateCrossTreeDependents(ComposedFrame frame)
    {
        // Anchored visuals without a RelativeTo target do not depend on another tree and are left
        // alone.
        foreach (var visual in frame.Root.FindVisuals(v => v.Layout is Layout.Proxy or Layout.Anchored { RelativeTo: not null }))
        {
            frame.InvalidateLayout([visual.Id]);
            frame.InvalidateRender(visual.Id);
        }
    }

    /// <summary>
    /// Compares previous frame's bindings against the current bindings to determine which visuals need to be invalidated.
    /// </summary>
    /// <param name="bindings">The current frame layout bindings.</param>
    /// <returns>Whether any layout bindings changed for proper layout computation.</returns>
    private bool InvalidateLayouts(ComposedFrame frame, IReadOnlyList<BindingResolution> bindings)
    {
        // On the first frame there is no previous snapshot. Every layout is invalidated, but the
        // method returns false, so geometryChanged stays false. The frame still counts as changed
        // because InvalidateRenders also finds no snapshot and sets IsInvalidated.
        if (PreviousBindings is not { } previousBindings)
        {
            frame.InvalidateLayouts();
            return false;
        }

        var anyChanged = false;

        // Only frame visuals owning changed bindings have their per-subtree layout cache invalidated.
        foreach (var binding in bindings)
        {
            if (!previousBindings.Entries.TryGetValue(binding.BindingKey, out var previous)
                || previous.LayoutRevision != binding.LayoutRevision)
            {
                // A binding whose visual is not in this frame is ignored and does not count as a
                // layout change.
                if (frame.FindVisual(binding.VisualId) is { } visual)
                {
                    var ids = GetAssociatedIds(visual);
                    frame.InvalidateLayout(ids);
                    anyChanged = true;
                }
            }
        }

        return anyChanged;
    }

    private void InvalidateRenders(ComposedFrame frame, IReadOnlyList<BindingResolution> bindings)
    {
        var allValid = true;
        if (_invalidateNextFrame)
        {
            frame.InvalidateRenders();
            allValid = false;
            _invalidateNextFrame = false;
        }

        try
        {
            if (PreviousBindings is not { } previousBindings)
            {
                allValid = false;
                frame.InvalidateRenders();
            }
            else
            {
                foreach (var binding in bindings)
                {
                    // State is compared as well as the revision, so a binding moving out of
                    // Requested re-renders even when its render revision is unchanged.
                    if (!previousBindings.Entries.TryGetValue(binding.BindingKey, out var previous)
                        || previous.RenderRevision != binding.RenderRevision
                        || previous.State != binding.State)
                    {
                        allValid = false;
                        frame.InvalidateRender(binding.VisualId);
                    }
                }
            }
        }
        finally
        {
            // Written in finally so IsInvalidated reflects a forced invalidation even if the
            // comparison loop throws. The one-shot flag has already been cleared by then, so it is
            // not applied twice.
            IsInvalidated = !allValid;
        }
    }

    /// <summary>
    /// Specifies the previous frame's bindings.
    /// </summary>
    public IBindingSnapshot? PreviousBindings { get; set; }

    private IRenderedFrame? PreviousRender { get; set; }
    public Composition Composition { get; }

    /// <summary>
    /// Gets whether the evaluated output frame was invalidated in regards to matching the previous frame.
    /// </summary>
    public bool IsInvalidated { get; private set; } = false;

    /// <summary>
    /// Gets the active players in the current frame if any.
    /// </summary>
    public IReadOnlyList<IAudiovisualSessionPlayer> ActivePlayers => _activePlayers;
    private IReadOnlyList<IAudiovisualSessionPlayer> _activePlayers = Array.Empty<IAudiovisualSessionPlayer>();

    /// <summary>
    /// Gets the active players queried from the last frame, including the media descriptor used to query it,
    /// the context it's being used in, and the visual semantic key the player was bound to where applicable.
    /// </summary>
    public IReadOnlyList<ActivePlayerInfo> ActivePlayerBindings => ResolvedPlayers;
}
