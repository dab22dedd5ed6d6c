/*
 * Navigates a tree of objects linked through IHasParent.Parent and IHasChildren.Children,
 * answering upward queries (ancestors, root, common ancestors) and downward queries (children,
 * descendants), each with optional type filtering and predicates. Upward searches walk the Parent
 * chain nearest-first, and FindRoot, FindCommonAncestors and the Has* checks are built on
 * FindAncestors. Downward searches recurse through FindChildren, FindDescendants and
 * FindDescendantsOfChildren, passing along a remaining-match limit so FindFirstDescendant can stop
 * after one hit. FindRelationsInternal combines these by RelationScope flags into one composite
 * result.
 */
using OblaRo.Collections;
using OblaRo.Models;

namespace OblaRo.Extensions;

/// <summary>
/// Extension methods for <see cref="IHierarchic"/> instances.
/// </summary>
public static class HierarchicalExtensions
{
    #region GetRelations

    /// <summary>
    /// Every FindRelations overload forwards to FindRelationsInternal; leaving out the scope means
    /// RelationScope.All, and leaving out the predicate accepts every relation of type TRelation.
    /// </summary>
    public static IReadOnlyArray<object> FindRelations(this IHierarchic node, [InstantHandle] Func<object, bool> predicate) => FindRelationsInternal(node, RelationScope.All, predicate);

    public static IReadOnlyArray<TRelation> FindRelations<TRelation>(this IHierarchic node, [InstantHandle] Func<TRelation, bool> predicate)
        where TRelation : class => FindRelationsInternal(node, RelationScope.All, predicate);

    public static IReadOnlyArray<object> FindRelations(this IHierarchic node, RelationScope scope, [InstantHandle] Func<object, bool> predicate) => FindRelationsInternal(node, scope, predicate);

    public static IReadOnlyArray<TRelation> FindRelations<TRelation>(this IHierarchic node, RelationScope scope, [InstantHandle] Func<TRelation, bool> predicate)
        where TRelation : class => FindRelationsInternal(node, scope, predicate);

    public static IReadOnlyArray<TRelation> FindRelations<TRelation>(this IHierarchic node, RelationScope scope)
        where TRelation : class => FindRelationsInternal<TRelation>(node, scope, null);

    #endregion

    #region FindCommonAncestors

    /// <summary>
    /// The non-generic form only considers ancestors that are IParent.
    /// </summary>
    public static IReadOnlyArray<IParent> FindCommonAncestors(this IHasParent child, params IHasParent[] others) => FindCommonAncestors<IParent>(child, others);

    public static IReadOnlyArray<T> FindCommonAncestors<T>(this IHasParent? child, params IHasParent[] others)
        where T : class
    {
        if (child is null)
        {
            return ReadOnlyArray<T>.Empty;
        }

        var commonAncestors = new List<T>();
        var lists = new List<IReadOnlyList<T>>();
        // Ancestor lists are reversed to run root-first, so a shared chain lines up as a common
        // prefix at the same indices in every list.
        var childAncestors = FindAncestors<T>(child).Reverse().ToReadOnly();
        lists.Add(childAncestors);
        // With no other nodes, the child's list is the only one, and every ancestor of the child
        // is returned.
        lists.AddRange(others.Select(o => FindAncestors<T>(o).Reverse().ToReadOnly()));

        if (lists.Any(a => a.Count == 0))
        {
            // can't have a root if a list is empty
            return ReadOnlyArray<T>.Empty;
        }

        var shortestCount = lists.Min(a => a.Count);
        for (var i = 0; i < shortestCount; ++i)
        {
            var current = childAncestors[i];
            // With T constrained to class, != compares references. The child's own list is also in
            // lists, so it never ends the loop by itself. Example: root-first chains [A,B,C] and
            // [A,B,D] agree at indices 0 and 1 and differ at 2, so A and B are collected.
            if (lists.Any(a => a[i] != current))
            {
                break;
            }

            commonAncestors.Add(current);
        }

        // Restores nearest-first order to match FindAncestors, so the example yields [B, A].
        commonAncestors.Reverse();
        return new ReadOnlyArray<T>(commonAncestors, true);
    }

    #endregion

    #region Find(Node)Root

