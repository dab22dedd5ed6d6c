/*
 * Event data for a transition from one drawing to another, with a cancellation token. Handlers can
 * register Tasks through AddTransitionTask, and TransitionTasks exposes them read-only.
 */
using System.Threading;
using System.Threading.Tasks;
using OblaRo.Collections;

namespace OblaRo.Drawing.Effects;

public class TransitionEventArgs : EventArgs
{
    /// <summary>
    /// Starts empty for each event; each AddTransitionTask call appends one task.
    /// </summary>
    private readonly IndexedList<Task> _transitionTasks = [];

    public TransitionEventArgs(Transition transition, CanvasDrawing from, CanvasDrawing to, CancellationToken token)
    {
        CancellationToken = token;
        Transition = transition;
        From = from;
        To = to;
    }

    public void AddTransitionTask(Task task)
    {
        _transitionTasks.Add(task);
    }

    public CancellationToken CancellationToken { get; }
    public IReadOnlyArray<Task> TransitionTasks => _transitionTasks.ReadOnly;
    public Transition Transition { get; }
    public CanvasDrawing From { get; }
    public CanvasDrawing To { get; }
}
