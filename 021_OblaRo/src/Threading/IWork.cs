using OblaRo.Collections;
using System;
using System.ComponentModel;
using System.Threading.Tasks;

namespace OblaRo.Threading;

public interface IWork : IExecutionStatus, INotifyPropertyChanged
{
    /// <summary>
    /// Raised when Run fails; may fire off the UI thread.
    /// </summary>
    event EventHandler<WorkErrorEventArgs> Errored;

    /// <summary>
    /// Executes this work in the background.
    /// </summary>
    /// <remarks>
    /// This method will be run on the current thread pool so must be thread safe!
    /// </remarks>
    Task Run();

    /// <summary>
    /// If this task supports being canceled then it will be...
    /// </summary>
    void TryCancel();

    IDispatcher Dispatcher { get; }

    bool IsRunning { get; }

    /// <summary>
    /// True if a cancellation has been requested, but the task has yet to specify it has finished (see, <see cref="IExecutionStatus.HasFinished"/>).
    /// </summary>
    bool IsCancellationRequested { get; }

    /// <summary>
    /// Ordering key used when work items are listed.
    /// </summary>
    DateTime SortTime { get; }
    IExecutionTokenSource ExecutionTokenSource { get; }

    /// <summary>
    /// The task returned by Run, for awaiting completion.
    /// </summary>
    Task Task { get; }
}
