/*
 * Extends ICanUndo with a change event, clearing, adding actions, and appending sync or async undo
 * and redo steps to the last action.
 */
using System;
using System.Threading.Tasks;

namespace OblaRo.Services;

public interface IUndoService : ICanUndo
{
    event EventHandler Changed;
    void Clear();
    void AddAction(UndoRedoDelegates del);
    bool TryAppendToLastAction(Action addUndo, Action addRedo, UserActionType? onlyIfMatchingActionType = null);
    bool TryAppendToLastAction(Func<Task> addUndo, Func<Task> addRedo, UserActionType? onlyIfMatchingActionType = null);
    int MaxItems { get; set; }
}
