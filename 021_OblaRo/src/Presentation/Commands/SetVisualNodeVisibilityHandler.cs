/*
 * Applies SetVisualNodeVisibilityCommand by turning the composition's root into a builder tree,
 * finding the target visual depth-first, replacing the HiddenNodes of its content fill brush, and
 * returning a copy of the composition with the rebuilt root.
 */
using System.Diagnostics.CodeAnalysis;
using OblaRo.Graphics;
using OblaRo.Graphics.Commands;
using OblaRo.Graphics.Composition;

namespace OblaRo.Presentation.Commands;

using Composition = OblaRo.Graphics.Composition.Composition;

[ServiceRegistration(CreationPolicy.Singleton, typeof(ICompositionCommandHandler<SetVisualNodeVisibilityCommand>))]
public sealed class SetVisualNodeVisibilityHandler : ICompositionCommandHandler<SetVisualNodeVisibilityCommand>
{
    public bool TryApply(Composition composition, SetVisualNodeVisibilityCommand command, [NotNullWhen(true)] out Composition? result)
    {
        result = null;

        var rootBuilder = VisualBuilder.FromVisual(composition.Root);
        var node = FindById(rootBuilder, command.VisualId);
        // Returns false with result still null when no visual has the id or its fill is not a
        // Brush.Content.
        if (node?.Style.Fill is not Brush.Content contentBrush)
            return false;

        // Style and brush are copied via with, changing only HiddenNodes; the builder is part of
        // rootBuilder's tree, so Build picks up the edit.
        node.Style = node.Style with {Fill = contentBrush with {HiddenNodes = command.HiddenNodes}};

        result = composition with {Root = rootBuilder.Build()};
        return true;
    }

    /// <summary>
    /// Pre-order search: the node itself, then each child in order, so the first match wins and
    /// later duplicate ids are never reached.
    /// </summary>
    private static VisualBuilder? FindById(VisualBuilder node, Id<Visual> id)
    {
        if (node.Id == id) return node;
        foreach (var child in node.Children)
        {
            var match = FindById(child, id);
            if (match is not null) return match;
        }
        return null;
    }
}
