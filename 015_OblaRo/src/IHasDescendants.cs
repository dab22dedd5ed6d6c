using OblaRo.Collections;
using System;

namespace OblaRo;

/// <summary>
/// Represents an object that can have child objects at any level.
/// </summary>
public interface IHasDescendants
    : IHasChildren
{
    /// <summary>
    /// Gets raised when the descendant collection is changed. The descendants changed
    /// are all objects owned directly or indirectly the parent on which the event occured.
    /// </summary>
    event EventHandler<CollectionChangeEventArgs?> DescendantCollectionChanged;

    /// <summary>
    /// Gets child objects contained and owned by this parent at any level.
    /// </summary>
    /// <remarks> These child objects are all descendants of the current instance, indirect
    /// or direct. </remarks>
    IReadOnlyArray<IChild> Descendants { get; }


}