    /// <summary>
    /// Returns the topmost IParent above the node. A node with no parents is its own root only if
    /// it is IParent; otherwise the result is null.
    /// </summary>
    public static IParent? FindRoot(this IHierarchic node)
    {
        var hasParent = node as IHasParent;
        if (hasParent is not null)
        {
            // Find the root parent (last in the chain)
            var ancestors = hasParent.FindAncestors();
            if (ancestors.Count > 0)
            {
                // FindAncestors lists nearest first and skips non-IParent ancestors, so the last
                // entry is the topmost IParent on the chain.
                return ancestors.Last();
            }

            // No parents, so either the root or a root-only object without children
            return hasParent as IParent;
        }

        // there are no parents
        return node as IParent;
    }

    public static TRoot? FindRoot<TRoot>(this IHierarchic node)
        where TRoot : class => FindRoot(node) as TRoot;

    #endregion

    #region FindAncestors

    public static IReadOnlyArray<IParent> FindAncestors(this IHasParent child) => FindAncestors<IParent>(child);

    public static IReadOnlyArray<T> FindAncestors<T>(this IHasParent? child) where T : class => FindAncestors<T>(child, _ => true);

    public static IReadOnlyArray<IParent> FindAncestors(this IHasParent child, [InstantHandle] Func<IParent, bool> predicate) => FindAncestors<IParent>(child, predicate);

    /// <summary>
    /// Starts at the child's parent, so the child itself is never included. Parents that are not T
    /// or fail the predicate are skipped, but the walk continues past them. It ends at a parent
    /// that is not IHasParent or whose Parent is null.
    /// </summary>
    public static IReadOnlyArray<T> FindAncestors<T>(this IHasParent? child, [InstantHandle] Func<T, bool> predicate)
        where T : class
    {
        var ancestors = new List<T>();

        var parent = child?.Parent;
        while (parent is not null)
        {
            if (parent is T typedParent && predicate(typedParent))
            {
                ancestors.Add(typedParent);
            }

            parent = (parent as IHasParent)?.Parent;
        }

        return ancestors.AsReadOnlyArray();
    }

    #endregion

    #region FindChildren

    public static IReadOnlyArray<IChild> FindChildren(this IHasChildren node) => FindChildren<IChild>(node);

    public static IReadOnlyArray<T> FindChildren<T>(this IHasChildren? node) where T : class => FindChildren<T>(node, _ => true);

    public static IReadOnlyArray<IChild> FindChildren(this IHasChildren node, [InstantHandle] Func<IChild, bool> predicate) => FindChildren<IChild>(node, predicate);

    public static IReadOnlyArray<T> FindChildren<T>(this IHasChildren? node, [InstantHandle] Func<T, bool> predicate) where T : class => FindChildren(node, predicate, int.MaxValue);

    /// <summary>
    /// Collects direct children that are T and pass the predicate, in Children order, and stops
    /// once limit matches are found. A null node, a HasChildren that is not true, or a limit of 0
    /// gives an empty result. The public overloads pass int.MaxValue.
    /// </summary>
    private static IReadOnlyArray<T> FindChildren<T>(this IHasChildren? node, [InstantHandle] Func<T, bool> predicate, int limit)
        where T : class
    {
        if (node?.HasChildren is not true || limit == 0)
        {
            return ReadOnlyArray<T>.Empty;
        }

        var limitCount = limit;
        var children = new List<T>();
        foreach (var child in node.Children.ToReadOnly())
        {
            if (child is T typedChild && predicate(typedChild))
            {
                children.Add(typedChild);
                limitCount--;

                if (limitCount == 0)
                {
                    break;
                }
            }
        }

        return new ReadOnlyArray<T>(children, true);
    }

    #endregion

    #region FindDescendants

    public static IReadOnlyArray<IChild> FindDescendants(this IHasChildren node) => FindDescendants<IChild>(node);

    public static IReadOnlyArray<T> FindDescendants<T>(this IHasChildren? node) where T : class => FindDescendants<T>(node, _ => true);

    public static IReadOnlyArray<IChild> FindDescendants(this IHasChildren node, [InstantHandle] Func<IChild, bool> predicate) => FindDescendants<IChild>(node, predicate);

    public static IReadOnlyArray<T> FindDescendants<T>(this IHasChildren? node, [InstantHandle] Func<T, bool> predicate) where T : class => FindDescendants(node, predicate, int.MaxValue);

