using OblaRo.Graphics;
using OblaRo.Graphics.Commands;

namespace OblaRo.Presentation.Commands;

/// <summary>set or clear a visual's clipping mask and layout</summary>
public sealed record CropVisualCommand
(
  Id<Visual> VisualId,
  Geometry? ClippingMask,
  Layout? Layout
) : CompositionCommand;
