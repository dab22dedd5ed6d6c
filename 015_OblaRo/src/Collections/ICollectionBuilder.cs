namespace OblaRo.Collections;

/// <summary>
/// A mutable list that builds a read-only collection.
/// </summary>
/// <typeparam name="T">Item type.</typeparam>
public interface ICollectionBuilder<T> : IList<T>
{
   /// <summary>
   /// Produces a read-only collection of the built items.
   /// </summary>
   /// <param name="changes">The changes made while building.</param>
   /// <returns>The read-only collection.</returns>
   IReadOnlyArray<T> ToReadOnly(out CollectionChanges<T> changes);
}
