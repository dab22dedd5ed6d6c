/*
 * Named sources of ExecutionTokens, each tied to a dispatcher and a work list. CreateToken runs
 * under SyncLock: it can first cancel all tokens already issued, then creates a token bound to
 * this operation and records it in Tokens. The case-scoped operation binds each token to an
 * ICaseContext, either given directly or held from a provider. DestroyToken drops a token from
 * Tokens and disposes it. CancelAllTokens cancels every recorded token and prunes those already
 * disposed.
 */
using System;
using System.Linq;
using OblaRo.Collections;
using OblaRo.Services;

namespace OblaRo.Threading;

public class CaseScopedOperation
:
	WorkOperationBase
{
	public CaseScopedOperation(string name, IWorkList workList) : this(name, TaskDispatcher.Default, workList)
	{
	}

	public CaseScopedOperation(string name, IDispatcher dispatcher, IWorkList workList) : base(name, dispatcher, workList)
	{
	}

	public CaseScopedExecutionToken CreateToken(ICaseProvider caseProvider, bool cancelPrior = false)
	{
		using (TimedLocker.Lock(this.SyncLock, true, nameof(CreateToken)))
		{
			if (cancelPrior)
			{
				this.CancelAllTokens();
			}

			// If the provider refuses the hold, no token is created. With cancelPrior true, the
			// earlier tokens have already been cancelled by then.
			if (!caseProvider.TryHold(out var caseContext))
			{
				throw new CaseNotAvailableException();
			}
			
			var token = new CaseScopedHoldingExecutionToken(this, caseContext);
			this.Tokens.Add(token);
			return token;
		}
	}
	
	public CaseScopedExecutionToken CreateToken(ICaseContext caseContext, bool cancelPrior = false)
	{
		using (TimedLocker.Lock(this.SyncLock, true, nameof(CreateToken)))
		{
			if (cancelPrior)
			{
				this.CancelAllTokens();
			}

			var token = new CaseScopedExecutionToken(this, caseContext);
			this.Tokens.Add(token);
			return token;
		}
	}
}

public class WorkOperation
:
	WorkOperationBase
{
	public WorkOperation(string name, IWorkList workList) : this(name, TaskDispatcher.Default, workList)
	{
	}

	public WorkOperation(string name, IDispatcher dispatcher, IWorkList workList) : base(name, dispatcher, workList)
	{
	}

	public ExecutionToken CreateToken(bool cancelPrior = false)
	{
		using (TimedLocker.Lock(this.SyncLock, true, nameof(CreateToken)))
		{
			if (cancelPrior)
			{
				this.CancelAllTokens();
			}

			var token = new ExecutionToken(this);
			this.Tokens.Add(token);
			return token;
		}
	}
}

public abstract class WorkOperationBase : IExecutionTokenSource
{
	protected WorkOperationBase(string     name, IWorkList           workList) : this(name, TaskDispatcher.Default, workList)
	{
	}

	protected WorkOperationBase(string name, IDispatcher   dispatcher, IWorkList workList)
	{
		this.WorkList   = workList;
		this.Name       = name;
		// A null dispatcher falls back to TaskDispatcher.Default.
		this.Dispatcher = dispatcher ?? Threading.TaskDispatcher.Default;
	}

	protected IndexedList<ExecutionToken> Tokens { get; } = new();
	protected Object SyncLock { get; } = new();


	/// <summary>
	/// The token is disposed in every case, including when it was never recorded here or the lookup
	/// throws.
	/// </summary>
	public void DestroyToken(ExecutionToken token)
	{
		try
		{
			var match = this.Tokens.ReadOnly.SingleOrDefault(i => ReferenceEquals(i, token));
			if (match == null)
			{
				return;
			}

			using (TimedLocker.Lock(this.SyncLock, true, nameof(DestroyToken)))
			{
				this.Tokens.Remove(match);
			}

		}
		finally
		{
			token.Dispose();
		}
	}

	public void CancelAllTokens()
	{
		using (TimedLocker.Lock(this.SyncLock, true, nameof(CancelAllTokens)))
		{
			var tokens  = this.Tokens.ReadOnly;
			// Disposed tokens are captured before cancelling, so only those are removed. Tokens
			// merely cancelled now stay recorded until DestroyToken.
			var expired = ReadOnlyArray.ToReadOnly(tokens.Where(t => t.IsDisposed));
			foreach (var token in tokens)
			{
				token.TryCancel();
			}

			this.Tokens.RemoveRange(expired);
			
		}
	}

	public IWorkList WorkList { get; }
	public string Name { get; }
	public Int32 ActiveTokenCount => this.Tokens.Count(t => t.IsActive);
	public IDispatcher Dispatcher { get; }
}
