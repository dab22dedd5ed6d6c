/*
 * Applies a command that replaces the style of one visual. The root becomes a builder tree, the
 * builder's FindVisual locates the target, its Style is set, and a rebuilt root goes into a copy
 * of the composition. With no matching visual it returns false and result stays null.
 */
using System.Diagnostics.CodeAnalysis;
using OblaRo.Graphics;
using OblaRo.Graphics.Commands;
using OblaRo.Graphics.Composition;

namespace OblaRo.Presentation.Commands;

using Composition = OblaRo.Graphics.Composition.Composition;

/// <summary>
/// Replaces the <c>Style</c> of the visual identified by
/// <paramref name="VisualId"/>.
/// </summary>
public sealed record SetVisualStyleCommand(Id<Visual> VisualId, Style Style) : CompositionCommand;

[ServiceRegistration(CreationPolicy.Singleton, typeof(ICompositionCommandHandler<SetVisualStyleCommand>))]
public sealed class SetVisualStyleHandler : ICompositionCommandHandler<SetVisualStyleCommand>
{
    public bool TryApply(Composition composition, SetVisualStyleCommand command, [NotNullWhen(true)] out Composition? result)
    {
        result = null;

        VisualBuilder builder = VisualBuilder.FromVisual(composition.Root);
        VisualBuilder? target = builder.FindVisual(command.VisualId);

        if (target is null)
        {
            return false;
        }

        target.Style = command.Style;

        // target is a node inside builder's tree, so Build picks up the new Style.
        result = composition with { Root = builder.Build() };
        return true;
    }
}
