/*
 * Visual is an immutable tree node record holding the same properties as VisualBuilder. Its custom
 * equality compares every property and then the children pairwise, recursing through the subtree.
 * VisualExtensions adds depth-first, pre-order searches by Id, key or predicate, which return the
 * first match or null. It also adds a copy-on-write transform that strips chrome children and a
 * check for their presence. Generic variants run the same searches over any IVisual tree.
 */
using System.Collections.Immutable;

namespace OblaRo.Graphics;

public sealed record Visual : IVisual, IVisualInfo
{
    /// <summary>
    /// Shared instance with every property at its default.
    /// </summary>
    public static Visual Empty { get; } = new Visual();

    public Id<Visual> Id { get; init; } = Id<Visual>.Empty;
    public int ReferenceId { get; init; } = 0;
    public SemanticKey Key { get; init; } = SemanticKey.Empty;
    public Style Style { get; init; } = Style.Empty;
    public Layout Layout { get; init; } = Layout.Inherited.Instance;
    public Geometry Geometry { get; init; } = Geometry.Empty.Instance;
    public Geometry ClippingMask { get; init; } = Geometry.Empty.Instance;
    public bool ClipToLayoutBounds { get; init; } = false;
    public HitTestPolicy HitPolicy { get; init; } = HitTestPolicy.None;
    public int ZIndex { get; init; } = 0;
    public bool IsVisible { get; init; } = true;
    public bool IsInteractive { get; init; } = true;
    public float Opacity { get; init; } = 1.0f;
    public float ContentInset { get; init; } = 0f;
    public bool IsChrome { get; init; } = false;

    /// <summary>
    /// Defaults to the empty array rather than a default ImmutableArray, so Length and enumeration
    /// work on a Visual created without children.
    /// </summary>
    public ImmutableArray<Visual> Children { get; init; } = ImmutableArray<Visual>.Empty;

    /// <summary>
    /// Exposes the children as IVisual for the generic searches, which walk Visual and
    /// VisualBuilder trees alike.
    /// </summary>
    IReadOnlyList<IVisual> IVisual.Children => Children;

    /// <summary>
    /// Replaces the record's generated equality. The ReferenceEquals check first lets subtrees
    /// shared by VisualBuilder.Build compare in constant time.
    /// </summary>
    public bool Equals(Visual other)
    {
        if (ReferenceEquals(this, other)) return true;
        if (other is null) return false;

        // Identity and scalar fields come first, so most mismatches are found before Geometry,
        // Style, Layout and the children are compared; the float comparer treats a NaN Opacity as
        // equal to NaN.
        if (!EqualityComparer<Id<Visual>>.Default.Equals(Id, other.Id)) return false;
        if (!EqualityComparer<SemanticKey>.Default.Equals(Key, other.Key)) return false;
        if (!EqualityComparer<int>.Default.Equals(ReferenceId, other.ReferenceId)) return false;
        if (!EqualityComparer<int>.Default.Equals(ZIndex, other.ZIndex)) return false;
        if (!EqualityComparer<bool>.Default.Equals(IsInteractive, other.IsInteractive)) return false;
        if (!EqualityComparer<bool>.Default.Equals(IsVisible, other.IsVisible)) return false;
        if (!EqualityComparer<float>.Default.Equals(Opacity, other.Opacity)) return false;
        if (!EqualityComparer<float>.Default.Equals(ContentInset, other.ContentInset)) return false;
        if (!EqualityComparer<bool>.Default.Equals(IsChrome, other.IsChrome)) return false;
        if (!EqualityComparer<bool>.Default.Equals(ClipToLayoutBounds, other.ClipToLayoutBounds)) return false;
        if (!EqualityComparer<HitTestPolicy>.Default.Equals(HitPolicy, other.HitPolicy)) return false;
        if (!EqualityComparer<Geometry>.Default.Equals(Geometry, other.Geometry)) return false;
        if (!EqualityComparer<Geometry>.Default.Equals(ClippingMask, other.ClippingMask)) return false;
        if (!EqualityComparer<Style>.Default.Equals(Style, other.Style)) return false;
        if (!EqualityComparer<Layout>.Default.Equals(Layout, other.Layout)) return false;

        // The length check skips the element walk when counts differ; SequenceEqual then calls
        // Equals on each child pair, recursing through the whole subtree.
        if (this.Children.Length != other.Children.Length) return false;
        return this.Children.AsSpan().SequenceEqual(other.Children.AsSpan());
    }

    /// <summary>
    /// Hashes the same fields as Equals plus every child recursively, so equal trees hash alike;
    /// the cost of each call grows with subtree size.
    /// </summary>
    public override int GetHashCode()
    {
        var hash = new HashCode();
        hash.Add(this.Id);
        hash.Add(this.Key);
        hash.Add(this.Geometry);
        hash.Add(this.Style);
        hash.Add(this.Layout);
        hash.Add(this.ClippingMask);
        hash.Add(this.ClipToLayoutBounds);
        hash.Add(this.HitPolicy);
        hash.Add(this.IsInteractive);
        hash.Add(this.IsVisible);
        hash.Add(this.Opacity);
        hash.Add(this.ContentInset);
        hash.Add(this.IsChrome);
        hash.Add(this.ZIndex);
        hash.Add(this.ReferenceId);
        foreach (var child in this.Children)
            hash.Add(child);
        return hash.ToHashCode();
    }
}

