/*
 * Holds the recipient and handler delegate only through weak references, so a registration never
 * keeps its recipient alive. A static weak table ties each handler's lifetime to its recipient.
 * Subclasses supply Invoke, and registrations sort by record key.
 */
using System.Collections.Concurrent;
using System.Runtime.CompilerServices;
using OblaRo.Models;

#nullable enable

namespace OblaRo.Messaging;

public abstract class ChangeRegistration : IChangeRegistration, IComparable
{
	private readonly WeakReference<object?> _recipient;
	private readonly WeakReference<Delegate?> _handler;

	public abstract Task Invoke(object message, CancellationToken token);

	protected ChangeRegistration(object recipient, RecordKey key, Type messageType, Delegate handler)
	{
		Key = key;
		MessageType = messageType;
		_recipient = new WeakReference<object?>(recipient);
		_handler = new WeakReference<Delegate?>(handler);

		// keep strong references to callback methods alive while the recipient is alive
		List<Delegate> handlers = HandlerKeepAlive.GetOrCreateValue(recipient);
		// Every registration for the same recipient shares this list, so adds are locked, and
		// Contains keeps one entry per equal delegate.
		lock (handlers)
		{
			if (!handlers.Contains(handler))
			{
				handlers.Add(handler);
			}
		}
	}

	private static readonly ConditionalWeakTable<object, List<Delegate>> HandlerKeepAlive = new();

	public int CompareTo(object? obj)
	{
		if (obj is not ChangeRegistration reg)
		{
			// Anything that is not a registration, null included, sorts before this one.
			return 1;
		}
		return RecordKey.Compare(this.Key, reg.Key);
	}

	public bool IsAlive => _recipient.TryGetTarget(out _);

	public object? Recipient
	{
		get
		{
			if (!_recipient.TryGetTarget(out object? recipient))
			{
				return null;
			}

			return recipient;
		}
	}

	public Delegate? Handler
	{
		get
		{
			if (!_handler.TryGetTarget(out Delegate? handler))
			{
				return null;
			}

			return handler;
		}
	}

	public RecordKey Key { get; }

	public Type MessageType { get; }
}
