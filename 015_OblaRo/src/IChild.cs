namespace OblaRo;

/// <summary>
/// Represents an object that is contained by another.
/// </summary>
/// <typeparam name="TParent">The type of parent of this child.</typeparam>
public interface IChild<TParent>
    : IChild, IHasParent
        where TParent : class, IParent
{
    /// <summary>
    /// Gets or sets the parent.
    /// </summary>
    new TParent? Parent { get; set; }
}

/// <summary>
/// Represents an object that is contained by another, whatever the parent's type.
/// </summary>
public interface IChild
    : IHasParent
{
}
