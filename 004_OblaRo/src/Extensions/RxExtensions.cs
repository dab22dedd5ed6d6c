/*
 * Delivers a source's values on a scheduler while dropping any that are superseded before
 * delivery. Each notification, including completion or error via Materialize, overwrites one
 * shared pending slot under a lock. Only the first arrival while idle schedules a drain. The drain
 * delivers the latest value and reschedules itself while newer ones keep arriving.
 */
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Reactive.Concurrency;
using System.Reactive;
using OblaRo.Graphics.Interaction;

namespace OblaRo.Extensions;

public static class RxExtensions
{
    public static IObservable<T> ObserveLatestOn<T>(this IObservable<T> source, IScheduler scheduler)
    {
        return Observable.Create<T>(observer =>
        {
            // Holds only the newest undelivered notification; a later arrival overwrites an
            // earlier one, so with 1, 2, 3 arriving before the drain runs, only 3 is delivered.
            Notification<T> outsideNotification = null;

            var gate = new object();
            var active = false;
            var cancelable = new MultipleAssignmentDisposable();
            var sourceSubscription = source.Materialize().Subscribe(thisNotification =>
            {
                bool wasNotAlreadyActive;

                lock (gate)
                {
                    // When a drain is already scheduled or running, this notification is only
                    // stored, and that drain picks it up.
                    wasNotAlreadyActive = !active;

                    active = true;
                    outsideNotification = thisNotification;
                }

                if (wasNotAlreadyActive)
                {
                    cancelable.Disposable = scheduler.Schedule(self =>
                    {
                        Notification<T> localNotification = null;
                        var hasPendingNotification = false;

                        lock (gate)
                        {
                            localNotification = outsideNotification;

                            outsideNotification = null;
                        }
                        // Delivered outside the lock so observer code cannot block producers or
                        // deadlock on the gate.
                        localNotification.Accept(observer);

                        lock (gate)
                        {
                            // Checks for a notification that arrived during delivery; if there is
                            // none, the drain goes idle and the next arrival schedules a new one.
                            if (outsideNotification != null)
                            {
                                hasPendingNotification = active = true;
                            }
                            else
                            {
                                hasPendingNotification = active = false;
                            }
                        }
                        if (hasPendingNotification)
                        {
                            self();
                        }
                    });
                }
            });

            // Disposing stops the source subscription and the scheduled drain.
            return new CompositeDisposable(sourceSubscription, cancelable);
        });
    }
}
