using System.Threading.Tasks;

namespace OblaRo;

/// <summary>
/// Represents an object that can be cloned.
/// </summary>
public interface ICanClone
{
    /// <summary>
    /// When deepCopy is false, how far the copy is shared is left to the implementer.
    /// </summary>
    object Clone(bool deepCopy = false);
}

/// <summary>
/// Represents an object that can be cloned via a threading task.
/// </summary>
/// <typeparam name="T">The type of object that is cloned.</typeparam>
public interface ICanCloneAsync<T>
{
    /// <summary>
    /// The copy is produced asynchronously, and the caller awaits the task to get it.
    /// </summary>
    Task<T> Clone(bool deepCopy = false);
}

/// <summary>
/// Represents an object that can be cloned.
/// </summary>
/// <typeparam name="T">The type of object that is created.</typeparam>
public interface ICanClone<out T>
    : ICanClone
{
    /// <summary>
    /// This hides the untyped Clone so callers get a T. Both overloads should return the same copy.
    /// </summary>
    new T Clone(bool deepCopy = false);
}
