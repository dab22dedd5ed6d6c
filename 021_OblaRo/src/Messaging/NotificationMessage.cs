/*
 * A user-facing notification text that expires after a delay, or earlier through Expire, raising
 * Expired when its state moves to Expired. A small state holder tracks NotExpired, Expiring and
 * Expired, so the timer and the manual path go through one shared transition.
 */
using OblaRo.Utils;

namespace OblaRo.Messaging;

public class NotificationMessage : ObservableMessage
{
    public const int DefaultNotificationDurationMilliseconds = 2500;

    public event EventHandler? Expired;

    private readonly StateHolder<ExpireState> _state = new(ExpireState.NotExpired);
    private string _message = string.Empty;

    public NotificationMessage(string message, int durationMilliseconds = DefaultNotificationDurationMilliseconds)
    {
        Message = message;
        // A zero or negative duration starts no timer, so the message then expires only through
        // Expire.
        if (durationMilliseconds <= 0)
        {
            return;
        }
        // Fire-and-forget delay. Exceptions thrown by Expired handlers are passed to Log.Handle
        // instead of being lost in the task.
        _ = Task.Delay(durationMilliseconds).ContinueWith(t => { try { OnExpired(); ; } catch (Exception ex) { Log.Handle(ex); } });
    }

    public void Expire()
    {
        if (_state.TrySetIfNot(ExpireState.Expiring, ExpireState.Expired, ExpireState.Expiring))
        {
            OnExpired();
        }
    }

    private void OnExpired()
    {
        if (!_state.TrySet(ExpireState.Expired))
        {
            return;
        }
        Expired?.Invoke(this, EventArgs.Empty);
    }

    public bool IsExpired => _state.Current == ExpireState.Expired;

    /// <summary>
    /// Whether the message tells of an error; screen readers announce such messages first.
    /// </summary>
    public bool IsError { get; init; }

    public string Message
    {
        get => _message;
        set => Notifier.SetProperty(ref _message, value);
    }

    private enum ExpireState
    {
        NotExpired = 0,
        Expiring   = 1,
        Expired    = 2
    }
}
