using System;
using System.Collections.Generic;
using System.Linq;
using Humanizer;
using OblaRo.Graphics;
using OblaRo.Media;

namespace OblaRo.ViewModels;

/// <summary>
/// One row of the per-camera model layer menu. A node with a single drawable
/// child is collapsed into that child, and the collapse repeats down the chain.
/// </summary>
public sealed class ModelLayerItem
{
    /// <summary>Nothing to show — the camera has no model nodes.</summary>
    private static readonly IReadOnlyList<ModelLayerItem> s_none = [];

    private readonly Lazy<IReadOnlyList<ModelLayerItem>> _children;

    private ModelLayerItem(
        object? owner,
        int nodeIndex,
        string label,
        IReadOnlyList<string> segments,
        string toggleName,
        string automationName,
        bool isCaption,
        Func<IReadOnlyList<ModelLayerItem>>? children,
        IReadOnlyList<int> subtreeIndexes,
        IReadOnlyList<int> ancestorIndexes,
        bool isVisible)
    {
        Owner = owner;
        NodeIndex = nodeIndex;
        Label = label;
        Segments = segments;
        ToggleName = toggleName;
        AutomationName = automationName;
        IsCaption = isCaption;
        IsGroup = children is not null;
        // Lazy defers building a submenu until Children is first read, so large trees cost nothing
        // for menus that stay closed.
        _children = children is null ? new(s_none) : new(children);
        SubtreeIndexes = subtreeIndexes;
        AncestorIndexes = ancestorIndexes;
        IsVisible = isVisible;
    }

    /// <summary>
    /// The object the item's command applies to.
    /// </summary>
    public object? Owner { get; }

    public int NodeIndex { get; }
    public string Label { get; }

    /// <summary>The names the label is joined from, for the two-line item.</summary>
    public IReadOnlyList<string> Segments { get; }

    /// <summary>Also the header's text on a submenu.</summary>
    public string ToggleName { get; }
    public string AutomationName { get; }

    /// <summary>A submenu's caption rather than a choice.</summary>
    public bool IsCaption { get; }

    /// <summary>Fixed at construction; the rows below it are built on open.</summary>
    public bool IsGroup { get; }
    public IReadOnlyList<ModelLayerItem> Children => _children.Value;
    public IReadOnlyList<int> SubtreeIndexes { get; }
    public IReadOnlyList<int> AncestorIndexes { get; }

    public bool IsVisible { get; }
    /// <summary>
    /// Notices and captions use index -1; captions stay enabled so they do not render greyed out,
    /// while the overflow notice is disabled.
    /// </summary>
    public bool IsEnabled => NodeIndex >= 0 || IsCaption;
    public bool IsCheckable => NodeIndex >= 0 && !IsGroup;

    /// <summary>
    /// A collapsed chain is labelled by its members' names joined with "/",
    /// from the top down.
    /// </summary>
    private sealed record Chain(int Top, int Deepest, IReadOnlyList<int> Members,
        string Label, IReadOnlyList<string> Segments,
        IReadOnlyList<int> ListedChildren)
    {
        public bool IsGroupAt(int depth)
        {
            // Groups of one child never become submenus, because Resolve would already have
            // collapsed them into a chain.
            return ListedChildren.Count > 1 && depth < GroupingDepth;
        }
    }

    /// <summary>
    /// The menu for one camera's nodes, in the order they are listed. Groups
    /// become submenus up to a fixed depth, and each submenu leads with its
    /// caption and "Show All Layers".
    /// </summary>
    public static IReadOnlyList<ModelLayerItem> Build(
        object? owner,
        IReadOnlyList<ModelNodeInfo> nodes,
        ModelNodeSet hidden)
    {
        if (nodes.Count == 0)
        {
            return s_none;
        }

        int count = nodes.Count;
        List<int>[] children = new List<int>[count];
        for (int i = 0; i < count; i++)
        {
            children[i] = [];
        }

        List<int> candidates = [];
        for (int i = 0; i < count; i++)
        {
            int parent = nodes[i].ParentIndex;
            // A parent index that is negative or not before the node itself makes the node a
            // top-level candidate, so out-of-order or self parents never form a cycle.
            if (parent >= 0 && parent < i)
            {
                children[parent].Add(i);
            }
            else
            {
                candidates.Add(i);
            }
        }

        // Children come after their parents, so a backward pass marks every
        // node with a mesh below it and a forward pass inherits hidden state.
        bool[] meshBelow = new bool[count];
        // Runs from the last node back so every child is settled before its parent reads it; this
        // relies on the parent < i rule above.
        for (int i = count - 1; i >= 0; i--)
        {
            if (nodes[i].HasMesh)
            {
                meshBelow[i] = true;
            }

            int parent = nodes[i].ParentIndex;
            if (meshBelow[i] && parent >= 0 && parent < i)
            {
                meshBelow[parent] = true;
            }
        }

        bool[] hiddenClosure = new bool[count];
        for (int i = 0; i < count; i++)
        {
            int parent = nodes[i].ParentIndex;
            // A node counts as hidden if it or any listed ancestor is hidden, so hiding a group
            // hides everything below it.
            hiddenClosure[i] = hidden.Contains(i)
                || parent >= 0 && parent < i && hiddenClosure[parent];
        }

        Tree tree = new(owner, nodes, children, meshBelow, hiddenClosure);
        return tree.BuildGeneration(candidates, [], 1);
    }

    private static ModelLayerItem Notice(object? owner, string label) =>
        new(owner, -1, label, [label], label, label, false, null, [], [], false);

    /// <summary>
    /// Rows listed in one menu before the rest is summarized.
    /// </summary>
    private const int RowLimit = 40;

