using OblaRo.Graphics;

namespace OblaRo.Media;

/// <summary>
/// Computes which nodes and draws of a model are hidden.
/// </summary>
/// <remarks>
/// A node is hidden when it is in the hidden set or its parent is hidden
/// (parents precede their children, so one forward pass suffices for ancestor inheritance).
/// A draw belongs to the node given by its node index.
/// </remarks>
public static class ModelNodeVisibility
{
    /// <summary>Per-node hidden flags (ancestor-inherited).</summary>
    public static bool[] ComputeHiddenNodes(IReadOnlyList<ModelNodeData> nodes, ModelNodeSet hidden)
    {
        var hiddenNodes = new bool[nodes.Count];
        // When nothing is hidden, the array is returned with every flag false, and the ancestor
        // walk is skipped.
        if(hidden.IsEmpty) return hiddenNodes;
        for(int n = 0; n < hiddenNodes.Length; ++n)
        {
            int p = nodes[n].ParentIndex;
            // The condition p < n limits inheritance to parents that were already visited, so a
            // parent index of -1, out of range, or pointing forward is treated as having no hidden
            // parent.
            hiddenNodes[n] = hidden.Contains(n) || (p >= 0 && p < n && hiddenNodes[p]);
        }
        return hiddenNodes;
    }

    /// <summary>Per-draw hidden flags derived from <see cref="ComputeHiddenNodes"/>; null fast path when nothing is hidden.</summary>
    public static bool[]? ComputeHiddenDraws(
        IReadOnlyList<ModelNodeData> nodes,
        IReadOnlyList<ModelDrawData> draws,
        ModelNodeSet hidden)
    {
        // Callers must treat null as "no draw is hidden".
        if(hidden.IsEmpty) return null;
        bool[] hiddenNodes = ComputeHiddenNodes(nodes, hidden);
        var hiddenDraws = new bool[draws.Count];
        for(int i = 0; i < hiddenDraws.Length; ++i)
        {
            int n = draws[i].NodeIndex;
            // A draw with a node index of -1 or an out-of-range index is never hidden.
            hiddenDraws[i] = n >= 0 && n < hiddenNodes.Length && hiddenNodes[n];
        }
        return hiddenDraws;
    }
}
