using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Immutable;
using System.Diagnostics.Contracts;

using OblaRo.Models;

namespace OblaRo.Collections;

/// <summary>
/// A read-only, non-generic collection with a fixed size.
/// </summary>
public interface IReadOnlyArray : IEnumerable, ICanBeEmpty
{
   /// <summary>
   /// Copies the elements of this instance to an array, starting at the specified
   /// array index.
   /// </summary>
   /// <param name="array">The one-dimensional array that is the destination of the elements copied from this collection. The array must have zero-based indexing.</param>
   /// <param name="index">The zero-based index in <paramref name="array"/> at which copying begins.</param>
   /// <exception cref="ArgumentNullException"><paramref name="array"/> is <see langword="null"/>.</exception>
   /// <exception cref="ArgumentOutOfRangeException"><paramref name="index"/> is less than zero.</exception>
   /// <exception cref="ArgumentException"><paramref name="index"/> is equal to or greater than the length of <paramref name="array"/>.</exception>
   /// <exception cref="RankException"><paramref name="array"/> is multidimensional.</exception>
   /// <exception cref="InvalidCastException">The type of items in this collection cannot be cast automatically to the type of the destination <paramref name="array"/>.</exception>
   void CopyTo(Array array, int index);

   /// <summary>
   /// Gets the number of elements that are contained in this collection.
   /// </summary>
   int Count { get; }

   /// <summary>
   /// Gets an object that can be used to synchronize access to this collection.
   /// </summary>
   object SyncRoot { get; }
}

/// <summary>
/// A read-only, generic collection with a fixed size.
/// </summary>
/// <typeparam name="T">The type of elements in this collection.</typeparam>
/// <remarks>
///   <para>
///     This interface defines a read-only view into an underlying collection that
///     may be mutable from the perspective of the producer. This interface is ideal
///     when the producer maintains internal construction state that changes over time,
///     but consumers require a snapshot-style view of the data.
///   </para>
/// </remarks>
[System.Runtime.CompilerServices.CollectionBuilder(typeof(ReadOnlyArray), nameof(ReadOnlyArray.AsReadOnlyArray))]
public interface IReadOnlyArray<out T> : IReadOnlyArray,
   IReadOnlyList<T>
{
   /// <summary>
   /// Gets the element at the first position in the collection.
   /// </summary>
   T? FirstOrDefault();

   /// <summary>
   /// Gets the element at the last position in the collection.
   /// </summary>
   T? LastOrDefault();

   /// <summary>
   /// Gets the number of elements that are contained in this collection.
   /// </summary>
   new int Count { get; }
}
