/*
 * Applies a command that swaps the layout of one visual in a composition. The handler turns the
 * composition's root into a builder tree, finds the builder whose Id matches by a depth-first
 * search, sets its Layout, then builds a new root and returns a copy of the composition that holds
 * it. If no visual has that Id, it returns false and no composition is produced.
 */
using OblaRo.Graphics;
using OblaRo.Graphics.Commands;
using OblaRo.Graphics.Composition;

namespace OblaRo.Presentation.Commands;

/// <summary>
/// Replaces the <c>Layout</c> of the visual identified by <paramref name="VisualId"/>.
/// </summary>
public sealed record SetVisualLayoutCommand(Id<OblaRo.Graphics.Visual> VisualId, OblaRo.Graphics.Layout Layout) : OblaRo.Graphics.Commands.CompositionCommand;

[ServiceRegistration(CreationPolicy.Singleton, typeof(OblaRo.Graphics.Commands.ICompositionCommandHandler<SetVisualLayoutCommand>))]
public sealed class SetVisualLayoutHandler : OblaRo.Graphics.Commands.ICompositionCommandHandler<SetVisualLayoutCommand>
{
    public bool TryApply(OblaRo.Graphics.Composition.Composition composition, SetVisualLayoutCommand command, [System.Diagnostics.CodeAnalysis.NotNullWhen(true)] out OblaRo.Graphics.Composition.Composition? result)
    {
        result = null;

        OblaRo.Graphics.VisualBuilder builder = OblaRo.Graphics.VisualBuilder.FromVisual(composition.Root);
        OblaRo.Graphics.VisualBuilder? target = FindById(builder, command.VisualId);

        if (target is null)
        {
            return false;
        }

        target.Layout = command.Layout;
        result = composition with { Root = builder.Build() };
        return true;
    }

    /// <summary>
    /// Searches in preorder, checking a node before its children, so if Ids repeat, the first match
    /// in that order wins.
    /// </summary>
    private static OblaRo.Graphics.VisualBuilder? FindById(OblaRo.Graphics.VisualBuilder node, Id<OblaRo.Graphics.Visual> id)
    {
        if (node.Id == id)
        {
            return node;
        }

        foreach (var child in node.Children)
        {
            OblaRo.Graphics.VisualBuilder? match = FindById(child, id);

            if (match is not null)
            {
                return match;
            }
        }

        return null;
    }
}
