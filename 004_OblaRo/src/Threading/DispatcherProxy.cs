/*
 * Adapts a WPF Dispatcher to the IDispatcher interface, running work inline when the caller is
 * already on the dispatcher's thread and otherwise queueing it at Normal priority. The synchronous
 * Invoke overloads always run inline on that thread. The InvokeAsync overloads do so only when the
 * constructor flag is set; otherwise they post to the queue even from the dispatcher's own thread
 * and return a task that completes once the work has run.
 */
namespace OblaRo.Threading;

using System.Windows.Threading;

/// <summary>
/// A UI thread dispatcher wrapper for WPF.
/// </summary>
public class DispatcherProxy : IDispatcher
{
    public DispatcherProxy(Dispatcher dispatcher, bool dispatchAllSynchronouslyWhenSynchronized = false)
    {
        this.Source = dispatcher;
        this.DispatchAllSynchronouslyWhenSynchronized = dispatchAllSynchronouslyWhenSynchronized;
    }

    protected bool DispatchAllSynchronouslyWhenSynchronized { get; }

    /// <summary>
    /// True when the calling thread is the dispatcher's thread, as CheckAccess reports.
    /// </summary>
    public bool IsSynchronized => this.Source.CheckAccess();

    public Dispatcher Source { get; }

    public Thread Thread => this.Source.Thread;

    public void Invoke(Action action, CancellationToken token = default)
    {
        if (this.IsSynchronized)
        {
            // The inline path checks the token itself because Dispatcher.Invoke is skipped, so a
            // cancelled token throws before the action runs.
            token.ThrowIfCancellationRequested();
            action();
        }
        else
        {
            this.Source.Invoke(action, DispatcherPriority.Normal, token);
        }
    }

    public T Invoke<T>(Func<T> func, CancellationToken token = default)
    {
        if (this.IsSynchronized)
        {
            token.ThrowIfCancellationRequested();
            return func();
        }

        return this.Source.Invoke(func, DispatcherPriority.Normal, token);
    }

    public Task InvokeAsync(Action action, CancellationToken token = default)
    {
        if (this.DispatchAllSynchronouslyWhenSynchronized && this.IsSynchronized)
        {
            this.Invoke(action, token);
            return Task.CompletedTask;
        }

        return this.Source.InvokeAsync(action, DispatcherPriority.Normal, token).Task;
    }

    public async Task InvokeAsync(Func<Task> action, CancellationToken token = default)
    {
        if (this.DispatchAllSynchronouslyWhenSynchronized && this.IsSynchronized)
        {
            await this.Invoke(action, token);
            return;
        }

        // The dispatcher task yields the Task returned by the delegate, so it is awaited twice:
        // once for the dispatch and once for the delegate's own completion.
        await await this.Source.InvokeAsync(action, DispatcherPriority.Normal, token).Task;
    }

    public Task<T> InvokeAsync<T>(Func<T> func, CancellationToken token = default)
    {
        if (this.DispatchAllSynchronouslyWhenSynchronized && this.IsSynchronized)
        {
            return Task.FromResult(this.Invoke(func, token));
        }

        return this.Source.InvokeAsync(func, DispatcherPriority.Normal, token).Task;
    }

    public async Task<T> InvokeAsync<T>(Func<Task<T>> func, CancellationToken token = default)
    {
        if (this.DispatchAllSynchronouslyWhenSynchronized && this.IsSynchronized)
        {
            return await this.Invoke(func, token);
        }

        return await await this.Source.InvokeAsync(func, DispatcherPriority.Normal, token);
    }
}
