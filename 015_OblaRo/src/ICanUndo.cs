using System.Threading.Tasks;

namespace OblaRo;

/// <summary>
/// Represents an object that can undo state changes.
/// </summary>
public interface ICanUndo
{
    /// <summary>
    /// Undoes the last state change.
    /// </summary>
    Task Undo();

    /// <summary>
    /// Redoes the last state change that was undone.
    /// </summary>
    Task Redo();

    /// <summary>
    /// Gets a value indicating whether this instance can undo.
    /// </summary>
    bool CanUndo { get; }

    /// <summary>
    /// Gets a value indicating whether this instance can redo.
    /// </summary>
    bool CanRedo { get; }

    /// <summary>
    /// Gets a value indicating the current undo caption.
    /// </summary>
    string UndoCaption { get; }

    /// <summary>
    /// Gets a value indicating the current redo caption.
    /// </summary>
    string RedoCaption { get; }
}
