/*
 * Publish-subscribe contract in which recipients register handlers per message type, optionally on
 * a channel whose values compare through IEquatable, and senders dispatch messages to them. Send
 * accepts only Message subclasses and SendAsync any class. The Register overloads pair synchronous
 * Action handlers with Message and asynchronous Func handlers, which receive a CancellationToken,
 * with AsyncMessage.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace OblaRo.Messaging;

public interface IMessenger
{
    void Send<TMessage>(TMessage message) where TMessage : Message;
    void Send<TMessage, TChannel>(TMessage message, TChannel channel) where TMessage : Message where TChannel : IEquatable<TChannel>;
    Task SendAsync<TMessage>(TMessage message) where TMessage : class;
    Task SendAsync<TMessage, TChannel>(TMessage message, TChannel channel) where TMessage : class where TChannel : IEquatable<TChannel>;

    bool IsRegistered<TMessage>(object recipient) where TMessage : class;
    bool IsRegistered<TMessage, TChannel>(object recipient, TChannel channel) where TMessage : class where TChannel : IEquatable<TChannel>;
    void Register<TMessage>(object recipient, Action<object, TMessage> handler) where TMessage : Message;
    void Register<TMessage, TChannel>(object recipient, TChannel channel, Action<object, TMessage> handler) where TMessage : Message where TChannel : IEquatable<TChannel>;
    void Register<TMessage>(object recipient, Func<object, TMessage, CancellationToken, Task> asyncHandler) where TMessage : AsyncMessage;
    void Register<TMessage, TChannel>(object recipient, TChannel channel, Func<object, TMessage, CancellationToken, Task> asyncHandler) where TMessage : AsyncMessage where TChannel : IEquatable<TChannel>;
    void Unregister<TMessage>(object recipient) where TMessage : class;
    void Unregister<TMessage, TChannel>(object recipient, TChannel channel) where TMessage : class where TChannel : IEquatable<TChannel>;
    /// <summary>
    /// Unlike Unregister, these overloads take no message type; they narrow the removal by
    /// recipient and channel, by recipient only, or not at all.
    /// </summary>
    void UnregisterAll<TChannel>(object recipient, TChannel channel) where TChannel : IEquatable<TChannel>;
    void UnregisterAll(object recipient);
    void UnregisterAll();
}
