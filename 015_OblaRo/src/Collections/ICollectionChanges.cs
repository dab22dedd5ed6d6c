namespace OblaRo.Collections;

/// <summary>
/// A set of changes made to a collection.
/// </summary>
public interface ICollectionChanges : IEnumerable<ItemChange>
{
   /// <summary>
   /// The number of changes.
   /// </summary>
   int Count { get; }

   /// <summary>
   /// All changes.
   /// </summary>
   IReadOnlyArray<ItemChange> Changes { get; }

   /// <summary>
   /// Items that were added.
   /// </summary>
   IReadOnlyArray Added { get; }

   /// <summary>
   /// Items that were removed.
   /// </summary>
   IReadOnlyArray Removed { get; }

   /// <summary>
   /// Items whose index changed.
   /// </summary>
   IReadOnlyArray IndexChanged { get; }
}

/// <summary>
/// A set of changes made to a collection, with strongly typed items.
/// </summary>
/// <typeparam name="T">Item type.</typeparam>
public interface ICollectionChanges<out T> : ICollectionChanges
{
   /// <summary>
   /// Items that were added.
   /// </summary>
   new IReadOnlyArray<T> Added { get; }

   /// <summary>
   /// Items that were removed.
   /// </summary>
   new IReadOnlyArray<T> Removed { get; }

   /// <summary>
   /// Items whose index changed.
   /// </summary>
   new IReadOnlyArray<T> IndexChanged { get; }
}
