/*
 * Adapts the CommunityToolkit WeakReferenceMessenger to the app's IMessenger, so recipients are
 * held only weakly. Each instance creates its own messenger rather than using the shared default,
 * so a send reaches only recipients registered on the same instance. Send and synchronous Register
 * require Message subclasses. Async registration requires AsyncMessage, which is a separate
 * hierarchy. SendAsync accepts any class and, for an AsyncMessage, waits on every Task that
 * handlers replied with.
 */
using System.Threading.Tasks;

using CommunityToolkit.Mvvm.Messaging;

namespace OblaRo.Messaging;

[ServiceRegistration(CreationPolicy.PerDependency, typeof(IMessenger))]
public class CommunityToolkitMessenger : ServiceBase, IMessenger
{
    private readonly CommunityToolkit.Mvvm.Messaging.IMessenger _messenger;

    public CommunityToolkitMessenger(System.Lazy<OblaRo.Services.IOblaRoContext> oblaRoContext) : base(oblaRoContext)
    {
        _messenger = new WeakReferenceMessenger();
    }

    //
    // Send
    //

    public void Send<TMessage>(TMessage message)
        where TMessage : Message
    {
        // Runs every matching handler on the calling thread before returning.
        _messenger.Send(message);
    }

    public void Send<TMessage, TChannel>(TMessage message, TChannel channel)
        where TMessage : Message
        where TChannel : IEquatable<TChannel>
    {
        _messenger.Send<TMessage, TChannel>(message, channel);
    }

    public Task SendAsync<TMessage>(TMessage message)
        where TMessage : class
    {
        // Delivery is handed to TaskHelper.InvokeOnThreadPool. The result waits on Task.WhenAll
        // over the replies collected during Send, so an AsyncMessage with no handlers completes at
        // once with an empty list.
        return TaskHelper.InvokeOnThreadPool(() =>
        {
            _messenger.Send<TMessage>(message);
            return message is AsyncMessage asyncMessage ? Task.WhenAll(asyncMessage.Responses) : Task.CompletedTask; });
    }

    public Task SendAsync<TMessage, TChannel>(TMessage message, TChannel channel)
        where TMessage : class
        where TChannel : IEquatable<TChannel>
    {
        return TaskHelper.InvokeOnThreadPool(() =>
        {
            _messenger.Send<TMessage, TChannel>(message, channel);
            return message is AsyncMessage asyncMessage ? Task.WhenAll(asyncMessage.Responses) : Task.CompletedTask; });
    }

    //
    // Register
    //

    public bool IsRegistered<TMessage>(object recipient)
        where TMessage : class
    {
        return _messenger.IsRegistered<TMessage>(recipient);
    }

    public bool IsRegistered<TMessage, TChannel>(object recipient, TChannel channel)
        where TMessage : class
        where TChannel : IEquatable<TChannel>
    {
        return _messenger.IsRegistered<TMessage, TChannel>(recipient, channel);
    }

    public void Register<TMessage>(object recipient, Action<object, TMessage> handler)
        where TMessage : Message
    {
        // Registering the same recipient twice for one message type and channel throws
        // InvalidOperationException from the toolkit; check IsRegistered first.
        _messenger.Register(recipient, new MessageHandler<object, TMessage>(handler));
    }

    public void Register<TMessage, TChannel>(object recipient, TChannel channel, Action<object, TMessage> handler)
        where TMessage : Message
        where TChannel : IEquatable<TChannel>
    {
        _messenger.Register(recipient, channel, new MessageHandler<object, TMessage>(handler));
    }

    public void Register<TMessage>(object recipient, Func<object, TMessage, CancellationToken, Task> asyncHandler)
        where TMessage : AsyncMessage
    {
        // Wraps the task-returning handler so that it receives the message's CancellationToken,
        // and its Task is added as a reply for SendAsync to await.
        _messenger.Register(recipient, new MessageHandler<object, TMessage>(
            (r, message) => message.Reply(asyncHandler(r, message, message.CancellationToken))));
    }

    public void Register<TMessage, TChannel>(object recipient, TChannel channel, Func<object, TMessage, CancellationToken, Task> asyncHandler)
        where TMessage : AsyncMessage
        where TChannel : IEquatable<TChannel>
    {
        _messenger.Register(recipient, channel, new MessageHandler<object, TMessage>(
            (r, message) => message.Reply(asyncHandler(r, message, message.CancellationToken))));
    }

    //
    // Unregister
    //

    public void Unregister<TMessage>(object recipient)
        where TMessage : class
    {
        _messenger.Unregister<TMessage>(recipient);
    }

    public void Unregister<TMessage, TChannel>(object recipient, TChannel channel)
        where TMessage : class
        where TChannel : IEquatable<TChannel>
    {
        _messenger.Unregister<TMessage, TChannel>(recipient, channel);
    }

    public void UnregisterAll<TChannel>(object recipient, TChannel channel)
        where TChannel : IEquatable<TChannel>
    {
        // Removes every message type the recipient registered on this channel; registrations on
        // other channels stay.
        _messenger.UnregisterAll(recipient, channel);
    }

    public void UnregisterAll(object recipient)
    {
        _messenger.UnregisterAll(recipient);
    }

    public void UnregisterAll()
    {
        // Reset drops every registration on this instance, for all recipients and channels.
        _messenger.Reset();
    }
}
