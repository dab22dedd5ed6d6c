/*
 * Immutable record of a binding's state, layout and render revisions, finality and optional fault.
 */
namespace OblaRo.Graphics.Media;

public sealed record BindingSnapshotEntry(
	BindingState State,
	long LayoutRevision,
	long RenderRevision,
	bool IsFinal = false,
	MediaFault? Fault = null
);
