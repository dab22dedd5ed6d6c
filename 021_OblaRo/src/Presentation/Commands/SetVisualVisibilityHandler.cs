/*
 * Applies SetVisualVisibilityCommand by turning the root visual into a builder tree, setting the
 * target's IsVisible flag and its callout overlays to the requested value, and returning a copy of
 * the composition with the rebuilt root.
 */
using OblaRo.Graphics;
using OblaRo.Graphics.Commands;
using OblaRo.Graphics.Composition;
using System.Diagnostics.CodeAnalysis;

namespace OblaRo.Presentation.Commands;

using Composition = OblaRo.Graphics.Composition.Composition;

[ServiceRegistration(CreationPolicy.Singleton, typeof(ICompositionCommandHandler<SetVisualVisibilityCommand>))]
public sealed class SetVisualVisibilityHandler : ICompositionCommandHandler<SetVisualVisibilityCommand>
{
    public bool TryApply(Composition composition, SetVisualVisibilityCommand command, [NotNullWhen(true)] out Composition? result)
    {
        result = null;

        var rootBuilder = VisualBuilder.FromVisual(composition.Root);
        var visual = rootBuilder.FindVisual(command.VisualId);

        // An unknown id yields false with result still null.
        if (visual is null)
            return false;

        visual.IsVisible = command.IsVisible;
        rootBuilder.SetCalloutOverlaysVisible(visual, command.IsVisible);

        result = composition with {Root = rootBuilder.Build()};
        return true;
    }
}
