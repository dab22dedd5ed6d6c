using System.Diagnostics.CodeAnalysis;
using Autofac;
using OblaRo.Graphics;
using OblaRo.Graphics.Commands;
using OblaRo.Graphics.Composition;
using OblaRo.Presentation.Composition;

namespace OblaRo.Presentation.Commands;

/// <summary>Applies the workspace's split <see cref="Layout" /> to every linked-document
/// <see cref="Visual" />.</summary>
/// <remarks>
/// <para>
/// A null <see cref="SplitLayout" /> reverts every linked-document visual to the inherited
/// layout (the split off); a non-null one stamps that layout on them.
/// </para>
/// <para>
/// When a split is set, visuals whose linked video is hidden are skipped via
/// <see cref="PresentationSceneReader.IsLinkedWithVideoHidden" />: such a visual resolves a
/// full-bleed viewport, so stamping the split on it would change nothing on air.
/// </para>
/// </remarks>
public sealed record SetLinkedDocumentsLayoutCommand(
    Layout? SplitLayout) : CompositionCommand;

/// <summary>Applies <see cref="SetLinkedDocumentsLayoutCommand" />.</summary>
[ServiceRegistration(CreationPolicy.Singleton, typeof(ICompositionCommandHandler<SetLinkedDocumentsLayoutCommand>))]
public sealed class SetLinkedDocumentsLayoutHandler
    : ICompositionCommandHandler<SetLinkedDocumentsLayoutCommand>
{
    /// <summary>Stamps the new layout onto the linked-document visuals.
    /// Fails with no result when none is stamped.</summary>
    public bool TryApply(
        OblaRo.Graphics.Composition.Composition composition,
        SetLinkedDocumentsLayoutCommand command,
        [NotNullWhen(true)] out OblaRo.Graphics.Composition.Composition? result)
    {
        result = null;

        // When a split is set, linked documents whose video is hidden keep their layout.
        var staysFull = command.SplitLayout is null
            ? new HashSet<Id<Visual>>()
            : composition.Root
                .FindVisuals(v => v.Key.Head == "linkedDocument")
                .Where(container =>
                    PresentationSceneReader.IsLinkedWithVideoHidden(composition, container))
                .Select(container => container.Id)
                .ToHashSet();

        var builder = VisualBuilder.FromVisual(composition.Root);
        // A null split maps to the inherited layout, so one sweep serves both setting and
        // clearing.
        var layout = command.SplitLayout ?? Layout.Inherited.Instance;
        var count = 0;

        Sweep(builder);

        // Returning false when every linked document was skipped, or none exists, avoids producing
        // an unchanged composition.
        if (count == 0)
        {
            return false;
        }

        result = composition with { Root = builder.Build() };
        return true;

        void Sweep(VisualBuilder node)
        {
            // The sweep stops at a linked document and does not visit its children, so a linked
            // document nested inside another is never stamped.
            if (node.Key.Head == "linkedDocument")
            {
                if (!staysFull.Contains(node.Id))
                {
                    // Visuals already holding this layout are still stamped and counted, so a
                    // repeated command still yields a result.
                    node.Layout = layout;
                    count++;
                }

                return;
            }

            foreach (var child in node.Children)
            {
                Sweep(child);
            }
        }
    }
}
