namespace OblaRo.Messaging;

public static class MessengerExtensions
{
    /// <summary>
    /// Sends synchronously and returns the message so the caller can Expire it or watch Expired. A
    /// null duration uses the message's default.
    /// </summary>
    public static NotificationMessage Notify(this IMessenger messenger, string message, int? durationMilliseconds = null)
    {
        var notifyMessage = durationMilliseconds.HasValue ? new NotificationMessage(message, durationMilliseconds.Value) : new NotificationMessage(message);
        messenger.Send(notifyMessage);
        return notifyMessage;
    }

    /// <summary>
    /// Registers only when the recipient has no handler yet for this message type. Returns false if
    /// one exists or if Register throws InvalidOperationException.
    /// </summary>
    public static bool TryRegister<TMessage>(this IMessenger messenger, object recipient, Action<object, TMessage> handler) where TMessage : Message
    {
        try
        {
            // The check and the registration are separate calls, so a registration made in between
            // surfaces as the caught exception.
            if (!messenger.IsRegistered<TMessage>(recipient))
            {
                messenger.Register(recipient, handler);
                return true;
            }
        }
        catch (InvalidOperationException) { }   // Thrown when handler is already registered - must be caused by a bug in the Messenger semantics
        return false;
    }
    /// <summary>
    /// Same as above, per channel: a registration on a different channel does not count as
    /// existing.
    /// </summary>
    public static bool TryRegister<TMessage, TChannel>(this IMessenger messenger, object recipient, TChannel channel, Action<object, TMessage> handler) where TMessage : Message where TChannel : IEquatable<TChannel>
    {
        try
        {
            if (!messenger.IsRegistered<TMessage, TChannel>(recipient, channel))
            {
                messenger.Register(recipient, channel, handler);
                return true;
            }
        }
        catch (InvalidOperationException) { }   // Thrown when handler is already registered - must be caused by a bug in the Messenger semantics
        return false;
    }

    /// <summary>
    /// Async-handler form. The handler's task becomes a reply that SendAsync awaits.
    /// </summary>
    public static bool TryRegister<TMessage>(this IMessenger messenger, object recipient, Func<object, TMessage, CancellationToken, Task> asyncHandler) where TMessage : AsyncMessage
    {
        try
        {
            if (!messenger.IsRegistered<TMessage>(recipient))
            {
                messenger.Register(recipient, asyncHandler);
                return true;
            }
        }
        catch (InvalidOperationException) { }   // Thrown when handler is already registered - must be caused by a bug in the Messenger semantics
        return false;
    }

    /// <summary>
    /// Async-handler form per channel, with the same check-then-register rule and false on
    /// duplicates.
    /// </summary>
    public static bool TryRegister<TMessage, TChannel>(this IMessenger messenger, 
        object recipient, TChannel channel, Func<object, TMessage, CancellationToken, Task> asyncHandler) 
        where TMessage : AsyncMessage where TChannel : IEquatable<TChannel>
    {
        try
        {
            if (!messenger.IsRegistered<TMessage, TChannel>(recipient, channel))
            {
                messenger.Register(recipient, channel, asyncHandler);
                return true;
            }
        }
        catch (InvalidOperationException) { }   // Thrown when handler is already registered - must be caused by a bug in the Messenger semantics
        return false;
    }
}
