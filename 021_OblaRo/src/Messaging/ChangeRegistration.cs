/*
 * Lets a registration take either a synchronous action or a cancellable async function, and adapts
 * both to the Task-returning Invoke. Invoke checks the message type, reads the weak recipient and
 * handler, and calls whichever delegate shape matches.
 */
using System.Collections.Concurrent;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.CompilerServices;
using OblaRo.Logging;
using OblaRo.Models;

#nullable enable

namespace OblaRo.Messaging;

/// <summary>  A typed change registration  </summary>
public class ChangeRegistration<TMessage> : ChangeRegistration
{
	public ChangeRegistration(object recipient, RecordKey key, Action<object, TMessage> handler) : base(recipient, key, typeof(TMessage), handler)
	{
	}

	public ChangeRegistration(object recipient, RecordKey key, Func<object, TMessage, CancellationToken, Task> handler) : base(recipient, key, typeof(TMessage), handler)
	{
	}

	/// <summary>  Invokes the handler for the messages  </summary>
	public override Task Invoke(object message, CancellationToken token)
	{
		// A message of another type gives a faulted task instead of a throw.
		if (message is TMessage typedMessage) { }
		else
		{
			return Task.FromException(new ArgumentOutOfRangeException());
		}

		object? recipient = this.Recipient;
		Delegate? handler = this.Handler;
		// If the recipient or handler has been collected, the call does nothing and succeeds.
		if (recipient == null || handler == null)
		{
			return Task.CompletedTask;
		}

		// Synchronous throws become a faulted task. A cancellation exception counts as cancelled
		// only when this token was signalled.
		try
		{
			if (handler is Action<object, TMessage> action)
			{
				action(recipient, typedMessage);
				return Task.CompletedTask;
			}
			if (handler is Func<object, TMessage, CancellationToken, Task> func)
			{
				return func(recipient, typedMessage, token);
			}
			throw new InvalidOperationException("Unknown handler delegate type.");
		}
		catch (OperationCanceledException) when (token.IsCancellationRequested)
		{
			return Task.FromCanceled(token);
		}
		catch (Exception ex)
		{
			return Task.FromException(ex);
		}
	}
}
