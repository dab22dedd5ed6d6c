/*
 * Replaces a visual's clipping mask and layout in a rebuilt visual tree and fails when the id is
 * not found.
 */
using System.Diagnostics.CodeAnalysis;
using OblaRo.Graphics;
using OblaRo.Graphics.Commands;
using OblaRo.Graphics.Composition;

namespace OblaRo.Presentation.Commands;

using Composition = OblaRo.Graphics.Composition.Composition;

/// <summary>Set or clear a visual's clipping mask and layout.</summary>
[ServiceRegistration(CreationPolicy.Singleton, new[] { typeof(ICompositionCommandHandler<CropVisualCommand>) })]
public sealed class CropVisualHandler : ICompositionCommandHandler<CropVisualCommand>
{
  public bool TryApply
  (
    Composition composition,
    CropVisualCommand command,
    [NotNullWhen(true)] out Composition? result
  )
  {
    result = default;
    var builder = VisualBuilder.FromVisual(composition.Root);
    var visual = builder.FindVisual(command.VisualId);
    if (visual is null) return false;
    // both values are assigned as given, so a null clears that property and a command must carry
    // the current value of any property it keeps.
    visual.ClippingMask = command.ClippingMask;
    visual.Layout = command.Layout;
    result = composition with { Root = builder.Build() };
    return true;
  }
}
