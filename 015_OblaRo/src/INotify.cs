using System.ComponentModel;

using OblaRo.Utils;

namespace OblaRo;

/// <summary>
/// An object that raises property change notifications which can be synchronized
/// or suspended.
/// </summary>
public interface INotify : INotifyPropertyChanged
{
   /// <summary>
   /// Begins a scope within which notifications are raised synchronously.
   /// </summary>
   /// <param name="propagate">Whether the scope also applies to related objects.</param>
   /// <returns>The scope, which ends when disposed.</returns>
   NotifySynchronizationScope BeginNotifySynchronizationScope(bool propagate = false);

   /// <summary>
   /// Begins a scope within which notifications are suspended.
   /// </summary>
   /// <param name="propagate">Whether the scope also applies to related objects.</param>
   /// <returns>The scope, which ends when disposed.</returns>
   NotifySuspensionScope BeginNotifySuspensionScope(bool propagate = false);
}
