using OblaRo.Collections;
using System;

namespace OblaRo;

/// <summary>
/// Represents an object that can have child objects.
/// </summary>
public interface IHasChildren
    : IHierarchic
{
    /// <summary>
    /// Gets raised when the children collection is changed. The children changed are
    /// the direct children of the parent on which the signaling occured.
    /// </summary>
    event EventHandler<CollectionChangeEventArgs?> ChildCollectionChanged;

    /// <summary>
    /// Gets the number of children belonging to this parent.
    /// </summary>
    int ChildCount { get; }

    /// <summary>
    /// Gets the direct child objects of this object.
    /// Modifying this list directly is not supported and it may be read-only.
    /// </summary>
    IReadOnlyArray<IChild> Children { get; }
}
