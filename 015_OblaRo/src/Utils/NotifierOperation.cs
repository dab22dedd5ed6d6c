/*
 * Defines NotifierOperation, which runs NotifyInternal at most once and exposes the outcome as a
 * Task, plus two action-running subclasses, with and without an argument. Notify tests and sets
 * HasNotified under a lock, so concurrent callers cannot both run the work. A token cancelled
 * before that point cancels the Task instead. Both subclasses hold one of three delegate shapes
 * and run it through Task.Run with the operation's token. The generic form can merge another
 * operation's argument into its own, and it counts operations as equivalent when their delegates
 * match and their arguments are identical or report equivalence.
 */
using OblaRo.Extensions;

namespace OblaRo.Utils;

public class ActionNotifierOperation<TArg> : NotifierOperation, ICanCoalesce<NotifierOperation> where TArg : class, ICanCoalesceValue<TArg>
{
	/// <summary>
	/// At most one of these three fields is set; Action returns whichever one is non-null.
	/// </summary>
	private readonly Action<TArg>? ActionInternal;
	private readonly Action<TArg, CancellationToken>? CancelableActionInternal;
	private readonly Func<TArg, Task>? AsyncActionInternal;

	public ActionNotifierOperation(ISender sender, TArg arg, Action<TArg, CancellationToken> cancelableAction) : this(sender, arg, cancelableAction, CancellationToken.None)
	{
	}

	public ActionNotifierOperation(ISender sender, TArg arg, Action<TArg, CancellationToken> cancelableAction, CancellationToken token) : this(sender, arg, cancelableAction as Delegate, token)
	{
	}

	public ActionNotifierOperation(ISender sender, TArg arg, Func<TArg, Task> asyncAction) : this(sender, arg, asyncAction, CancellationToken.None)
	{
	}

	public ActionNotifierOperation(ISender sender, TArg arg, Func<TArg, Task> asyncAction, CancellationToken token) : this(sender, arg, asyncAction as Delegate, token)
	{
	}

	public ActionNotifierOperation(ISender sender, TArg arg, Action<TArg> action) : this(sender, arg, action, CancellationToken.None)
	{
	}

	public ActionNotifierOperation(ISender sender, TArg arg, Action<TArg> action, CancellationToken token) : this(sender, arg, action as Delegate, token)
	{
	}

	/// <summary>
	/// Func&lt;TArg, Task&gt; is tested first. A delegate fitting none of the cases leaves every
	/// field null, and NotifyInternal then reaches Guard.ThrowUnexpected.
	/// </summary>
	protected ActionNotifierOperation(ISender sender, TArg arg, Delegate del, CancellationToken token) : base(sender, token)
	{
		Arg = arg;
		switch (del)
		{
			case Func<TArg, Task> asyncAction:
				AsyncActionInternal = asyncAction;
				break;
			case Action<TArg, CancellationToken> cancelableAction:
				CancelableActionInternal = cancelableAction;
				break;
			case Action<TArg> action:
				ActionInternal = action;
				break;
		}
	}

	public override string ToString()
	{
		return $"{{Action: {Action} on {Sender} ({GetHashCode():X8})}}";
	}

	/// <summary>
	/// Succeeds only when other has the same TArg and the two arguments merge. The merged value
	/// then replaces this operation's Arg, and other is not touched by this method.
	/// </summary>
	public bool Coalesce(NotifierOperation other)
	{
		if (other is not ActionNotifierOperation<TArg> otherOp) return false;
		if (!Arg.TryCoalesce(otherOp.Arg, out TArg? value)) return false;
		Arg = value;
		return true;
	}

	public override bool IsEquivalent(object other, Tolerance tolerance)
	{
		if (!base.IsEquivalent(other, tolerance)) return false;
		if (other is not ActionNotifierOperation<TArg> operation) return false;
		// The same reference counts as equivalent; otherwise TryCheckEquivalence must both succeed
		// and report true.
		if (Arg != operation.Arg && (!Arg.TryCheckEquivalence(operation.Arg, out bool equiv) || equiv == false)) return false;
		return Action == operation.Action;
	}

	protected override Task NotifyInternal(bool forceAsync)
	{
		Delegate action = Action;
		switch (action)
		{
			// Passing the token to Task.Run means an already cancelled token cancels the task
			// before the delegate starts.
			case Func<TArg, Task> func: return Task.Run(() => func(Arg), CancellationToken);
			case Action<TArg, CancellationToken> cancelableAction: return Task.Run(() => cancelableAction(Arg, CancellationToken), CancellationToken);
			case Action<TArg> execute2: return Task.Run(() => execute2(Arg), CancellationToken);
		}
		Guard.ThrowUnexpected();
		return Task.CompletedTask;
	}

