using System.Collections.Specialized;

namespace OblaRo.Collections.Specialized;

/// <summary>
/// A list that can be watched but not changed through this interface.
/// </summary>
public interface IReadOnlyObservableList : IHasReadOnly, INotify, INotifyCollectionChanged
{
}

/// <summary>
/// A list that can be watched but not changed through this interface, with strongly typed items.
/// </summary>
/// <typeparam name="T">Item type.</typeparam>
public interface IReadOnlyObservableList<out T> : IReadOnlyObservableList, IReadOnlyIndexedList<T>
{
}
