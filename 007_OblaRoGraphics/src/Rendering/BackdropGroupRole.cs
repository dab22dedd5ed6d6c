namespace OblaRo.Graphics.Rendering;

/// <summary>Role of a layer in an inline run-batcher group.</summary>
/// <remarks>
/// The runtime recomputes roles every frame from adjacency and the per-layer opt-out,
/// so the values aren't persisted — they're a transient answer to "what role does this
/// layer have in this frame's batch?". <c>Standalone</c> covers both isolated layers and
/// opted-out layers within a run.
/// </remarks>
public enum BackdropGroupRole
{
	/// <summary>Single (or opted-out) — runs its full draw procedure in place.</summary>
	Standalone,
	/// <summary>Non-bottom member — binds the running composite read-only and folds back into it; draws nothing.</summary>
	Member,
	/// <summary>Bottom of an active run — owns paint-target ping-pong and emits the full primitive sequence.</summary>
	Painter,
}
