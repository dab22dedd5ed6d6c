namespace OblaRo.Presentation.Commands;

using System.Diagnostics.CodeAnalysis;
using OblaRo.Graphics;
using OblaRo.Graphics.Commands;
using OblaRo.Graphics.Composition;
using static OblaRo.Graphics.Brush;

/// <summary>
/// Sets a new model camera on the <see cref="Content"/> fill brush of the visual
/// identified by <see cref="VisualId"/> (any visual in the composition tree).
/// Camera-only edit — the rest of the brush is untouched.
/// </summary>
public sealed record SetVisualCameraCommand(
    Id<Visual> VisualId,
    ModelCamera Camera) : CompositionCommand;

/// <summary>
/// Applies <see cref="SetVisualCameraCommand"/> by mutating the matching
/// VisualBuilder produced from the composition tree. Returns false when no
/// visual with that id exists or its Fill is not a model Content brush (no-op);
/// otherwise rebuilds Root.
/// </summary>
[ServiceRegistration(CreationPolicy.Singleton, new[] { typeof(ICompositionCommandHandler<SetVisualCameraCommand>) })]
public sealed class SetVisualCameraHandler : ICompositionCommandHandler<SetVisualCameraCommand>
{
    /// <inheritdoc />
    public bool TryApply(
        Composition composition,
        SetVisualCameraCommand command,
        [NotNullWhen(true)] out Composition? result)
    {
        result = null;

        var builder = VisualBuilder.FromVisual(composition.Root, false);
        var visual = FindById(builder, command.VisualId);

        // Covers both a missing visual and a fill that is not a Content brush; either way nothing
        // changes and false is returned.
        if (visual?.Style.Fill is not Content content)
        {
            return false;
        }

        // The brush is copied with only Camera replaced, and Style is reassigned as a new record.
        visual.Style = visual.Style with { Fill = content with { Camera = command.Camera } };

        // Only Root changes; the media clock driver is kept.
        result = composition with { Root = builder.Build() };
        return true;
    }

    // Depth-first, parent before children; if ids repeat, the first match in that order wins.
    private static VisualBuilder? FindById(VisualBuilder node, Id<Visual> id)
    {
        if (node.Id == id)
        {
            return node;
        }

        foreach (var child in node.Children)
        {
            var match = FindById(child, id);
            if (match is not null)
            {
                return match;
            }
        }

        return null;
    }
}
