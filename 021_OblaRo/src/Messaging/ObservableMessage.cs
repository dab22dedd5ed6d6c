/*
 * Message that raises PropertyChanged through an AsyncNotifier built around itself. The explicit
 * ISender members expose the event and the notifier's synchronous flag.
 */
using System.ComponentModel;

using OblaRo.Utils;

namespace OblaRo.Messaging;

public class ObservableMessage : Message, INotify, ISender
{
    public event PropertyChangedEventHandler? PropertyChanged;

    public ObservableMessage()
    {
        Notifier = new AsyncNotifier(this);
    }

    public NotifySuspensionScope BeginNotifySuspensionScope(bool propagate = false) => Notifier.BeginSuspensionScope();

    public NotifySynchronizationScope BeginNotifySynchronizationScope(bool propagate = false) => Notifier.BeginSynchronizationScope();

    protected AsyncNotifier Notifier { get; }

    PropertyChangedEventHandler? ISender.PropertyChanged => PropertyChanged;

    bool ISender.IsNotifyingSynchronously => Notifier.IsNotifyingSynchronously;
}
