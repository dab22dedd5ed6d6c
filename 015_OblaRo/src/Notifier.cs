using System.Collections.Specialized;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using OblaRo.Logging;
using OblaRo.Threading;
using OblaRo.Utils;

namespace OblaRo;
/// <summary>
/// Manages <see cref="PropertyChanged"/> events.
/// </summary>
/// <remarks>
/// This class is appropriate for dynamic use by classes that may or may not implement <see cref="INotifyPropertyChanged"/>.
/// Use explicit member of <see cref="ObservableObject"/> type for notifications in classes deriving from <see cref="ObservableObject"/>.
/// </remarks>
public class Notifier
{
	public Notifier(ISender sender)
	{
		IsNotifying = true;
		Sender = sender;
	}

	/// <summary>
	/// Literal braces wrap the output, e.g. "{OblaRo.Notifier (sender)}".
	/// </summary>
	public override string ToString() => $"{{{GetType()} ({Sender})}}";

	/// <summary>
	/// Sender of <see cref="PropertyChanged"/> events.
	/// </summary>
	public ISender Sender { get; }

	/// <summary>
	/// Indicates whether <see cref="PropertyChanged"/> events will be raised when properties change.
	/// </summary>
	/// <remarks>
	/// Events are raised by default.
	/// </remarks>
	public bool IsNotifying { get; set; }

	/// <summary>
	/// Indicates whether notifications are being raised synchronously.
	/// </summary>
	public static bool IsNotifyingSynchronously  { get => true; }

	/// <summary>
	/// Indicates whether notifications are suspended.
	/// </summary>
	public static bool IsNotifySuspended { get => false; }

	/// <summary>
	/// Set only by Initialize and shared by every instance; while it is null, handlers run inline
	/// on the thread that raised the change.
	/// </summary>
	private static IDispatcher? MainThreadDispatcher { get; set; }
	/// <summary>
	/// Volatile so that a Shutdown on one thread is seen by raising threads without taking a lock.
	/// </summary>
	private static volatile bool _isShutDown;

	/// <summary>
	/// Raises a <see cref="PropertyChanged"/> events for the current sender indicating that a property value has changed.
	/// </summary>
	/// <param name="e">Event data</param>
	public Task RaisePropertyChanged(PropertyChangedEventArgs e)
	{
		// Read once into a local so that the null check and the invocation use the same delegate,
		// even if subscribers change in between.
		PropertyChangedEventHandler? handler = Sender.PropertyChanged;
		// With IsNotifying false the change is dropped, not queued. The task completes once the
		// handler has run or has been scheduled.
		return handler is not null && IsNotifying
			? RaiseOnMainThread(handler, Sender, e)
			: Task.CompletedTask;
	}

	/// <summary>
	/// Sets a non-null property value and raises a corresponding <see cref="PropertyChanged"/> event.
	/// </summary>
	/// <typeparam name="T">Data type of the property.</typeparam>
	/// <param name="field">Field responsible for the backing store of the property.</param>
	/// <param name="newValue">New value of the property.</param>
	/// <param name="propertyName">Name of the property, injected automatically by the compiler.</param>
	/// <returns>True if <paramref name="field"/> was updated, false if <paramref name="newValue"/> and <paramref name="field"/> are equivalent.</returns>
	/// <exception cref="ArgumentNullException">If <paramref name="newValue"/> is null.</exception>
	public bool SetPropertyNotNull<T>(ref T field, T newValue, [CallerMemberName] string? propertyName = null) where T : class
	{
		// This guard runs even when field is already null. The overload below instead returns
		// false for null-to-null before reaching its guard.
		Guard.IsNotNull(newValue, propertyName);
		return SetPropertyInternal(ref field, newValue, out _, false, null, propertyName);
	}

