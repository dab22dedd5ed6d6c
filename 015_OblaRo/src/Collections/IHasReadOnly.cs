namespace OblaRo.Collections;

/// <summary>
/// An object that provides a read-only view of its items.
/// </summary>
public interface IHasReadOnly
{
   /// <summary>
   /// A read-only view of the items.
   /// </summary>
   IReadOnlyArray ReadOnly { get; }
}

/// <summary>
/// An object that provides a strongly typed read-only view of its items.
/// </summary>
/// <typeparam name="T">Item type.</typeparam>
public interface IHasReadOnly<out T> : IHasReadOnly
{
   /// <summary>
   /// A read-only view of the items.
   /// </summary>
   new IReadOnlyArray<T> ReadOnly { get; }
}
