namespace OblaRo.Graphics.Rendering;

/// <summary>Role of a layer in an inline solid-color batcher run.</summary>
/// <remarks>
/// Recomputed every frame from adjacency. <c>Standalone</c> covers isolated layers and
/// opted-out layers within a run.
/// </remarks>
public enum FillGroupRole
{
	/// <summary>Single (or opted-out) — runs its full draw procedure in place.</summary>
	Standalone,
	/// <summary>Non-bottom member — folds its colour into the running composite; draws nothing.</summary>
	Member,
	/// <summary>Bottom of an active run — opens the shared FBO and closes the composite pass.</summary>
	Painter,
}
