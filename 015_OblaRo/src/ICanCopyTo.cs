namespace OblaRo;

/// <summary>
/// Supplies the ability to give up data to a destination object.
/// </summary>
/// <typeparam name="T"> The destination object type. </typeparam>
public interface ICanCopyTo<in T>
{
    /// <summary>
    /// Copies data from this object to the destination.
    /// </summary>
    /// <param name="destination"> The object that needs data placed in it. </param>
    /// <param name="deepCopy"> If <see langword="true"/> the destination is guaranteed
    /// to be unique and free of input events and data bindings.
    /// Otherwise, the destination may or may not be new, and share event subscriptions
    /// and data bindings with incoming destinations. </param>
    void CopyTo(T destination, bool deepCopy = false);
}