	/// <summary>
	/// Sets a non-null property value with the option to raise a corresponding <see cref="PropertyChanged"/> event.
	/// </summary>
	/// <typeparam name="T">Data type of the property.</typeparam>
	/// <param name="field">Field responsible for the backing store of the property.</param>
	/// <param name="newValue">New value of the property.</param>
	/// <param name="oldValue">Old value of the property.</param>
	/// <param name="suppressPropertyChanged">Flag indicating whether <see cref="PropertyChanged"/> invocation should be suppressed.</param>
	/// <param name="syncRoot">Lock object used for synchronization, if provided.</param>
	/// <param name="propertyName">Name of the property, injected automatically by the compiler.</param>
	/// <returns>True if <paramref name="field"/> was updated, false if <paramref name="newValue"/> and <paramref name="field"/> are equivalent.</returns>
	/// <exception cref="ArgumentNullException">If <paramref name="newValue"/> is null.</exception>
	/// <remarks>
	/// A lock on <paramref name="syncRoot"/>, if provided, is held while <paramref name="field"/> is updated.
	/// </remarks>
	public bool SetPropertyNotNull<T>(ref T field, T newValue, out T oldValue, bool suppressPropertyChanged = false, object? syncRoot = null, [CallerMemberName] string? propertyName = null) where T : class
	{
		// Null-to-null counts as no change, so oldValue is null and no event is raised.
		if (field is null && newValue is null)
		{
			oldValue = default!;
			return false;
		}

		Guard.IsNotNull(newValue, propertyName);
		return SetPropertyInternal(ref field, newValue, out oldValue, suppressPropertyChanged, syncRoot, propertyName);
	}

	/// <summary>
	/// Sets a property value and raises a corresponding <see cref="PropertyChanged"/> event.
	/// </summary>
	/// <typeparam name="T">Data type of the property.</typeparam>
	/// <param name="field">Field responsible for the backing store of the property.</param>
	/// <param name="newValue">New value of the property.</param>
	/// <param name="propertyName">Name of the property, injected automatically by the compiler.</param>
	/// <returns>True if <paramref name="field"/> was updated, false if <paramref name="newValue"/> and <paramref name="field"/> are equivalent.</returns>
	public bool SetProperty<T>(ref T field, T newValue, [CallerMemberName] string? propertyName = null)
		=> SetPropertyInternal(ref field, newValue, out _, false, null, propertyName);

	/// <summary>
	/// Sets a property value with the option to raise a corresponding <see cref="PropertyChanged"/> event.
	/// </summary>
	/// <typeparam name="T">Data type of the property.</typeparam>
	/// <param name="field">Field responsible for the backing store of the property.</param>
	/// <param name="newValue">New value of the property.</param>
	/// <param name="oldValue">Old value of the property.</param>
	/// <param name="suppressPropertyChanged">Flag indicating whether <see cref="PropertyChanged"/> invocation should be suppressed.</param>
	/// <param name="syncRoot">Lock object used for synchronization, if provided.</param>
	/// <param name="propertyName">Name of the property, injected automatically by the compiler.</param>
	/// <returns>True if <paramref name="field"/> was updated, false if <paramref name="newValue"/> and <paramref name="field"/> are equivalent.</returns>
	/// <remarks>
	/// A lock on <paramref name="syncRoot"/>, if provided, is held while <paramref name="field"/> is updated.
	/// </remarks>
	public bool SetProperty<T>(ref T field, T newValue, out T oldValue, bool suppressPropertyChanged = false, object? syncRoot = null, [CallerMemberName] string? propertyName = null)
		=> SetPropertyInternal(ref field, newValue, out oldValue, suppressPropertyChanged, syncRoot, propertyName);

