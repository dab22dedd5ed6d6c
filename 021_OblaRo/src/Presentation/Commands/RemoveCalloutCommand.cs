using System.Diagnostics.CodeAnalysis;
using OblaRo.Graphics;
using OblaRo.Graphics.Commands;
using OblaRo.Graphics.Composition;

namespace OblaRo.Presentation.Commands;

/// <summary>
/// Command to fully remove a callout and all of its composition parts from the composition tree.
/// </summary>
/// <param name="OwnerId">The identifier of the owning callout group.</param>
public sealed record RemoveCalloutCommand(Id<Visual> OwnerId) : CompositionCommand;

/// <summary>
/// Handler that removes all composition parts belonging to a callout from the composition tree.
/// </summary>
[ServiceRegistration(CreationPolicy.Singleton, new[] { typeof(ICompositionCommandHandler<RemoveCalloutCommand>) })]
public sealed class RemoveCalloutHandler : ICompositionCommandHandler<RemoveCalloutCommand>
{
    /// <inheritdoc />
    public bool TryApply(
        OblaRo.Graphics.Composition.Composition composition,
        RemoveCalloutCommand command,
        [NotNullWhen(true)] out OblaRo.Graphics.Composition.Composition? result)
    {
        result = null;

        var builder = VisualBuilder.FromVisual(composition.Root);
        var ownerId = command.OwnerId;

        // Collect all parts that belong to this callout
        var parts = new List<VisualBuilder>();
        // Descendants of an owned node are searched too, so one collected part may sit inside
        // another collected part.
        CollectParts(builder, ownerId, parts);

        // If no node carries this owner id, report failure and leave the result null rather than
        // rebuild an unchanged tree.
        if (parts.Count == 0)
        {
            return false;
        }

        // Remove parts from their parent containers, tracking which media parents need
        // their topmost remaining veil promoted to visible.
        var affectedMediaParents = new HashSet<VisualBuilder>();
        foreach (var part in parts)
        {
            var parent = part.Parent;
            if (parent is not null)
            {
                // Record the parent before detaching it. Only media parents are used below, since
                // only they can hold veils to promote.
                affectedMediaParents.Add(parent);
                parent.RemoveChild(part);
            }
        }

        // Promote the last remaining veil (if any) to visible on affected media elements
        foreach (var mediaParent in affectedMediaParents.Where(static p => p.IsMedia()))
        {
            var remainingVeils = mediaParent.Children
                .Where(static c => c.IsCalloutVeil())
                .ToList();

            // A veil is shown only when every remaining veil is hidden. The last one in child
            // order wins, so one visible veil already present is left alone.
            if (remainingVeils.Count > 0 && remainingVeils.All(static v => !v.IsVisible))
            {
                remainingVeils[^1].IsVisible = true;
            }
        }

        // The mutated builder becomes the new root; the other composition properties carry over
        // through the with expression.
        result = composition with { Root = builder.Build() };
        return true;
    }

    /// <summary>
    /// Recursively collects all visual builders whose semantic key indicates ownership
    /// by the specified callout.
    /// </summary>
    private static void CollectParts(
        VisualBuilder node,
        Id<Visual> ownerId,
        List<VisualBuilder> parts)
    {
        // Check if this node is owned by the callout
        if (node.Key.TryGetOwnerId(out var nodeOwnerId) && nodeOwnerId == ownerId)
        {
            parts.Add(node);
        }

        // Recurse into children
        foreach (var child in node.Children)
        {
            CollectParts(child, ownerId, parts);
        }
    }
}
