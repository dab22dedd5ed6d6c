namespace OblaRo;

/// <summary>
/// Represents an object that may have an owner instance.
/// </summary>
public interface IHasOwner
{
    /// <summary>
    /// Gets the owner of this instance.
    /// </summary>
    object? Owner { get; }
}

/// <summary>
/// Represents an object that may have an owner instance.
/// </summary>
/// <typeparam name="TOwner">The type of owner.</typeparam>
public interface IHasOwner<out TOwner>
    : IHasOwner
        where TOwner : class
{
    /// <summary>
    /// Gets the owner of this instance.
    /// </summary>
    new TOwner? Owner { get; }
}
