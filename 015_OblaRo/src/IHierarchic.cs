namespace OblaRo;

/// <summary>
/// Provides the ability to identity an object that belongs to a tree-like
/// hierarchy.
/// </summary>
public interface IHierarchic
{
    /// <summary>
    /// True if this object has a parent. Otherwise, false.
    /// </summary>
    bool HasParent { get; }

    /// <summary>
    /// True if this object owns other objects. Otherwise, false.
    /// </summary>
    bool HasChildren { get; }
}
