using System;
using System.Threading.Tasks;

namespace OblaRo.Services;

/// <summary>
/// Defines a container for undo/redo actions.
/// </summary>
public class UndoRedoDelegates
{
    /// <summary>
    /// Initializes a new instance of the <see cref="UndoRedoDelegates"/> class.
    /// </summary>
    public UndoRedoDelegates(Action undo, Action redo, UserAction action)
        : this(() => { undo(); return Task.CompletedTask; }, () => { redo(); return Task.CompletedTask; }, action)
    {
    }

    /// <summary>
    /// Initializes a new instance of the <see cref="UndoRedoDelegates"/> class.
    /// </summary>
    public UndoRedoDelegates(Func<Task> undo, Func<Task> redo, UserAction action)
    {
        // Synchronous delegates arrive here wrapped in already-completed tasks, so callers always
        // await a Func<Task>. The properties are read-only, so extending an entry means replacing
        // it.
        this.Undo = undo;
        this.Redo = redo;
        this.Action = action;
    }

    /// <summary>
    /// Gets the undo functionality.
    /// </summary>
    public Func<Task> Undo { get; }

    /// <summary>
    /// Gets the redo functionality.
    /// </summary>
    public Func<Task> Redo { get; }

    /// <summary>
    /// Gets the user action that this undo/redo pair belongs to.
    /// </summary>
    public UserAction Action { get; }
}