    /// <summary>
    /// The result holds all matching direct children first. Then, for each child in order, it holds
    /// that child's own descendants, so each subtree is listed level by level before the next
    /// sibling's subtree. Children use up the limit first, and whatever is left goes to the
    /// subtrees. Example: with limit 3 and two matching children, 1 is left for the deeper search.
    /// </summary>
    private static IReadOnlyArray<T> FindDescendants<T>(this IHasChildren? node, [InstantHandle] Func<T, bool> predicate, int limit)
        where T : class
    {
        if (node?.HasChildren is not true || limit == 0)
        {
            return ReadOnlyArray<T>.Empty;
        }

        var limitCount = limit;
        var children = node.FindChildren(predicate, limitCount);
        limitCount -= children.Count; // remaining
        if (limitCount == 0)
        {
            return children;
        }

        var descendants = FindDescendantsOfChildren(node, predicate, limitCount);

        return new CompositeReadOnlyArray<T>(new[] { children, descendants }, true);
    }

    /// <summary>
    /// Uses a limit of 1, so a matching direct child wins over any deeper match. A null predicate
    /// accepts the first T found, and no match gives null.
    /// </summary>
    public static T? FindFirstDescendant<T>(this IHasChildren node, [InstantHandle] Func<T, bool>? predicate = null)
        where T : class
        => node.FindDescendants(predicate ?? (t => true), 1).FirstOrDefault();

    #endregion

    /// <summary>
    /// Checks only the child's Parent reference, not the parent's Children collection.
    /// </summary>
    public static bool HasChild(this IHasChildren parent, object? child) => ReferenceEquals((child as IHasParent)?.Parent, parent);

    public static bool HasDescendant(this IHasChildren parent, object? descendant) => descendant is IHasParent hasParent && hasParent.HasAncestor(parent);

    /// <summary>
    /// The lambda binds to the IParent overload, so only IParent ancestors are compared by
    /// reference.
    /// </summary>
    public static bool HasAncestor(this IHasParent? child, object? ancestor)
        => child is not null && child.FindAncestors(a => ReferenceEquals(a, ancestor)).Any();

    public static bool HasAncestorOfType<T>(this IHasParent? child)
        => child is not null && child.FindAncestors(a => a is T).Any();

    /// <summary>
    /// Counts the nodes shown beneath an expanded node: its ChildCount plus the same count for each
    /// child, with a collapsed node counting 0. Every child must cast to ITreeNode, or Cast throws.
    /// Example: an expanded node whose two children are one expanded node with three leaves and one
    /// collapsed node gives 2 + 3 + 0 = 5.
    /// </summary>
    public static int GetVisibleDescendantCount(this ITreeNode parent)
    {
        if (!parent.IsExpanded)
        {
            return 0;
        }

        var childrenCount = parent.Children.Cast<ITreeNode>().Select(GetVisibleDescendantCount).DefaultIfEmpty(0).Sum();
        return parent.ChildCount + childrenCount;
    }

