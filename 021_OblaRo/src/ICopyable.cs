namespace OblaRo;

/// <summary>
/// An object that can copy its state to another of its kind and clone itself.
/// </summary>
public interface ICopyable<T> : ICanCopyTo<T>, ICanClone<T>
{
}
