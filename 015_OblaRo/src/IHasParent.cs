namespace OblaRo;

/// <summary>
/// Represents an object that has a parent, and is a member of the parent's children.
/// </summary>
public interface IHasParent
    : IHierarchic
{
    /// <summary>
    /// Gets the parent.
    /// </summary>
    IParent? Parent { get; }
}
