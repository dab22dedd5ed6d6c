using OblaRo.Graphics;

namespace OblaRo.Presentation.Interaction;

/// <summary>
/// A committed model camera that the composition does not show yet, and the camera it replaces.
/// </summary>
internal sealed record PendingCamera(Id<Visual> Target, ModelCamera Camera, ModelCamera Original);