    private static IReadOnlyArray<TRelation> FindRelationsInternal<TRelation>(this object? node, RelationScope scope, [InstantHandle] Func<TRelation, bool>? predicate)
        where TRelation : class
    {
        if (node is null)
        {   // safeguard, extension method allows for null
            return ReadOnlyArray<TRelation>.Empty;
        }

        predicate ??= _ => true;
        var relations = new List<IReadOnlyArray<TRelation>>();

        var hasParent = node as IHasParent;
        var hasChildren = node as IHasChildren;
        var nodeInRelation = node as TRelation;
        // A scope that shares bits with Extended is expected to be exactly All; any other such
        // combination is what is passed to Guard.IsFalse.
        var isExtendedButNotAll = (scope & RelationScope.Extended) != 0 && scope != RelationScope.All;
        Guard.IsFalse(isExtendedButNotAll);

        if (scope == RelationScope.All)
        {   // this has to be done very carefully as it can easily become an O(n!) operation
            // to prevent this, each node can ONLY be visited once
            IHasChildren? nodeToVisit = hasChildren;
            if (hasParent is not null)
            {   // root might have the only child
                // Starting from the root, one descent reaches every node of the tree once. If the
                // root is not IHasChildren, the search falls back to the node itself.
                nodeToVisit = hasParent.FindRoot() as IHasChildren ?? nodeToVisit;
            }

            if (nodeToVisit is null)
            {
                return ReadOnlyArray<TRelation>.Empty;
            }

            // The starting node is added before its descendants, because FindDescendants never
            // includes the node it starts from.
            if (nodeToVisit is TRelation typedNode && predicate(typedNode))
            {
                relations.Add(typedNode.AsReadOnlyArrayOf());
            }

            relations.Add(nodeToVisit.FindDescendants(predicate));
            return new CompositeReadOnlyArray<TRelation>(relations.ToArray(), true);
        }

        // Scopes other than All are appended in a fixed order: current, children, descendants,
        // siblings, parent, ancestors, root.
        if ((scope & RelationScope.Current) != 0 && nodeInRelation is not null && predicate(nodeInRelation))
        {
            relations.Add(nodeInRelation.AsReadOnlyArrayOf());
        }

        if ((scope & RelationScope.Children) != 0 && hasChildren is not null)
        {
            relations.Add(hasChildren.FindChildren(predicate));
        }

        if ((scope & RelationScope.Descendants) != 0 && hasChildren is not null)
        {
            // Descendants here excludes direct children, so Children together with Descendants
            // lists each node once.
            relations.Add(FindDescendantsOfChildren(hasChildren, predicate, int.MaxValue));
        }

        if ((scope & RelationScope.Siblings) != 0 && hasParent?.Parent is IHasChildren parentNode)
        {
            // Siblings are the parent's children minus this node, compared by reference.
            relations.Add(parentNode.FindChildren<TRelation>(s => !ReferenceEquals(s, node) && predicate(s)));
        }

        if ((scope & RelationScope.Parent) != 0 && hasParent is not null)
        {
            if (hasParent.Parent is TRelation parent && predicate(parent))
            {
                relations.Add(parent.AsReadOnlyArrayOf());
            }
        }

        if ((scope & RelationScope.Ancestors) != 0 && hasParent is not null)
        {
            // Ancestors start at the grandparent, so the Parent scope's entry is not repeated.
            var parent = hasParent.Parent as IHasParent;
            if (parent is not null)
            {
                relations.Add(parent.FindAncestors(predicate));
            }
        }

        if ((scope & RelationScope.Root) != 0 && hasParent is not null)
        {
            if (hasParent.FindRoot() is TRelation root)
            {
                // might have already found the root either by being a node, or by being a relation of a node
                var lastAncestorOrder = relations.LastOrDefault();
                // Only the last element of the most recently appended group is compared with the
                // root. That is where the root lands when it ends the Ancestors group or is the
                // node added as Current or Parent.
                var lastAncestor = lastAncestorOrder is not null ? lastAncestorOrder.LastOrDefault() : null;
                if (!ReferenceEquals(lastAncestor, root) && predicate(root))
                {
                    relations.Add(root.AsReadOnlyArrayOf());
                }
            }
        }

        return new CompositeReadOnlyArray<TRelation>(relations.ToArray(), true);
    }

    // FindDescendants of children
    private static IReadOnlyArray<T> FindDescendantsOfChildren<T>(this IHasChildren? node, [InstantHandle] Func<T, bool> predicate, int limit)
        where T : class
    {
        if (node is null)
        {
            return ReadOnlyArray<T>.Empty;
        }

        var children = node.Children.ToReadOnly();
        var limitCount = limit;
        // Slots are prefilled with Empty, so a child that is not IHasChildren, or any child after
        // the limit is reached, keeps a placeholder, and the composite has one slot per child in
        // order.
        var descendants = new IReadOnlyArray<T>[children.Count];
        for (var i = 0; i < descendants.Length; i++)
        {
            descendants[i] = ReadOnlyArray<T>.Empty;
        }

        for (var i = 0; i < children.Count; i++)
        {
            if (children[i] is IHasChildren node2)
            {
                // we use children of T so each child can have it's own forloop in it's stack, but will stop the loop after limit is reached
                var child = node2.FindDescendants(predicate, limitCount);
                // Each subtree takes its matches out of the shared remaining count, and later
                // siblings get only what is left.
                limitCount -= child.Count; // remaining
                descendants[i] = child;
                if (limitCount == 0)
                {
                    break;
                }
            }
        }

        return new CompositeReadOnlyArray<T>(descendants, true);
    }
}
