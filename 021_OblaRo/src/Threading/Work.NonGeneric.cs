/*
 * Wraps one unit of work, a WorkDelegate plus its WorkInput, so it can be started once, delayed,
 * dispatched, retried and cancelled, with a TaskCompletionSource exposing the outcome as Task. Run
 * claims the start under SyncLock and launches RunInternal. RunInternal waits out the optional
 * Delay, then InvokeWork hands the delegate call to the token's Dispatcher. Inside the dispatcher,
 * OnWorkBegin marks the work running and registers it with the ExecutionToken. Each outcome of the
 * delegate call (complete, cancelled or failed) goes through OnWorkEnd before the completion
 * source is settled, and the HasStarted and IsRunning setters raise progress and change
 * notifications along the way.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using OblaRo.Collections;
using OblaRo.Extensions;
using OblaRo.Logging;
using OblaRo.Services;

namespace OblaRo.Threading;

public class Work
:
	ExecutionStatus,
	IWork
{
	/// <summary>
	/// Raised on each failure of the delegate. Handlers may set Retry and RetryDelay on the args to
	/// ask for another attempt. All handlers share one args object, so the value left by the last
	/// handler decides.
	/// </summary>
	public event EventHandler<WorkErrorEventArgs>? Errored;
	/// <summary>
	/// Backs Task and is completed once, by whichever of TrySetResult, TrySetCanceled or
	/// TrySetException comes first; later attempts return false.
	/// </summary>
	private readonly    TaskCompletionSource      _workCompletionSource;
	private             bool                      _hasStarted;
	private             bool                      _isRunning;

	/// <summary>
	/// Passes WorkInput.Empty, so this overload suits only delegates that ignore their input.
	/// Typed-input adapters cast the input and would get null.
	/// </summary>
	public Work(ExecutionToken token, WorkDelegate work, ExecutionHint hint = ExecutionHint.None, int delayMilliseconds = 0, IExecutionStatus? status = null)
	:
	this(new TaskCompletionSource(), token, WorkInput.Empty, work, hint, delayMilliseconds, status)
	{
	}

	public Work(ExecutionToken token, WorkInput input, WorkDelegate work, ExecutionHint hint = ExecutionHint.None, int delayMilliseconds = 0, IExecutionStatus? status = null)
	:
	this(new TaskCompletionSource(), token, input, work, hint, delayMilliseconds, status)
	{
		this.ExecutionToken = token;
		this.WorkDelegate   = work;
		this.WorkInput      = input ?? WorkInput.Empty;
		this.Dispatcher     = token.Dispatcher;
		this.Delay          = TimeSpan.FromMilliseconds(delayMilliseconds);
		this.CreatedTime    = DateTime.Now;

		if (String.IsNullOrWhiteSpace(this.Title))
		{
			this.Title = token.OperationName;
		}
	}
	
	/// <summary>
	/// When the token's dispatcher is the very TaskDispatcher.LongRunning instance, Blockable is
	/// ORed into the hint, e.g. None becomes Blockable. The base also receives the token's
	/// CancellationToken, a null input falls back to WorkInput.Empty, and a blank Title takes the
	/// operation name.
	/// </summary>
	protected Work(TaskCompletionSource workCompletionSource, ExecutionToken token, WorkInput input, WorkDelegate work,  ExecutionHint hint = ExecutionHint.None, int delayMilliseconds = 0, IExecutionStatus? status = null)
	:
	base(status, ReferenceEquals(token.Dispatcher, TaskDispatcher.LongRunning) ? (hint | ExecutionHint.Blockable) : hint, token.CancellationToken)
	{
		_workCompletionSource = workCompletionSource;
		this.ExecutionToken   = token;
		this.WorkDelegate     = work;
		this.WorkInput        = input   ?? WorkInput.Empty;
		this.Dispatcher       = token.Dispatcher;
		this.Delay            = TimeSpan.FromMilliseconds(delayMilliseconds);
		this.CreatedTime      = DateTime.Now;
	
		if (String.IsNullOrWhiteSpace(this.Title))
		{
			this.Title = token.OperationName;
		}
	}
	
	/// <summary>
	/// Can be called repeatedly: only the caller that flips HasStarted under the lock launches
	/// RunInternal, and every caller gets the same Task. RunInternal is not awaited, so its faults
	/// go through HandleFaulted and callers read the outcome from Task.
	/// </summary>
	public Task Run()
	{
		var hasStarted = false;

		using (TimedLocker.Lock(this.SyncLock, true, nameof(Run)))
		{
			if (this.HasStarted == false)
			{
				this.HasStarted   = true;
				this.StartedTime  = DateTime.Now;
				hasStarted        = true;
			}
		}

		if (hasStarted)
		{
			RunInternal().HandleFaulted();
		}
		
		return this.Task;
	}
	
	private async Task RunInternal()
	{
		try
		{
			var token = this.CancellationToken;
			// A cancellation already requested here lands in the OperationCanceledException
			// handler below, marking the task cancelled without OnWorkBegin ever running.
			token.ThrowIfCancellationRequested();

			if (this.Delay > TimeSpan.Zero)
			{
				// If the token fires during the wait, Task.Delay throws TaskCanceledException,
				// which is an OperationCanceledException, so a cancelled delay is handled like any
				// other cancellation.
				await Task.Delay(this.Delay, this.CancellationToken);
				
				token = this.CancellationToken;
				token.ThrowIfCancellationRequested();
			}
			
			await InvokeWork(this.WorkDelegate, this.WorkInput);
		}
		catch (OperationCanceledException)
		{
			this.SetWorkCancelled();
			
			this.FinishedTime = DateTime.Now;
		}
		catch (Exception ex)
		{
			// Reached only when dispatching itself fails, because delegate failures are settled
			// inside InvokeWork. If the task is already complete, TrySetException then has no
			// effect.
			Guard.Break();
			
			this.FinishedTime = DateTime.Now;
			
			this.SetWorkException(ex);
		}
	}


	public override String ToString()
	{
		return this.ToDiagnostic(this.ExecutionToken);
	}
	
	/// <summary>
	/// Calls base.Cancel only when CanCancel allows it, but cancels the token regardless. It still
	/// raises progress and an IsCancellationRequested change even when nothing new was cancelled.
	/// </summary>
	public void TryCancel()
	{
		// Only call base cancel if you haven't already...
		//
		if (this.CanCancel)
		{
			base.Cancel();
		}
		
		// Try to cancel the token too..
		//
		this.ExecutionToken.TryCancel();

		// Notify...
		//
		this.OnProgress();

		// Fire specific property...
		//
		this.OnPropertyChanged(nameof(this.IsCancellationRequested));
	}
	
	/// <summary>
	/// Unlike TryCancel, calls base.Cancel without consulting CanCancel.
	/// </summary>
	public override void Cancel()
	{
		// Note : do a 'real' cancel...
		//
		base.Cancel();

		// Try to cancel the token too..
		//
		this.ExecutionToken.TryCancel();

		// Notify...
		//
		this.OnProgress();
		
		// Fire specific property...
		//
		this.OnPropertyChanged(nameof(this.IsCancellationRequested));
	}

	/// <summary>
	/// Throws before touching any state when cancellation is already requested. IsRunning therefore
	/// stays false, and the outer handler in InvokeWork, filtered on !IsRunning, completes the task
	/// as cancelled without calling UnregisterWork.
	/// </summary>
	protected void OnWorkBegin()
	{
		this.CancellationToken.ThrowIfCancellationRequested();

		this.HasStarted = true;
		this.IsRunning  = true;

		this.ExecutionToken.RegisterWork(this);
	}

	/// <summary>
	/// Pairs with OnWorkBegin, and each finishing handler calls it before settling the completion
	/// source. Code awaiting Task therefore sees FinishedTime set and the work already unregistered
	/// from its token.
	/// </summary>
	protected void OnWorkEnd()
	{
		// Sorted...
		//
		this.FinishedTime = DateTime.Now;
		
		this.ExecutionToken.UnregisterWork(this);
		this.IsRunning = false;
	}

	protected virtual void OnWorkCancelled()
	{
		this.OnWorkEnd();
		this.SetWorkCancelled();
	}

	protected virtual void OnWorkException(Exception ex)
	{
		this.OnWorkEnd();
		this.SetWorkException(ex);
	}

	protected virtual void OnWorkComplete(WorkOutput output)
	{
		this.OnWorkEnd();
		this._workCompletionSource.TrySetResult();
	}

	/// <summary>
	/// The null-conditional covers a derived class that passed a null completion source; false then
	/// means nothing was set.
	/// </summary>
	protected virtual Boolean SetWorkCancelled(CancellationToken token = default)
	{
		return this._workCompletionSource?.TrySetCanceled(token) ?? false;
	}

	protected virtual Boolean SetWorkException(Exception ex)
	{
		return this._workCompletionSource?.TrySetException(ex) ?? false;
	}

	protected virtual Task GetWorkTask()
	{
		return this._workCompletionSource?.Task ?? Task.CompletedTask;
	}

	/// <summary>
	/// Runs the whole attempt loop inside the dispatcher and passes the work's CancellationToken,
	/// so a cancellation at dispatch surfaces to RunInternal's handler.
	/// </summary>
	private async Task InvokeWork(WorkDelegate del, WorkInput input)
	{
		await this.Dispatcher.InvokeAsync(async () =>
		{
			// Counts retries already granted: the first failure reports 0, the second 1, and so
			// on.
			var retryCount = 0;

			try
			{
				this.OnWorkBegin();
				// Wire up local exception handling to signal observers...
				//
				while (true)
				{
					var retry  = false;

					try
					{
						// Await the delegate (this demarcates the delegate to the task)...
						//
						var output = await del.Invoke(input, this);

						// Neat...
						//
						this.OnWorkComplete(output);
					}
					catch (OperationCanceledException)
					{
						// Neat...
						//
						this.OnWorkCancelled();
					}
					catch (Exception ex)
					{
						// Copied to a local so that a subscriber removed concurrently cannot null
						// the event between the check and the call.
						var handler = this.Errored;
						
						if (handler is not null)
						{
							// canRetry is always true here and the delay starts at zero, so unless
							// a handler sets RetryDelay the next attempt begins at once. Example:
							// a handler that sets Retry on the first two failures yields attempts
							// reported with retryCount 0, 1 and 2.
							var args = new WorkErrorEventArgs(ex, true, retryCount);
							handler.Invoke(this, args);

							retry = args.Retry;
							
							if (retry)
							{
								retryCount++;
								
								await Task.Delay(args.RetryDelay);
							}
						}

						// With no subscribers, or when no handler asked to retry, the failure ends
						// the work.
						if (!retry)
						{
							this.OnWorkException(ex);
						}
					}

					if (!retry)
					{
						break;
					}
				}
			}
			catch (OperationCanceledException) when (!this.IsRunning)
			{
				// Cancelled before OnWorkBegin registered the work...
				//
				this.FinishedTime = DateTime.Now;
				// OnWorkBegin never registered the work, so there is nothing to unregister; only
				// the timestamp and the task are set.
				this.SetWorkCancelled();
			}
			catch (Exception ex)
			{
				// Neat...
				//
				this.OnWorkException(ex);
			}

		}, this.CancellationToken);
	} 

	
	/// <summary>
	/// Set true by Run under the lock and again by OnWorkBegin. The setter notifies only on an
	/// actual change, so the second set is silent.
	/// </summary>
	public Boolean             HasStarted
	{
		get => this._hasStarted;
		private set
		{
			if (this._hasStarted != value)
			{
				this._hasStarted = value;
				this.OnProgress();
				this.OnPropertyChanged(nameof(this.HasStarted));
			}
		}
	}

	/// <summary>
	/// True from OnWorkBegin until OnWorkEnd, including while waiting between retries.
	/// </summary>
	public Boolean             IsRunning
	{
		get => this._isRunning;
		private set
		{
			if (this._isRunning != value)
			{
				this._isRunning = value;
				this.OnProgress();
				this.OnPropertyChanged(nameof(this.IsRunning));
			}
		}
	}

	public IExecutionTokenSource  ExecutionTokenSource    => this.ExecutionToken.Source;
	public Int64                  TokenId                 => this.ExecutionToken.TokenId;
	public String                 OperationName           => this.ExecutionToken.OperationName;
	
	public IDispatcher            Dispatcher              { get; }
	
	public virtual Task Task => this.GetWorkTask();

	public DateTime               CreatedTime { get; private set; }
	public DateTime?              StartedTime { get; private set; }
	public DateTime?              FinishedTime { get; private set; }
	/// <summary>
	/// Latest known timestamp for ordering: work created but never started sorts by CreatedTime,
	/// and finished work sorts by FinishedTime.
	/// </summary>
	public DateTime               SortTime    => this.FinishedTime ?? this.StartedTime ?? this.CreatedTime;

	public TimeSpan               Delay       { get; }
	protected WorkDelegate        WorkDelegate { get; }
	protected WorkInput           WorkInput { get; }
	protected WorkOutput          WorkOutput { get; private set; }
	
	protected ExecutionToken      ExecutionToken { get; }
	Boolean IWork.IsCancellationRequested => IsCancellationRequested;
	public Boolean                IsActive => this.Task.IsActive();
}
