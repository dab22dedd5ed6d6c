using System.Diagnostics.CodeAnalysis;
using OblaRo.Graphics;
using OblaRo.Graphics.Commands;
using OblaRo.Graphics.Composition;

namespace OblaRo.Presentation.Commands;

using Composition = OblaRo.Graphics.Composition.Composition;

/// <summary>
/// Converts floating geometry children of a composition's pane container into
/// <see cref="Layout.Anchored"/> rects based on the pane container's current dimensions.
/// </summary>
public sealed record EnsureAnchoredPaneLayoutsCommand : CompositionCommand
{
}

/// <summary>
/// Applies <see cref="EnsureAnchoredPaneLayoutsCommand"/> by delegating to
/// <see cref="PaneLayoutHelper.EnsureAnchoredPanes(VisualBuilder)"/>.
/// </summary>
[ServiceRegistration (CreationPolicy.Singleton, typeof( ICompositionCommandHandler<EnsureAnchoredPaneLayoutsCommand> ))]
public sealed class EnsureAnchoredPaneLayoutsHandler : ICompositionCommandHandler<EnsureAnchoredPaneLayoutsCommand>
{
    /// <summary>
    /// Rebuilds the root only when floating panes were actually converted; otherwise the untouched
    /// composition is returned.
    /// </summary>
    public bool TryApply(
        Composition composition,
        EnsureAnchoredPaneLayoutsCommand command,
        [NotNullWhen(true)] out Composition result )
    {
        result = null;

        var rootBuilder = VisualBuilder.FromVisual( composition.Root );

        // A missing pane container or one with no children is a refusal, not a no-op success.
        if( !rootBuilder.TryGetPaneContainer( out var paneContainer ) || paneContainer.Children.Count == 0 )
            return false;

        // False means nothing needed converting, so the original composition counts as applied
        // unchanged rather than refused.
        if( !PaneLayoutHelper.EnsureAnchoredPanes( paneContainer ) )
        {
            result = composition;
            return true;
        }

        // The pane container was edited in place inside rootBuilder, so building the root picks up
        // the converted layouts.
        var newComposition = composition with
        {
            Root = rootBuilder.Build()
        };

        result = newComposition;
        return true;
    }
}
