/*
 * Extension methods that wrap a source object, an event name and a handler into a new subscription
 * object of the WeakEventSubscription family. There is one overload each for plain EventHandler,
 * typed EventHandler and the two async handler types. Each simply constructs the matching type
 * with its arguments.
 */
using System;
using System.Collections.Concurrent;
using System.Runtime.CompilerServices;
using OblaRo.Extensions;
using OblaRo.Utils;

namespace OblaRo;

public static class WeakSubscriptionExtensions
{
	public static WeakEventSubscription<TSource> WeakSubscribe<TSource>(this TSource source, string eventName, EventHandler eventHandler)
		where TSource : class
	{
		return new WeakEventSubscription<TSource>(source, eventName, eventHandler);
	}

	public static WeakEventSubscription<TSource, TEventArgs> WeakSubscribe<TSource, TEventArgs>(this TSource source, string eventName, EventHandler<TEventArgs> eventHandler)
		where TSource : class
	{
		return new WeakEventSubscription<TSource, TEventArgs>(source, eventName, eventHandler);
	}

	public static WeakEventSubscriptionAsync<TSource> WeakSubscribe<TSource>(this TSource source, string eventName, AsyncEventHandler eventHandler)
		where TSource : class
	{
		return new WeakEventSubscriptionAsync<TSource>(source, eventName, eventHandler);
	}

	/// <summary>
	/// Only this overload constrains TEventArgs to EventArgs; the synchronous typed overload
	/// accepts any type.
	/// </summary>
	public static WeakEventSubscriptionAsync<TSource, TEventArgs> WeakSubscribe<TSource, TEventArgs>(this TSource source, string eventName, AsyncEventHandler<TEventArgs> eventHandler)
		where TSource : class
		where TEventArgs : EventArgs
	{
		return new WeakEventSubscriptionAsync<TSource, TEventArgs>(source, eventName, eventHandler);
	}
}
