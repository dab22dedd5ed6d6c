using OblaRo.Graphics;
using static OblaRo.Graphics.Brush;
using OblaRo.Graphics.Composition;

namespace OblaRo.Presentation.Composition;

/// <summary>
/// Slices a <see cref="OblaRo.Graphics.Composition.Composition"/> into one
/// export layer per part, in paint order: the backgrounds, each media page,
/// each callout part, the labels, and then whatever else still paints.
/// </summary>
public static class ImageLayerPlanner
{
    /// <summary>
    /// Slices the plain <see cref="OblaRo.Graphics.Composition.Composition"/> form of the content.
    /// </summary>
    public static IReadOnlyList<PlannedLayer> Plan(OblaRo.Graphics.Composition.Composition decorated)
        => Plan(new CompositionLayerPlan(decorated, driver: null, excluded: new HashSet<Id<Visual>>()));

    /// <summary>
    /// Whether the composition has any partners to play at all.
    /// </summary>
    public static bool HasPlayableContent(OblaRo.Graphics.Composition.Composition composition)
        => new CompositionLayerPlan(composition, driver: null, excluded: new HashSet<Id<Visual>>()).Partners.Count > 0;

    /// <summary>
    /// Slices the content into one layer per background, per top-level media
    /// shape, per callout part, the labels, and each remaining painting
    /// shape. Layers are returned ordered by their topmost paint.
    /// </summary>
    public static IReadOnlyList<PlannedLayer> Plan(CompositionLayerPlan plan)
    {
        // Materialised once because the callout and remainder passes both walk it and must see the
        // same order.
        List<Visual> shown = plan.Shown.ToList();
        // Grows as each layer is added, so later passes skip any shape an earlier layer already
        // claimed.
        HashSet<Id<Visual>> covered = [];
        List<PlannedLayer> layers = [];

        // The backgrounds, beneath everything else.
        HashSet<Id<Visual>> background = shown
            .Where(v => PresentationBackgroundLayer.IsPresentationBackground(v)
                || v.Key.Head == "exportBackground")
            .SelectMany(Subtree).Select(v => v.Id).ToHashSet();
        // Added first so its shapes are covered before the media and callout passes run.
        Add("Background", ImageLayerRole.Background, background,
            keep => plan.BuildLayer(keep));

        // Each media shape that is not nested inside another media shape
        // gets its own page layer.
        List<Visual> media = shown.Where(v => v.IsMedia() && !HasMediaAncestor(plan, v)).ToList();
        // Numbering only appears with two or more pages; a lone media shape is named plain "Page".
        for (int i = 0; i < media.Count; i++)
        {
            // Every media layer's subtree is covered, so callout and remainder passes never
            // re-slice a page's contents.
            HashSet<Id<Visual>> keep = Subtree(media[i]).Select(v => v.Id).ToHashSet();
            Add(media.Count == 1 ? "Page" : $"Page {i + 1}", ImageLayerRole.Page, keep,
                keep => plan.BuildLayer(keep));
        }

        // Each callout part in its own layer. Callouts are numbered by their
        // entry slug (the second key segment), falling back to the shape's
        // id, so all parts of one callout share a number.
        Dictionary<string, int> calloutLabels = [];
        foreach (Visual popup in shown)
        {
            // Shapes with no callout role fall through to the remainder pass.
            if (covered.Contains(popup.Id) || ZIndexBands.RoleOf(popup) is not { } role)
                continue;
            // Parts sharing a slug get one number; with no second key segment each shape numbers
            // alone.
            string slug = popup.Key.TryGetValueAt(1, out string value) ? value : popup.Id.ToString();
            // Numbers follow first appearance in paint order, so the first callout seen is 1, the
            // next new slug 2.
            if (!calloutLabels.TryGetValue(slug, out int number))
                calloutLabels[slug] = number = calloutLabels.Count + 1;
            (string name, ImageLayerRole layerRole) = role switch
            {
                CalloutPartRole.Connector => ($"Callout {number} connector", ImageLayerRole.CalloutConnector),
                CalloutPartRole.SourceOverlay => ($"Callout {number} source", ImageLayerRole.CalloutSourceOverlay),
                _ => ($"Callout {number} popup", ImageLayerRole.CalloutPopup),
            };
            // Covered even when the portal layer is built, so the framed subtree is not painted
            // again as decoration.
            HashSet<Id<Visual>> keep = Subtree(popup).Select(v => v.Id).ToHashSet();
            // A popup filled with a portal frames another content. Its layer
            // carries that content alone, so the callout links it rather
            // than baking it in.
            if (popup.Style.Fill is Portal { ContentId: var contentId } && plan.Contains(contentId))
            {
                // Copied to a local so the deferred build captures this popup's id rather than the
                // loop variable.
                Id<Visual> portalId = popup.Id;
                Add(name, layerRole, keep, _ => plan.BuildPortalLayer(portalId, contentId));
            }
            else
                Add(name, layerRole, keep, _ => plan.BuildLayer(keep));
        }

        // The label markers.
        HashSet<Id<Visual>> labels = shown
            .Where(v => v.Key.Head == "exportLabel").Select(v => v.Id).ToHashSet();
        // Only the marker shapes themselves are kept, not their children, which remain for the
        // remainder pass.
        Add("Labels", ImageLayerRole.Labels, labels, keep => plan.BuildLayer(keep));

        // Whatever remains that paints, each source shape on its own so one
        // without an owning part cannot swallow its siblings.
        foreach (Visual visual in shown.Where(v => !covered.Contains(v.Id) && v.Paints()))
        {
            // Drops ids already claimed, so one leftover shape never re-emits parts of an earlier
            // layer.
            HashSet<Id<Visual>> keep = Subtree(visual).Select(v => v.Id).Where(id => !covered.Contains(id)).ToHashSet();
            Add(visual.Key.Head, ImageLayerRole.Other, keep, keep => plan.BuildLayer(keep));
        }

        // Each layer sorts by its lowest paint index among painting shapes, so passes need not run
        // in paint order.
        return layers.OrderBy(l => l.PaintIndex).ToList();

        // The build delegate is stored, not run, so compositions are produced only when a layer is
        // rendered.
        void Add(string name, ImageLayerRole role, HashSet<Id<Visual>> keep, Func<HashSet<Id<Visual>>, OblaRo.Graphics.Composition.Composition> build)
        {
            List<Id<Visual>> present = keep.Where(id => plan.Visual(id).Paints()).ToList();
            // A set with nothing painting adds no layer but is still covered, so its shapes are
            // not picked up later.
            if (present.Count == 0)
            {
                covered.UnionWith(keep);
                return;
            }
            // Example: painted shapes at indexes 7, 3 and 9 give the layer paint index 3.
            int paint = present.Min(plan.PaintIndex);
            layers.Add(new PlannedLayer(
                name, role, paint, () => build(keep)));
            covered.UnionWith(keep);
        }

        bool Contains(Visual visual) => plan.Contains(visual.Id);

        // Shapes outside the plan are skipped with their whole subtree, even if descendants are in
        // the plan.
        IEnumerable<Visual> Subtree(Visual visual)
        {
            if (Contains(visual))
            {
                yield return visual;
                foreach (Visual child in visual.Children)
                    foreach (Visual descendant in Subtree(child))
                        yield return descendant;
            }
        }
    }

    /// <summary>
    /// Whether any ancestor is itself a media shape, in which case the
    /// shape belongs to that ancestor's media layer.
    /// </summary>
    private static bool HasMediaAncestor(CompositionLayerPlan plan, Visual visual)
    {
        // Walks to the root; any media ancestor at any depth means the shape is not its own page.
        for (Visual? parent = plan.Parent(visual.Id); parent is not null; parent = plan.Parent(parent.Id))
            if (parent.IsMedia())
                return true;
        return false;
    }
}
