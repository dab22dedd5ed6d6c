using System.ComponentModel;
using System.Collections.Specialized;

namespace OblaRo.Collections;

/// <summary>
/// Raised when an object's items change.
/// </summary>
public interface INotifyItems : INotify, INotifyCollectionChanged
{
   /// <summary>
   /// Occurs after items are added to the collection.
   /// </summary>
   event EventHandler<ItemsEventArgs> ItemsAdded;

   /// <summary>
   /// Occurs after items from the collection are removed.
   /// </summary>
   event EventHandler<ItemsEventArgs> ItemsRemoved;

   /// <summary>
   /// Occurs before the items in the collection change.
   /// </summary>
   /// <remarks>
   /// <para>
   /// Since this event is always raised before ones required by
   /// <see cref="INotifyCollectionChanged"/>, boths could be used to accomplish the
   /// same goal. When combining these two notifications into one the distinction is
   /// blurred. This interface keeps these events separate.
   /// </para>
   /// <para>
   /// This interface is useful when you want to know about the change before it 
   /// happens.
   /// </para>
   /// </remarks>
   event EventHandler<CollectionChangeEventArgs> ItemsChanging;

   /// <summary>
   /// Occurs after the items in the collection change.
   /// </summary>
   event EventHandler<CollectionChangeEventArgs> ItemsChanged;
}

/// <summary>
/// Raised when an object's items change, providing a strongly typed interface that can
/// be used instead of the non-typed one.
/// </summary>
/// <typeparam name="T">Item type.</typeparam>
public interface INotifyItems<T> : INotifyItems
{
   /// <summary>
   /// Occurs after items are added to the collection.
   /// </summary>
   event EventHandler<ItemsEventArgs<T>> ItemsAdded;

   /// <summary>
   /// Occurs after items from the collection are removed.
   /// </summary>
   event EventHandler<ItemsEventArgs<T>> ItemsRemoved;

   /// <summary>
   /// Occurs before items in the collection change.
   /// </summary>
   /// <remarks>
   /// <para>
   /// Since this event is always raised before ones required by
   /// <see cref="INotifyCollectionChanged"/>, boths could be used to accomplish the
   /// same goal. When combining these two notifications into one the distinction is
   /// blurred. This interface keeps these events separate.
   /// </para>
   /// <para>
   /// This interface is useful when you want to know about the change before it 
   /// happens.
   /// </para>
   /// </remarks>
   event EventHandler<CollectionChangeEventArgs<T>> ItemsChanging;

   /// <summary>
   /// Occurs after items in the collection change.
   /// </summary>
   event EventHandler<CollectionChangeEventArgs<T>> ItemsChanged;
}