	/// <summary>
	/// Sets a value to <paramref name="field"/> and raises <see cref="PropertyChanged"/> if different.
	/// </summary>
	/// <typeparam name="T">Data type of the value.</typeparam>
	/// <param name="field">Backing-store field to be updated.</param>
	/// <param name="newValue">New value to be assigned to <paramref name="field"/>.</param>
	/// <param name="oldValue">Old value of the property.</param>
	/// <param name="suppressPropertyChanged">Flag indicating whether <see cref="PropertyChanged"/> invocation should be suppressed.</param>
	/// <param name="syncRoot">Lock object used for synchronization, if provided.</param>
	/// <param name="propertyName">Calling member name injected by the compiler.</param>
	/// <returns>True if <paramref name="field"/> was updated, false if <paramref name="newValue"/> and <paramref name="field"/> are equivalent.</returns>
	[MethodImpl(MethodImplOptions.AggressiveInlining)]
	private bool SetPropertyInternal<T>(ref T field, T newValue, out T oldValue, bool suppressPropertyChanged, object? syncRoot, string? propertyName)
	{
		// The first change check compares this snapshot with newValue; the locked check re-reads field.
		oldValue = field;

		// Check before acquiring potentially expensive lock
		if (!PropertyHelper.IsChanging(oldValue, newValue))
		{
			return false;
		}

		// Without a syncRoot, lck stays null and the assignment is unsynchronized.
		TimedLocker? lck = null;
		try
		{
			if (syncRoot != null)
			{
				lck = TimedLocker.Lock(syncRoot, false);

				// Check again once the lock is held
				oldValue = field;
				if (!PropertyHelper.IsChanging(oldValue, newValue))
				{
					return false;
				}
			}

			field = newValue;
		}
		finally
		{
			// Runs in finally, so the lock is also released on the early return inside the try.
			lck?.Dispose();
		}

		// Do not raise the event while holding the lock
		if (!suppressPropertyChanged)
		{
			// The returned task is not awaited, so the setter can return before dispatched
			// handlers run. propertyName is normally filled by CallerMemberName.
			RaisePropertyChanged(new PropertyChangedEventArgs(propertyName!));
		}

		// True means field was assigned, even when the event was suppressed or IsNotifying is
		// false.
		return true;
	}

	/// <summary>
	/// Initializes static members of the type.
	/// </summary>
	/// <param name="mainThreadDispatcher">Dispatcher responsible for raising events on main/UI thread.</param>
	public static void Initialize(IDispatcher mainThreadDispatcher)
	{
		// Last call wins; one dispatcher serves every Notifier.
		MainThreadDispatcher = mainThreadDispatcher;
	}

	/// <summary>
	/// Shuts down notifications.
	/// </summary>
	public static void Shutdown()
	{
		// One-way: nothing here clears the flag, so every later InvokeOnMainThread call is
		// dropped.
		_isShutDown = true;
	}

	/// <summary>Raises the event via the current <see cref="IDispatcher"/>.</summary>
	public static Task RaiseOnMainThread(
		PropertyChangedEventHandler? handler,
		object? sender,
		PropertyChangedEventArgs e,
		bool synchronous = false)
	{
		// synchronous defaults to false, so a call from another thread returns before the handler
		// runs.
		return handler is null
			? Task.CompletedTask
			: InvokeOnMainThread(() => handler(sender, e), synchronous);
	}

	/// <summary>Raises the event via the current <see cref="IDispatcher"/>.</summary>
	public static Task RaiseOnMainThread(
		NotifyCollectionChangedEventHandler? handler,
		object? sender,
		NotifyCollectionChangedEventArgs e,
		bool synchronous = false)
	{
		if (handler is null)
		{
			return Task.CompletedTask;
		}

		// Make sure we always have args to prevent NRE on missing constructor
		e ??= new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Reset);
		return InvokeOnMainThread(() => handler(sender, e), synchronous);
	}

	/// <summary>Invokes <paramref name="action"/> on the main thread dispatcher, or directly when already on the main thread or no dispatcher is set.</summary>
	public static Task InvokeOnMainThread(Action action, bool synchronous)
	{
		// Prevent exceptions if we're shutting down
		if (_isShutDown)
		{
			// Dropped actions never run later; callers get a completed task.
			return Task.CompletedTask;
		}

		// Read once so that a concurrent Initialize cannot swap the dispatcher between the null
		// check and its use.
		IDispatcher? dispatcher = MainThreadDispatcher;
		// Inline execution here means exceptions from the action reach the caller directly.
		if (IsExecutingOnMainThread || dispatcher is null)
		{
			action();
			return Task.CompletedTask;
		}

		if (!synchronous)
		{
			// Awaiting this task waits for the action on the main thread.
			return dispatcher.InvokeAsyncChecked(action);
		}

		dispatcher.InvokeChecked(action);
		return Task.CompletedTask;
	}

	/// <summary>
	/// Indicates whether notification is executing on the main thread.
	/// </summary>
	public static bool IsExecutingOnMainThread
	{
		// False whenever no dispatcher is set, so before Initialize the inline path is taken only
		// because dispatcher is null.
		get => MainThreadDispatcher?.IsSynchronized ?? false;
	}
}

