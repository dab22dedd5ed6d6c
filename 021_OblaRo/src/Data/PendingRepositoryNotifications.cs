/*
 * Wraps an optional notifier so Send can always be awaited; with no notifier, Send returns an
 * already-completed task.
 */
using System.Threading.Tasks;
using OblaRo.Data;

namespace OblaRo.Data;

public class PendingRepositoryNotifications
{
    private readonly RecordChangeNotifier _rcn;

    public PendingRepositoryNotifications(RecordChangeNotifier rcn)
    {
        _rcn = rcn;
    }

    public Task Send()
    {
        return _rcn?.Notify() ?? Task.CompletedTask;
    }

    /// <summary>
    /// Shared instance built with no notifier, so its Send has nothing to notify.
    /// </summary>
    public static PendingRepositoryNotifications Empty { get; } = new(null);
}
