using System.Diagnostics.CodeAnalysis;
using OblaRo.Graphics;
using OblaRo.Graphics.Commands;
using OblaRo.Graphics.Composition;

namespace OblaRo.Presentation.Commands;

/// <summary>
/// Command to remove an arbitrary visual and its descendants from the composition tree. This is
/// the single-visual counterpart to <see cref="RemoveCalloutCommand"/>, which removes every visual
/// owned by a callout via semantic key ownership.
/// </summary>
/// <param name="VisualId">The identifier of the visual to remove.</param>
public sealed record RemoveVisualCommand(Id<Visual> VisualId) : CompositionCommand;

/// <summary>
/// Handler that removes a single visual (and its subtree) from the composition. Returns
/// <see langword="false"/> when no visual with the requested identifier exists or when it has
/// no parent.
/// </summary>
[ServiceRegistration(CreationPolicy.Singleton, new[] { typeof(ICompositionCommandHandler<RemoveVisualCommand>) })]
public sealed class RemoveVisualHandler : ICompositionCommandHandler<RemoveVisualCommand>
{
    /// <inheritdoc />
    public bool TryApply(
        OblaRo.Graphics.Composition.Composition composition,
        RemoveVisualCommand command,
        [NotNullWhen(true)] out OblaRo.Graphics.Composition.Composition? result)
    {
        result = null;

        var root = VisualBuilder.FromVisual(composition.Root);
        var target = root.FindVisual(command.VisualId);
        var parent = target?.Parent;

        // A missing id fails, and so does the root, since it has no parent and cannot be detached.
        if (target is null || parent is null)
        {
            return false;
        }

        // Removes the whole subtree in one step. Unlike callout removal, no veil on a media parent
        // is re-shown.
        parent.RemoveChild(target);

        // The new root comes from the edited builder tree, not the input composition.
        result = composition with { Root = root.Build() };
        return true;
    }
}
