/*
 * Wraps a callback that runs on disposal, in an async form for await using and a synchronous form
 * built on Disposable.
 */
namespace OblaRo.Utils;

public class DeferredActionAsync : IAsyncDisposable
{
	private readonly Func<Task>? _onDispose;

	public DeferredActionAsync(Func<Task>? onDispose)
	{
		_onDispose = onDispose;
	}

	protected DeferredActionAsync()
	{
	}

	public async ValueTask DisposeAsync()
	{
		// A null callback awaits an already completed task, so disposal still completes normally.
		await new ValueTask(_onDispose?.Invoke() ?? Task.CompletedTask);
		GC.SuppressFinalize(this);
	}
}

public class DeferredAction : Disposable
{
	private readonly Action? _onDispose;

	public DeferredAction(Action? onDispose)
	{
		_onDispose = onDispose;
	}

	protected override void Dispose(bool disposing)
	{
		base.Dispose(disposing);
		if (disposing) _onDispose?.Invoke();
	}
}
