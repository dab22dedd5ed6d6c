using System.Diagnostics.CodeAnalysis;
using OblaRo.Graphics;
using OblaRo.Graphics.Commands;
using OblaRo.Graphics.Composition;

namespace OblaRo.Presentation.Commands;

using Composition = OblaRo.Graphics.Composition.Composition;

/// <summary>
/// Replaces the geometry (and optional clipping mask) of the visual identified by
/// <paramref name="VisualId"/>.
/// </summary>
/// <param name="VisualId">Identity of the target visual.</param>
/// <param name="Geometry">The new paint area for the matched visual.</param>
/// <param name="ClippingMask">
/// Optional new clipping mask. <c>null</c> means leave the existing
/// <see cref="VisualBuilder.ClippingMask"/> as it is.
/// </param>
public sealed record SetVisualGeometryCommand(Id<Visual> VisualId, Geometry Geometry, Geometry? ClippingMask = null) : CompositionCommand;

[ServiceRegistration(CreationPolicy.Singleton, typeof(ICompositionCommandHandler<SetVisualGeometryCommand>))]
public sealed class SetVisualGeometryHandler : ICompositionCommandHandler<SetVisualGeometryCommand>
{
    /// <summary>
    /// Returns false with a null result when no visual carries the id, and no new composition is
    /// produced.
    /// </summary>
    public bool TryApply(Composition composition, SetVisualGeometryCommand command, [NotNullWhen(true)] out Composition? result)
    {
        result = null;

        VisualBuilder builder = VisualBuilder.FromVisual(composition.Root);
        VisualBuilder? target = FindById(builder, command.VisualId);

        if (target is null)
        {
            return false;
        }

        target.Geometry = command.Geometry;

        // A null mask keeps the current one, so this command can never remove an existing clipping
        // mask.
        if (command.ClippingMask is { } mask)
        {
            target.ClippingMask = mask;
        }

        // Only Root is replaced; every other member of the composition carries over through the
        // with copy.
        result = composition with { Root = builder.Build() };
        return true;
    }

    /// <summary>
    /// Depth-first, a node before its children, children in order; the first match wins, and
    /// recursion goes as deep as the tree.
    /// </summary>
    private static VisualBuilder? FindById(VisualBuilder node, Id<OblaRo.Graphics.Visual> id)
    {
        if (node.Id == id)
        {
            return node;
        }

        foreach (var child in node.Children)
        {
            VisualBuilder? match = FindById(child, id);

            if (match is not null)
            {
                return match;
            }
        }

        return null;
    }
}