	public Delegate Action => ActionInternal as Delegate ?? AsyncActionInternal as Delegate ?? CancelableActionInternal as Delegate;
	public TArg Arg { get; set; }
}

public class ActionNotifierOperation : NotifierOperation
{
	private readonly Action? ActionInternal;
	private readonly Action<CancellationToken>? CancelableActionInternal;
	private readonly Func<Task>? AsyncActionInternal;

	public ActionNotifierOperation(ISender sender, Action<CancellationToken> cancelableAction) : this(sender, cancelableAction, CancellationToken.None)
	{
	}

	public ActionNotifierOperation(ISender sender, Action<CancellationToken> cancelableAction, CancellationToken token) : base(sender, token)
	{
		CancelableActionInternal = cancelableAction;
	}

	public ActionNotifierOperation(ISender sender, Func<Task> asyncAction) : this(sender, asyncAction, CancellationToken.None)
	{
	}

	public ActionNotifierOperation(ISender sender, Func<Task> asyncAction, CancellationToken token) : base(sender, token)
	{
		AsyncActionInternal = asyncAction;
	}

	public ActionNotifierOperation(ISender sender, Action action) : this(sender, action, CancellationToken.None)
	{
	}

	public ActionNotifierOperation(ISender sender, Action action, CancellationToken token) : base(sender, token)
	{
		ActionInternal = action;
	}

	public override string ToString()
	{
		return $"{{Action: {Action} on {Sender} ({GetHashCode():X8})}}";
	}

	public override bool IsEquivalent(object other, Tolerance tolerance)
	{
		if (!base.IsEquivalent(other, tolerance)) return false;
		if (other is not ActionNotifierOperation operation) return false;
		return Action == operation.Action;
	}

	protected override Task NotifyInternal(bool forceAsync)
	{
		Delegate action = Action;
		switch (action)
		{
			case Func<Task> func: return Task.Run(func, CancellationToken);
			case Action<CancellationToken> cancelableAction: return Task.Run(() => cancelableAction(CancellationToken), CancellationToken);
			case Action execute: return Task.Run(execute, CancellationToken);
		}
		Guard.ThrowUnexpected();
		return Task.CompletedTask;
	}

	public Delegate Action => ActionInternal as Delegate ?? AsyncActionInternal as Delegate ?? CancelableActionInternal as Delegate;
}

public abstract class NotifierOperation : IEquivalence
{
	private readonly DateTime _created;
	/// <summary>
	/// Backs Task and also serves as the lock object guarding HasNotified.
	/// </summary>
	private readonly TaskCompletionSource<object> _tcs;

	protected NotifierOperation(object sender) : this(sender, CancellationToken.None)
	{
	}

	protected NotifierOperation(object sender, CancellationToken token)
	{
		Sender = sender;
		CancellationToken = token;
		_created = DateTime.Now;
		_tcs = new TaskCompletionSource<object>();
	}

	public override string ToString()
	{
		// The elapsed time is measured from construction, not from notification.
		return $"{{{Sender}; {(DateTime.Now - _created).TotalMilliseconds}ms ({GetHashCode():X8})}}";
	}

	public bool IsEquivalent(object other)
	{
		return IsEquivalent(other, Tolerance.DefaultOffset);
	}

	public virtual bool IsEquivalent(object other, Tolerance tolerance)
	{
		return other is NotifierOperation;
	}

	protected abstract Task NotifyInternal(bool forceAsync);

	public async Task Notify(bool forceAsync = false)
	{
		try
		{
			// Because HasNotified is tested and set inside the lock, only the first caller
			// proceeds. Later or concurrent calls return at once without waiting, leaving Task as
			// the way to observe the outcome.
			lock (_tcs)
			{
				if (HasNotified) return;
				if (CancellationToken.IsCancellationRequested)
				{
					// HasNotified stays false here. A repeated Notify with the same cancelled
					// token reaches this line again, and TrySetCanceled leaves the already
					// cancelled source as it is.
					_tcs.TrySetCanceled();
					return;
				}
				HasNotified = true;
			}

			await NotifyInternal(forceAsync);

			// trigger completed event
			_tcs.SetResult(null);

		}
		catch (Exception e)
		{
			// Exceptions from NotifyInternal fault Task instead of propagating to the caller of
			// Notify.
			_tcs.SetException(e);
		}
	}

	public bool HasNotified { get; private set; }
	public CancellationToken CancellationToken { get; }
	public Task Task => _tcs.Task;
	public object Sender { get; }
}
