/*
 * Adapts user callbacks of different shapes to one contract: Invoke(WorkInput, IExecutionStatus)
 * returning Task<WorkOutput>, which is what Work awaits. The static Create overloads pick the
 * adapter from the callback's signature: with or without a typed input, returning a value or not,
 * synchronous or task-returning. Case-scoped variants are built with an ICaseContext. Input-taking
 * adapters recover their value by casting the WorkInput to WorkInput<TInput>. Value-returning
 * adapters wrap the result with WorkOutput.Create, and void ones return WorkOutput.Empty. Each
 * adapter also exposes a strongly typed Invoke for direct calls.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using OblaRo.Services;

namespace OblaRo.Threading;

/// <summary>
/// Adapters are made by subclassing, usually through one of the Create overloads.
/// </summary>
public abstract class WorkDelegate
{
	/// <summary>
	/// Work passes itself as the status argument.
	/// </summary>
	public abstract Task<WorkOutput> Invoke(WorkInput input, IExecutionStatus status);

	protected WorkDelegate() { }


	/// <summary>
	/// These overloads differ only in delegate type, so overload resolution picks one from the
	/// lambda's parameters and return type. For example, s =&gt; 42 binds to the Func overload and
	/// yields a WorkFunc&lt;int&gt;.
	/// </summary>
	public static WorkAction                                                                   Create(Action<IExecutionStatus> action)                         => new     WorkAction(action);
	public static WorkActionAsync                                                              Create(Func<IExecutionStatus, Task> asyncAction)                => new WorkActionAsync(asyncAction);
	public static WorkFunc <TOutput>                                                           Create<TOutput>(Func<IExecutionStatus, TOutput> func)           => new  WorkFunc<TOutput>(func);
	public static WorkFuncAsync<TOutput>                                                       Create<TOutput>(Func<IExecutionStatus, Task<TOutput>> asyncFunc)=> new WorkFuncAsync<TOutput>(asyncFunc);
	
	/// <summary>
	/// The Work built around a typed-input adapter must receive a WorkInput&lt;TInput&gt; with the
	/// same TInput, e.g. WorkInput.Create(5) for an adapter made with Create&lt;int&gt;.
	/// </summary>
	public static WorkAction     <TInput>                                                      Create<TInput>(Action<TInput, IExecutionStatus> action)                         => new     WorkAction<TInput>(action);
	public static WorkActionAsync<TInput>                                                      Create<TInput>(Func<TInput, IExecutionStatus, Task> asyncAction)                => new WorkActionAsync<TInput>(asyncAction);
	public static WorkFunc     <TInput, TOutput>                                               Create<TInput, TOutput>(Func<TInput, IExecutionStatus, TOutput> func)           => new  WorkFunc<TInput, TOutput>(func);
	public static WorkFuncAsync<TInput, TOutput>                                               Create<TInput, TOutput>(Func<TInput, IExecutionStatus, Task<TOutput>> asyncFunc)=> new WorkFuncAsync<TInput, TOutput>(asyncFunc);

	/// <summary>
	/// Case-scoped overloads pass the given context to the adapter's constructor together with the
	/// callback.
	/// </summary>
	public static CaseScopedWorkAction                                                         Create(Action<ICaseContext, IExecutionStatus > action, ICaseContext caseContext)                             => new     CaseScopedWorkAction(action, caseContext);
	public static CaseScopedWorkActionAsync                                                    Create(Func<ICaseContext, IExecutionStatus, Task> asyncAction, ICaseContext caseContext)                      => new CaseScopedWorkActionAsync(asyncAction, caseContext);
	public static CaseScopedWorkFunc<TOutput>                                                  Create<TOutput>(Func<ICaseContext, IExecutionStatus, TOutput> func, ICaseContext caseContext)                 => new  CaseScopedWorkFunc<TOutput>(func, caseContext);
	public static CaseScopedWorkFuncAsync<TOutput>                                             Create<TOutput>(Func<ICaseContext, IExecutionStatus, Task<TOutput>> asyncFunc, ICaseContext caseContext)      => new CaseScopedWorkFuncAsync<TOutput>(asyncFunc, caseContext);

	public static CaseScopedWorkAction<TInput>                                                 Create<TInput>(Action<TInput, ICaseContext, IExecutionStatus> action, ICaseContext caseContext)                         => new     CaseScopedWorkAction<TInput>(action, caseContext);
	public static CaseScopedWorkActionAsync<TInput>                                            Create<TInput>(Func<TInput, ICaseContext, IExecutionStatus, Task> asyncAction, ICaseContext caseContext)                => new CaseScopedWorkActionAsync<TInput>(asyncAction, caseContext);
	public static CaseScopedWorkFunc<TInput, TOutput>                                          Create<TInput, TOutput>(Func<TInput, ICaseContext, IExecutionStatus, TOutput> func, ICaseContext caseContext)           => new  CaseScopedWorkFunc<TInput, TOutput>(func, caseContext);
	public static CaseScopedWorkFuncAsync<TInput, TOutput>                                     Create<TInput, TOutput>(Func<TInput, ICaseContext, IExecutionStatus, Task<TOutput>> asyncFunc, ICaseContext caseContext)=> new CaseScopedWorkFuncAsync<TInput, TOutput>(asyncFunc, caseContext);
}

public class WorkAction
:
	WorkDelegate
{
	private readonly Action<IExecutionStatus> _action;

	public WorkAction(Action<IExecutionStatus> action)
	{
		_action = action;
	}

	/// <summary>
	/// Runs the action synchronously before returning an already-completed task, so an exception is
	/// thrown from Invoke itself rather than returned as a faulted task.
	/// </summary>
	public override Task<WorkOutput> Invoke(WorkInput input, IExecutionStatus status)
	{
		this.Invoke(status);
		return WorkOutput.CreateTask();
	}

	public void Invoke(IExecutionStatus status) => _action(status);
}

public class WorkActionAsync
:
	WorkDelegate
{
	private readonly Func<IExecutionStatus, Task> _asyncAction;

	public WorkActionAsync(Func<IExecutionStatus, Task> asyncAction)
	{
		_asyncAction = asyncAction;
	}

	/// <summary>
	/// Awaits the action so its failure or cancellation propagates through the returned task; the
	/// input is ignored.
	/// </summary>
	public override async Task<WorkOutput> Invoke(WorkInput input, IExecutionStatus status)
	{
		await this.Invoke(status);
		return WorkOutput.Empty;
	}
	public Task Invoke(IExecutionStatus status) => _asyncAction(status);
}

public class WorkFunc<TOutput> : WorkDelegate
{
	private readonly Func<IExecutionStatus, TOutput> _func;

	public WorkFunc(Func<IExecutionStatus, TOutput> func)
	{
		_func = func;
	}

	/// <summary>
	/// Declared async with no await, so the function runs synchronously, yet any exception it
	/// throws is captured in the returned task.
	/// </summary>
	public override async Task<WorkOutput> Invoke(WorkInput input, IExecutionStatus status) => WorkOutput.Create(this.Invoke(status));
	public TOutput Invoke(IExecutionStatus status) => _func(status);
}

public class WorkFuncAsync<TOutput> : WorkDelegate
{
	private readonly Func<IExecutionStatus, Task<TOutput>> _func;

	public WorkFuncAsync(Func<IExecutionStatus, Task<TOutput>> func)
	{
		_func = func;
	}

	/// <summary>
	/// The value is awaited before wrapping, e.g. a function producing 7 yields a
	/// WorkOutput&lt;int&gt; whose Value is 7.
	/// </summary>
	public override async Task<WorkOutput> Invoke(WorkInput input, IExecutionStatus status) => WorkOutput.Create(await this.Invoke(status));
	public Task<TOutput> Invoke(IExecutionStatus status) => _func(status);
}

public class WorkAction<TInput>
:
	WorkDelegate
{
	private readonly Action<TInput, IExecutionStatus> _action;

	public WorkAction(Action<TInput, IExecutionStatus> action)
	{
		_action = action;
	}

	public override Task<WorkOutput> Invoke(WorkInput input, IExecutionStatus status)
	{
		// as yields null for WorkInput.Empty or for a different element type, e.g. a
		// WorkInput<string> given to WorkAction<int>. Guard.IsNotNull is then the only check
		// before t.Value is read.
		var t = input as WorkInput<TInput>;
		Guard.IsNotNull(t, nameof(t));
		this.Invoke(t.Value, status);

		// Invoke is not async, so anything thrown above escapes it directly; Work's await handles
		// that the same way as a faulted task.
		return WorkOutput.CreateTask();
	}

	public void Invoke(TInput input, IExecutionStatus status) => _action(input, status);
}

public class WorkActionAsync<TInput>
:
	WorkDelegate
{
	private readonly Func<TInput, IExecutionStatus, Task> _asyncAction;

	public WorkActionAsync(Func<TInput, IExecutionStatus, Task> asyncAction)
	{
		_asyncAction = asyncAction;
	}

	public override async Task<WorkOutput> Invoke(WorkInput input, IExecutionStatus status)
	{
		// Same cast as the synchronous variant, but inside an async method any exception becomes a
		// faulted task.
		var t = input as WorkInput<TInput>;
		Guard.IsNotNull(t, nameof(t));
		await this.Invoke(t.Value, status);
		
		return WorkOutput.Empty;
	}
	
	public Task Invoke(TInput input, IExecutionStatus status) => _asyncAction(input, status);
}

public class WorkFunc<TInput, TOutput>
:
WorkDelegate
{
	private readonly Func<TInput, IExecutionStatus, TOutput> _func;

	public WorkFunc(Func<TInput, IExecutionStatus, TOutput> func)
	{
		_func = func;
	}

	public override async Task<WorkOutput> Invoke(WorkInput input, IExecutionStatus status)
	{
		var t = input as WorkInput<TInput>;
		Guard.IsNotNull(t, nameof(t));
		return WorkOutput.Create(this.Invoke(t.Value, status));
	}

	public TOutput Invoke(TInput input, IExecutionStatus status) => _func(input, status);
}

public class WorkFuncAsync<TInput, TOutput>
:
WorkDelegate
{
	private readonly Func<TInput, IExecutionStatus, Task<TOutput>> _func;

	public WorkFuncAsync(Func<TInput, IExecutionStatus, Task<TOutput>> func)
	{
		_func = func;
	}

	public override async Task<WorkOutput> Invoke(WorkInput input, IExecutionStatus status)
	{
		var t = input as WorkInput<TInput>;
		Guard.IsNotNull(t, nameof(t));
		return WorkOutput.Create(await this.Invoke(t.Value, status));
	}
	
	public Task<TOutput> Invoke(TInput input, IExecutionStatus status) => _func(input, status);
}