/// <remarks>
/// Provides extension members for converting event handler arrays to action instances suitable for thread-safe invocation.
/// </remarks>
public static class NotifierExtensions
{
	/// <summary>
	/// Handlers are grouped by their target's dispatcher. Those with no dispatcher, including
	/// static handlers, run inline in list order. Each dispatcher group is queued once and not
	/// awaited. An empty list yields a no-op, and grouping is deferred until the action runs.
	/// </summary>
	public static Action ToAction(this IReadOnlyList<EventHandler> handlers, object? sender, EventArgs e)
	{
		return handlers.Count > 0
			? () =>
			{
				foreach (IGrouping<IDispatcher?, EventHandler> handlerGroup in handlers.GroupBy(h => (h.Target as IHasDispatcher)?.Dispatcher))
				{
					IDispatcher? dispatcher = handlerGroup.Key;
					if (dispatcher is null)
					{
						foreach (EventHandler handler in handlerGroup)
						{
							handler(sender, e);
						}
						continue;
					}

					dispatcher.InvokeAsync(() =>
					{
						foreach (EventHandler handler in handlerGroup)
						{
							handler(sender, e);
						}
					});
				}
			}
			: () => { };
	}

	/// <summary>
	/// Same grouping and ordering rules as the non-generic overload.
	/// </summary>
	public static Action ToAction<TEventArgs>(this IReadOnlyList<EventHandler<TEventArgs>> handlers, object? sender, TEventArgs e)
		where TEventArgs : EventArgs
	{
		return handlers.Count > 0
			? () =>
			{
				foreach (IGrouping<IDispatcher?, EventHandler<TEventArgs>> handlerGroup in handlers.GroupBy(h => (h.Target as IHasDispatcher)?.Dispatcher))
				{
					IDispatcher? dispatcher = handlerGroup.Key;
					if (dispatcher is null)
					{
						foreach (EventHandler<TEventArgs> handler in handlerGroup)
						{
							handler(sender, e);
						}
						continue;
					}

					dispatcher.InvokeAsync(() =>
					{
						foreach (EventHandler<TEventArgs> handler in handlerGroup)
						{
							handler(sender, e);
						}
					});
				}
			}
			: () => { };
	}

	/// <summary>
	/// Inline handlers start during AddRange. The returned task completes when every inline and
	/// dispatched group completes, and faults if any of them faults.
	/// </summary>
	public static Func<Task> ToAction(this IReadOnlyList<AsyncEventHandler> handlers, object? sender, EventArgs e)
	{
		return handlers.Count > 0
			? () =>
			{
				var tasks = new List<Task>();
				foreach (var handlerGroup in handlers.GroupBy(h => (h.Target as IHasDispatcher)?.Dispatcher))
				{
					IDispatcher? dispatcher = handlerGroup.Key;
					if (dispatcher is null)
					{
						tasks.AddRange(handlerGroup.Select(h => h(sender, e)));
						continue;
					}

					tasks.Add(dispatcher.InvokeAsync(() => 
						Task.WhenAll(handlerGroup.Select(h => h(sender, e)))));
				}
				return Task.WhenAll(tasks);
			}
			: (() => Task.CompletedTask);
	}

	/// <summary>
	/// Same rules as the non-generic async overload.
	/// </summary>
	public static Func<Task> ToAction<TEventArgs>(this IReadOnlyList<AsyncEventHandler<TEventArgs>> handlers, object? sender, TEventArgs e)
		where TEventArgs : EventArgs
	{
		return handlers.Count > 0
			? () =>
			{
				var tasks = new List<Task>();
				foreach (var handlerGroup in handlers.GroupBy(h => (h.Target as IHasDispatcher)?.Dispatcher))
				{
					IDispatcher? dispatcher = handlerGroup.Key;
					if (dispatcher is null)
					{
						tasks.AddRange(handlerGroup.Select(h => h(sender, e)));
						continue;
					}

					tasks.Add(dispatcher.InvokeAsync(() => 
						Task.WhenAll(handlerGroup.Select(h => h(sender, e)))));
				}
				return Task.WhenAll(tasks);
			}
			: (() => Task.CompletedTask);
	}
}
