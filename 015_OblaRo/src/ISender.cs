using System.ComponentModel;

namespace OblaRo;

/// <summary>
/// An object that exposes its property change handlers.
/// </summary>
public interface ISender : INotify
{
   /// <summary>
   /// The handlers subscribed to property changes.
   /// </summary>
   new PropertyChangedEventHandler PropertyChanged { get; }

   /// <summary>
   /// Whether notifications are currently raised synchronously.
   /// </summary>
   bool IsNotifyingSynchronously { get; }
}
