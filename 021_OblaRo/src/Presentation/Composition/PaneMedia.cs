using OblaRo.Graphics;
using OblaRo.Spatial;

namespace OblaRo.Presentation.Composition;

/// <summary>The rendered representation of a pane during composition.</summary>
/// <param name="Media">The rendered visual for the pane.</param>
/// <param name="Bounds">The pane's bounds.</param>
/// <param name="Scroller">An optional scrolling visual for the pane.</param>
public sealed record PaneMedia(Visual Media, Extent Bounds, Visual? Scroller = null);