public static class VisualExtensions
{
    /// <summary>
    /// Pre-order depth-first search: the node is tested before its children, and the first match
    /// ends the walk; returns null when no node has the Id.
    /// </summary>
    public static Visual FindVisual(this Visual visual, Id<Visual> id)
    {
        if (visual.Id == id)
            return visual;

        foreach (var child in visual.Children)
        {
            var result = child.FindVisual(id);
            if (result != null)
                return result;
        }

        return null;
    }

    /// <summary>
    /// Same walk as FindVisual, returning the first node in pre-order whose key matches.
    /// </summary>
    public static Visual FindFirstVisual(this Visual visual, SemanticKey key)
    {
        if (visual.Key == key)
            return visual;

        foreach (var child in visual.Children)
        {
            var result = child.FindFirstVisual(key);
            if (result != null)
                return result;
        }

        return null;
    }

    public static Visual FindFirstVisual(this Visual visual, Func<Visual, bool> predicate)
    {
        if (predicate(visual))
            return visual;

        foreach (var child in visual.Children)
        {
            var result = child.FindFirstVisual(predicate);
            if (result != null)
                return result;
        }

        return null;
    }

    /// <summary>
    /// Gathers every match in pre-order into one list passed down through CollectVisuals, so no
    /// match gives an empty list, not null.
    /// </summary>
    public static IReadOnlyList<Visual> FindVisuals(this Visual visual, Func<Visual, bool> predicate)
    {
        var results = new List<Visual>();
        CollectVisuals(visual, predicate, results);
        return results;
    }

    private static void CollectVisuals(Visual visual, Func<Visual, bool> predicate, List<Visual> results)
    {
        if (predicate(visual))
            results.Add(visual);

        foreach (var child in visual.Children)
            CollectVisuals(child, predicate, results);
    }

    /// <summary>
    /// Only children are tested for IsChrome; the node it is called on is kept even if its own
    /// IsChrome is set.
    /// </summary>
    public static Visual WithoutChrome(this Visual visual)
    {
        // Walk children. Drop ones with IsChrome=true and strip chrome from the subtrees of the rest.
        ImmutableArray<Visual>.Builder builder = null;

        for (int i = 0; i < visual.Children.Length; i++)
        {
            Visual child = visual.Children[i];
            // The builder is created, with the children before index i copied in, only once a
            // child is dropped or changed. Example: for children A, C (chrome) and B with no
            // chrome inside A or B, reaching C creates the builder holding A, C is skipped, and B
            // is added, giving A, B.
            if (child.IsChrome)
            {
                if (builder is null)
                {
                    builder = ImmutableArray.CreateBuilder<Visual>(visual.Children.Length);
                    for (int j = 0; j < i; j++) builder.Add(visual.Children[j]);
                }
                continue;
            }

            Visual filtered = child.WithoutChrome();
            // A subtree without chrome comes back as the same instance, so ReferenceEquals tells
            // whether this child changed.
            if (builder is null && !ReferenceEquals(filtered, child))
            {
                builder = ImmutableArray.CreateBuilder<Visual>(visual.Children.Length);
                for (int j = 0; j < i; j++) builder.Add(visual.Children[j]);
            }
            builder?.Add(filtered);
        }

        // With no change the original Visual is returned, which keeps reference equality for
        // unchanged trees.
        return builder is null ? visual : visual with { Children = builder.ToImmutable() };
    }

    /// <summary>
    /// True when any descendant at any depth has IsChrome set; the node itself is not checked.
    /// </summary>
    public static bool HasChrome(this Visual visual)
    {
        foreach (Visual c in visual.Children)
        {
            if (c.IsChrome) return true;
            if (c.HasChrome()) return true;
        }
        return false;
    }

    /// <summary>
    /// The generic variants work on any IVisual tree, VisualBuilder included, and all share one
    /// lazy pre-order walk.
    /// </summary>
    public static TVisual FindVisual<TVisual>(this TVisual visual, Id<Visual> id) where TVisual : class, IVisual =>
        visual.FindFirstVisual<TVisual>(v => v.Id == id);

    public static TVisual FindFirstVisual<TVisual>(this TVisual visual, SemanticKey key) where TVisual : class, IVisual =>
        visual.FindFirstVisual<TVisual>(v => v.Key == key);

    /// <summary>
    /// FirstOrDefault stops the lazy walk at the first match.
    /// </summary>
    public static TVisual FindFirstVisual<TVisual>(this TVisual visual, Func<TVisual, bool> predicate) where TVisual : class, IVisual =>
        visual.FindVisuals<TVisual>(predicate).FirstOrDefault();

    public static IEnumerable<TVisual> FindVisuals<TVisual>(this TVisual visual, Func<TVisual, bool> predicate) where TVisual : class, IVisual
    {
        if (predicate(visual))
            yield return visual;

        foreach (var child in visual.Children)
        {
            // A child that is not a TVisual is skipped together with its whole subtree.
            if (child is not TVisual tVisual)
                continue;

            foreach (var result in FindVisuals(tVisual, predicate))
                yield return result;
        }
    }
}
