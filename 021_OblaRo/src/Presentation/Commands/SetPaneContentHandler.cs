/*
 * Applies a pane-content command by turning the composition's root into a mutable builder, finding
 * the pane by index, replacing its content and returning a new composition with a rebuilt root and
 * a recomputed media clock driver. An index that matches no pane returns false with a null result.
 */
namespace OblaRo.Presentation.Commands;

using System.Diagnostics.CodeAnalysis;
using OblaRo.Graphics;
using OblaRo.Graphics.Commands;
using OblaRo.Graphics.Composition;
using OblaRo.Presentation.Composition;

/// <summary>
/// Applies <see cref="SetPaneContentCommand"/> by rebuilding the
/// VisualBuilder tree with the new pane descriptor and recomputing the
/// media clock driver.
/// </summary>
[ServiceRegistration(CreationPolicy.Singleton, new[] { typeof(ICompositionCommandHandler<SetPaneContentCommand>) })]
public sealed class SetPaneContentHandler : ICompositionCommandHandler<SetPaneContentCommand>
{
    /// <inheritdoc />
    public bool TryApply(
        Composition composition,
        SetPaneContentCommand command,
        [NotNullWhen(true)] out Composition? result)
    {
        result = null;

        var builder = VisualBuilder.FromVisual(composition.Root, false);

        if (!builder.TryGetPane(command.PaneIndex, out var pane))
        {
            return false;
        }

        pane.SetPaneContent(command.Descriptor);
        // Runs after the content change and before Build, so the rebuilt root and the clock-driver
        // computation both see the updated pane.
        PresentationComposer.AssignUniqueMediaInstances(builder, pane);

        // The `with` copy keeps every other property of the input composition and replaces only
        // Root and MediaClockDriver.
        result = composition with
        {
            Root = builder.Build(),
            MediaClockDriver = PresentationComposer.ComputeMediaClockDriver(builder)
        };

        return true;
    }
}
