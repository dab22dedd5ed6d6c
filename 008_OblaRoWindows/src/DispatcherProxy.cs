/*
 * Wraps a WPF Dispatcher behind the IDispatcher interface. Every call goes out at Normal priority,
 * and the cancellation token is passed through. The Invoke overloads block until the delegate has
 * run on the dispatcher thread. The InvokeAsync overloads queue the delegate and return its task.
 * The exception is a proxy built with dispatchAllSynchronouslyWhenSynchronized when the caller is
 * already on the dispatcher thread: the delegate then runs at once through Invoke, and a finished
 * task is returned.
 */
using OblaRo.Threading;
using System;
using System.Diagnostics.CodeAnalysis;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Threading;

namespace OblaRo.Windows
{
    public class DispatcherProxy : IDispatcher
    {
        public DispatcherProxy(Dispatcher dispatcher, bool dispatchAllSynchronouslyWhenSynchronized = false)
        {
            this.Source = dispatcher;
            this.DispatchAllSynchronouslyWhenSynchronized = dispatchAllSynchronouslyWhenSynchronized;

        }

        #region Properties

        protected bool DispatchAllSynchronouslyWhenSynchronized { get; }
        public bool IsSynchronized => this.Source.CheckAccess();
        public Dispatcher Source { get; }
        public Thread Thread => this.Source.Thread;

        #endregion

        #region Methods

        public void Invoke(Action action, CancellationToken token = default)
            => this.Source.Invoke(action, DispatcherPriority.Normal, token);
        public T Invoke<T>(Func<T> func, CancellationToken token = default)
            => this.Source.Invoke(func, DispatcherPriority.Normal, token);

        public Task InvokeAsync(Action action, CancellationToken token = default)
        {
            // In this synchronous branch, an exception from the action reaches the caller directly
            // instead of being stored in the returned task.
            if (this.DispatchAllSynchronouslyWhenSynchronized && this.IsSynchronized)
            {
                this.Source.Invoke(action, DispatcherPriority.Normal, token);
                return Task.CompletedTask;
            }

            return this.Source.InvokeAsync(action, DispatcherPriority.Normal, token).Task;
        }
        public async Task InvokeAsync(Func<Task> action, CancellationToken token = default)
        {
            if (this.DispatchAllSynchronouslyWhenSynchronized && this.IsSynchronized)
            {
                await this.Source.Invoke(action, DispatcherPriority.Normal, token);
                return;
            }

            // InvokeAsync yields a Task<Task> here. The first await waits for the dispatcher to
            // run the delegate, and the second waits for the task that the delegate returned.
            await await this.Source.InvokeAsync(action, DispatcherPriority.Normal, token).Task;
        }
        public Task<T> InvokeAsync<T>(Func<T> func, CancellationToken token = default)
        {
            if (this.DispatchAllSynchronouslyWhenSynchronized && this.IsSynchronized)
                return Task.FromResult(this.Source.Invoke(func, DispatcherPriority.Normal, token));

            return this.Source.InvokeAsync(func, DispatcherPriority.Normal, token).Task;
        }
        public async Task<T> InvokeAsync<T>(Func<Task<T>> func, CancellationToken token = default)
        {
            if (this.DispatchAllSynchronouslyWhenSynchronized && this.IsSynchronized)
                return await this.Source.Invoke(func, DispatcherPriority.Normal, token);

            return await await this.Source.InvokeAsync(func, DispatcherPriority.Normal, token);
        }

        #endregion
    }
}
