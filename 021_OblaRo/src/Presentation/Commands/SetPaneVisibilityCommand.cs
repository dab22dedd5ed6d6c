namespace OblaRo.Presentation.Commands;

using System.Diagnostics.CodeAnalysis;
using OblaRo.Graphics;
using OblaRo.Graphics.Commands;
using OblaRo.Graphics.Composition;

/// <summary>
/// Shows or hides one pane and every callout attached to it.
/// </summary>
/// <param name="PaneIndex">Zero-based pane index.</param>
/// <param name="IsVisible">Visibility to apply.</param>
public sealed record SetPaneVisibilityCommand(
    int PaneIndex,
    bool IsVisible) : CompositionCommand;

/// <summary>
/// Applies <see cref="SetPaneVisibilityCommand"/> by rebuilding the
/// VisualBuilder tree with the new visibility.
/// </summary>
[ServiceRegistration(CreationPolicy.Singleton, new[] { typeof(ICompositionCommandHandler<SetPaneVisibilityCommand>) })]
public sealed class SetPaneVisibilityHandler : ICompositionCommandHandler<SetPaneVisibilityCommand>
{
    /// <inheritdoc />
    public bool TryApply(
        Composition composition,
        SetPaneVisibilityCommand command,
        [NotNullWhen(true)] out Composition? result)
    {
        result = null;

        var builder = VisualBuilder.FromVisual(composition.Root, false);

        if (!builder.TryGetPane(command.PaneIndex, out var pane))
        {
            // Unknown index: report no match and leave result null.
            return false;
        }

        pane.IsVisible = command.IsVisible;
        // Callouts attached to the pane get the same visibility, so none stays showing over a
        // hidden pane.
        builder.SetCalloutOverlaysVisible(pane, command.IsVisible);

        // Only Root is replaced; the media clock driver is carried over unchanged.
        result = composition with { Root = builder.Build() };

        return true;
    }
}
