namespace OblaRo;

/// <summary>
/// A <see cref="ConstructibleBase{TSelf}"/> with a parameterless constructor, which makes its
/// empty instances.
/// </summary>
/// <typeparam name="TSelf">The derived type.</typeparam>
public abstract class ConstructibleObject<TSelf> : ConstructibleBase<TSelf>
    where TSelf : ConstructibleObject<TSelf>, new()
{
    public override TSelf CloneEmpty() => new();
}
