using OblaRo.Graphics;
using OblaRo.Graphics.Commands;

namespace OblaRo.Presentation.Commands;

/// <summary>change a visual's z-order relative to its siblings</summary>
/// <remarks>targets an annotation, which is ranked among the annotations of its band, or a callout popup, which is ranked together with the other parts
///   of its callout among the callouts of its layer; other visuals are never reordered</remarks>
public sealed record ArrangeVisualCommand
(
  Id<Visual> VisualId,
  ArrangeDirection Direction
) : CompositionCommand;