    /// <summary>
    /// Depth from which groups are no longer opened as submenus.
    /// </summary>
    private const int GroupingDepth = 4;

    // Build state for one menu; entries capture it for their submenus.
    private sealed class Tree(
        object? owner,
        IReadOnlyList<ModelNodeInfo> nodes,
        List<int>[] children,
        bool[] meshBelow,
        bool[] hiddenClosure)
    {
        /// <summary>
        /// The rows one submenu lists: groups, then the other chains — in the
        /// same native order either way. A single chain that itself opens
        /// a submenu is listed directly, sparing a level that labels nothing.
        /// </summary>
        public IReadOnlyList<ModelLayerItem> BuildGeneration(
            List<int> candidates, IReadOnlyList<int> ancestors, int depth)
        {
            // Only candidates with a mesh below them are listed.
            List<int> drawable = candidates.Where(i => meshBelow[i]).ToList();
            // When only one drawable candidate exists and it branches, its submenu contents are
            // returned directly, at the same depth, instead of a one-row menu.
            if (drawable.Count == 1)
            {
                Chain only = Resolve(drawable[0]);
                if (only.ListedChildren.Count > 1)
                {
                    return Submenu(only, ancestors, depth);
                }
            }

            // OrderBy is a stable sort, so groups come first while both groups and leaves keep
            // their native order.
            List<Chain> chains = drawable
                .Select(Resolve)
                .OrderBy(c => c.IsGroupAt(depth) ? 0 : 1)
                .ToList();

            List<ModelLayerItem> layer = new(Math.Min(chains.Count, RowLimit) + 1);
            foreach (Chain chain in chains)
            {
                // At 40 rows the notice is added as row 41; with 55 chains it reads "... 15 more",
                // and the remaining chains are not listed.
                if (layer.Count == RowLimit)
                {
                    layer.Add(Notice(owner, $"... {chains.Count - layer.Count} more"));
                    break;
                }

                List<int> subtree = Subtree(chain.Top);
                // Visibility is read from the deepest node, so a chain shows as hidden if any
                // member along it is hidden.
                bool visible = !hiddenClosure[chain.Deepest];
                Func<IReadOnlyList<ModelLayerItem>>? submenu = null;
                if (chain.IsGroupAt(depth))
                {
                    // The submenu is built only when first opened, through the Lazy in the
                    // constructor; the lambda keeps this Tree and the ancestor list alive until
                    // then.
                    submenu = () => Submenu(chain, ancestors, depth + 1);
                }

                layer.Add(new ModelLayerItem(
                    owner,
                    chain.Top,
                    chain.Label,
                    chain.Segments,
                    chain.Label,
                    chain.Label,
                    false,
                    submenu,
                    subtree,
                    ancestors,
                    visible));
            }

            return layer;
        }

        /// <summary>
        /// The group's caption, then "Show All Layers" carrying the whole
        /// subtree so one press unhides it, an empty slot, then the rows under
        /// the chain's deepest node with the chain added to their ancestors.
        /// </summary>
        private List<ModelLayerItem> Submenu(
            Chain group, IReadOnlyList<int> ancestors, int depth)
        {
            List<int> subtree = Subtree(group.Top);
            bool visible = !hiddenClosure[group.Deepest];
            List<ModelLayerItem> menu =
            [
                new ModelLayerItem(
                    owner, -1, group.Label, group.Segments, group.Label, group.Label,
                    true, null, [], [], false),
                new ModelLayerItem(
                    owner,
                    group.Top,
                    "Show All Layers",
                    ["Show All Layers"],
                    group.Label,
                    "Show All Layers".Humanize(LetterCasing.Sentence) + " of " + group.Label,
                    false,
                    null,
                    subtree,
                    ancestors,
                    visible),
                null!,
            ];

            // Creates a new list rather than adding to the old one, because sibling submenus
            // captured the same ancestors and must not see this chain.
            ancestors = [.. ancestors, .. group.Members];

            // Rows come from the deepest member's children, because the nodes above it each had
            // only one drawable child, which is already in the chain.
            menu.AddRange(BuildGeneration(children[group.Deepest], ancestors, depth));
            return menu;
        }

        /// <summary>
        /// Walks down through single drawable children until a node branches
        /// or ends, collecting the names met on the way.
        /// </summary>
        private Chain Resolve(int candidate)
        {
            List<int> members = [];
            List<string> segments = [];
            int node = candidate;
            while (true)
            {
                members.Add(node);

                string? name = nodes[node].Name;
                if (name is not null)
                {
                    segments.Add(name);
                }

                // Children without a mesh below them are ignored, so a node with one drawable
                // child plus mesh-less siblings still collapses.
                List<int> distinct = children[node].Where(c => meshBelow[c]).ToList();
                if (distinct.Count != 1)
                {
                    ModelNodeInfo current = nodes[node];
                    // A chain with no names at all falls back to the deepest node's mesh name,
                    // then to a 1-based number; node 0 is labelled "Node 1".
                    if (segments.Count == 0) { segments.Add((current.HasMesh ? current.MeshName : null) ?? $"Node {node + 1}"); }

                    return new Chain(candidate, node, members,
                        string.Join("/", segments), segments, distinct);
                }

                node = distinct[0];
            }
        }

        private List<int> Subtree(int index)
        {
            List<int> result = [];
            CollectSubtree(index, result);
            return result;
        }

        private void CollectSubtree(int index, List<int> into)
        {
            // Collects every descendant, with or without a mesh, so unhiding a subtree also
            // reaches nodes the menu does not list.
            into.Add(index);
            foreach (int child in children[index])
            {
                CollectSubtree(child, into);
            }
        }
    }
}
