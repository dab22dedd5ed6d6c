using System.Collections;

namespace OblaRo.Collections;

/// <summary>
/// Provides a read-only view of an ordered collection of items where membership can
/// change dynamically.
/// </summary>
/// <remarks>
///   <para>
///     The collection may be mutable from the perspective of the producer, while
///     consumers observe a stable, read-only view of its current state. This makes
///     this interface suitable for scenarios where internal construction state
///     evolves over time (e.g., via notifications), but clients require controlled
///     access and indexing semantics.
///   </para>
/// </remarks>
public interface IReadOnlyIndexedList : ICollection, IHasReadOnly, INotify, ICanBeEmpty
{
   /// <summary>
   /// Returns the index position of an item in this collection.
   /// </summary>
   /// <param name="value">The item whose index to find.</param>
   /// <returns>The index of the specified item.</returns>
   int IndexOf(Object value);
}

/// <summary>
/// Provides a read-only view of an ordered collection of items where membership can
/// change dynamically.
/// </summary>
/// <typeparam name="T">Item type.</typeparam>
/// <remarks>
///   <para>
///     The collection may be mutable from the perspective of the producer, while
///     consumers observe a stable, read-only view of its current state. This makes
///     this interface suitable for scenarios where internal construction state
///     evolves over time (e.g., via notifications), but clients require controlled
///     access and indexing semantics.
///   </para>
/// </remarks>
public interface IReadOnlyIndexedList<out T> : IHasReadOnly<T>, INotify, ICanBeEmpty,
   IReadOnlyList<T>
{
   //----------------------------------------------------------
   // Properties
   //

   /// <summary>
   /// An object used to sync access to this collection.
   /// </summary>
   object SyncRoot { get; }

   //----------------------------------------------------------
   // Publics
   //

   /// <summary>
   /// Copies this collection's elements to an array.
   /// </summary>
   /// <param name="array">The destination array.</param>
   /// <param name="index">
   ///   The index of the destination array at which copying starts.
   /// </param>
   void CopyTo(Array array, int index);

   /// <summary>
   /// Returns the position of an item in this list.
   /// </summary>
   /// <param name="value">The item to find.</param>
   /// <returns>
   /// The item's index in this list, or -1 if the list doesn't contain it.
   /// </returns>
   int IndexOf(Object value);
}
