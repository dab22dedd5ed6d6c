/*
 * A hierarchy of notifier operations carrying event args. The one-type base stores the args and
 * the synchronous flag, and the two-type base adds the handler array. The sealed class runs a
 * stored Action or Func<Task> rather than invoking the handlers. Each IsEquivalent level calls its
 * base first, so handler arrays must be non-empty, equal in length and match element by element.
 * The sealed class also requires both operations to carry EventArgs.Empty.
 */
namespace OblaRo.Utils;

public sealed class EventNotifierOperation : EventNotifierOperationBase<EventArgs, EventHandler>
{
	public EventNotifierOperation(ISender sender, EventArgs e, EventHandler[] handlers, Action taskAction, bool isSynchronous) : this(sender, e, handlers, taskAction as object, isSynchronous)
	{
	}

	public EventNotifierOperation(ISender sender, EventArgs e, EventHandler[] handlers, Func<Task> taskAsyncAction, bool isSynchronous) : this(sender, e, handlers, taskAsyncAction as object, isSynchronous)
	{
	}

	/// <summary>
	/// Both public constructors funnel here with the delegate typed as object; NotifyInternal
	/// recovers its type by pattern matching.
	/// </summary>
	private EventNotifierOperation(ISender sender, EventArgs e, EventHandler[] handlers, object taskAction, bool isSynchronous) : base(sender, e, handlers, isSynchronous)
	{
		TaskAction = taskAction;
	}

	public override bool IsEquivalent(object other, Tolerance tolerance)
	{
		if (!base.IsEquivalent(other, tolerance)) return false;
		EventNotifierOperation? operation = other as EventNotifierOperation;
		if (operation == null) return false;
		if (!ReferenceEquals(EventArgs, EventArgs.Empty) || !ReferenceEquals(operation.EventArgs, EventArgs.Empty)) return false;
		return true;
	}

	public override string ToString()
	{
		return $"{{Event: {EventArgs} ({base.ToString()})}}";
	}

	protected override Task NotifyInternal(bool forceAsync)
	{
		bool sync = forceAsync == false && (IsSynchronous || Sender.IsNotifyingSynchronously);
		switch (TaskAction)
		{
			// When synchronous, the delegate runs on the calling thread; otherwise it is queued
			// with Task.Run. A TaskAction of neither type completes at once.
			case Action a: return sync ? Execute(a) : Task.Run(a);
			case Func<Task> a2: return sync ? a2() : Task.Run(a2);
			default: return Task.CompletedTask;
		}
	}

	private Task Execute(Action action)
	{
		action();
		return Task.CompletedTask;
	}

	private object TaskAction { get; }

	public new ISender Sender => (ISender)base.Sender;
}

public abstract class EventNotifierOperationBase<TEventArgs, TEventHandler> : EventNotifierOperationBase<TEventArgs> where TEventArgs : EventArgs where TEventHandler : Delegate
{
	protected EventNotifierOperationBase(object sender, TEventArgs e, TEventHandler[] handlers, bool isSynchronous) : base(sender, e, isSynchronous)
	{
		// A null array becomes empty, which makes IsEquivalent return false against any other
		// operation.
		Handlers = handlers ?? Array.Empty<TEventHandler>();
	}

	public override bool IsEquivalent(object other, Tolerance tolerance)
	{
		if (!base.IsEquivalent(other, tolerance)) return false;
		EventNotifierOperationBase<TEventArgs, TEventHandler>? operation = other as EventNotifierOperationBase<TEventArgs, TEventHandler>;
		if (operation == null) return false;
		if (Handlers.Length == 0 || operation.Handlers.Length == 0 || Handlers.Length != operation.Handlers.Length) return false;
		for (var i = 0; i < Handlers.Length; i++) if (Handlers[i] != operation.Handlers[i]) return false;
		return true;
	}

	public TEventHandler[] Handlers { get; }
}

public abstract class EventNotifierOperationBase<TEventArgs> : NotifierOperation where TEventArgs : EventArgs
{
	protected EventNotifierOperationBase(object sender, TEventArgs e, bool isSynchronous) : base(sender)
	{
		EventArgs = e;
		IsSynchronous = isSynchronous;
	}

	public bool IsSynchronous { get; }
	public TEventArgs EventArgs { get; }
}
