namespace OblaRo.Collections.Specialized;

/// <summary>
/// A list that reports its changes, for when the item type is not known.
/// </summary>
public interface IObservableList : IIndexedList, IReadOnlyObservableList, INotifyItems
{
}

/// <summary>
/// A list that reports its changes, with strongly typed items.
/// </summary>
/// <typeparam name="T">Item type.</typeparam>
public interface IObservableList<T> : IIndexedList<T>, IReadOnlyObservableList<T>, INotifyItems<T>
{
   /// <summary>
   /// Redeclared, since the editable and the read-only list interfaces both have one.
   /// </summary>
   new int Count { get; }

   /// <summary>
   /// Redeclared, since the editable and the read-only list interfaces both have one.
   /// </summary>
   new T this[int index] { get; set; }

   /// <summary>
   /// Redeclared, since the editable and the read-only list interfaces both have one.
   /// </summary>
   new object SyncRoot { get; }
}
