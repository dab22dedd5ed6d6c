using OblaRo.Collections;

namespace OblaRo;

/// <summary>
/// Represents an object that can have, and is contained by, other child objects.
/// </summary>
/// <typeparam name="TDescendant"> The type of descendant that is managed in the
/// <see cref="IParent.Children"/> collection. </typeparam>
public interface IAncestor<out TDescendant>
    : IAncestor, IParent<TDescendant>
        where TDescendant : IChild
{
    /// <summary>
    /// Gets child objects contained and owned by this parent at any level.
    /// </summary>
    /// <remarks> These child objects are all descendants of the current instance, indirect
    /// or direct. </remarks>
    IReadOnlyArray<TDescendant> Descendants { get; }
}

/// <summary>
/// Represents an object that has descendants at any level, whatever their type.
/// </summary>
public interface IAncestor
    : IParent, IHasDescendants
{
}
