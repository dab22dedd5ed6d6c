/*
 * Adds a visual under a parent found by id in a rebuilt visual tree and fails when that parent is
 * missing. Annotations get the next z-index in their band first.
 */
using System.Diagnostics.CodeAnalysis;
using OblaRo.Graphics;
using OblaRo.Graphics.Commands;
using OblaRo.Graphics.Composition;

namespace OblaRo.Presentation.Commands;

using Composition = OblaRo.Graphics.Composition.Composition;

/// <summary>Add a visual to the parent</summary>
[ServiceRegistration(CreationPolicy.Singleton, new[] { typeof(ICompositionCommandHandler<AddVisualCommand>) })]
public sealed class AddVisualHandler : ICompositionCommandHandler<AddVisualCommand>
{
  public bool TryApply
  (
    Composition composition,
    AddVisualCommand command,
    [NotNullWhen(true)] out Composition? result
  )
  {
    result = default;
    var builder = VisualBuilder.FromVisual(composition.Root);
    var parent = builder.FindVisual(command.Parent);
    if (parent is null) return false;
    var visual = VisualBuilder.FromVisual(command.Visual);
    if (visual.IsAnnotation())
    {
      // an annotation is stacked above the existing annotations of its band under this parent; any
      // other visual keeps the z-index it came with.
      var band = ZIndexBands.MediaBandOf(visual);
      visual.ZIndex = ZIndexBands.NextInBand(parent.Children, band);
    }
    parent.AddChild(visual);
    // the result is a copy of the composition with only the root replaced by the built tree.
    result = composition with { Root = builder.Build() };
    return true;
  }
}
