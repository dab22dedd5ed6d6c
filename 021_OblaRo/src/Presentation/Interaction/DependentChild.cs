using OblaRo.Graphics;

namespace OblaRo.Presentation.Interaction;

/// <summary>
/// A child that follows its parent's edit, with the geometry it had when the drag began.
/// </summary>
internal sealed record DependentChild(Id<Visual> Id, Geometry Geometry);
