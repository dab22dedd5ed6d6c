/*
 * Keeps an undo/redo history in two stacks of UndoRedoDelegates. AddAction pushes onto the undo
 * stack and clears the redo stack. Undo and Redo move the top entry to the opposite stack before
 * running its delegate. Every stack change happens under Lock(); after it, CheckCount trims the
 * combined count to MaxItems, UpdateLabels rebuilds the captions from the top entries, and CanUndo
 * and CanRedo are recomputed, with Changed raised only after the lock is released. The delegates
 * run outside the lock, with IsUndoing or IsRedoing set so that a second call returns early until
 * the first finishes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using OblaRo.Collections;
using OblaRo.Messaging;

namespace OblaRo.Services;

/// <summary>
/// Defines a class that manages undo/redo operations.
/// </summary>
[ServiceRegistration(CreationPolicy.PerDependency, typeof(IUndoService))]
public class UndoService : ServiceBase, IUndoService
{
    #region Fields

    /// <summary>
    /// Captions start as the bare words; the constructor's UpdateLabels call produces the same
    /// values while both stacks are empty.
    /// </summary>
    private string _undoLabel = "Undo";
    private string _redoLabel = "Redo";
    /// <summary>
    /// Zero until set. CheckCount treats zero or less as keeping nothing, so with this default
    /// every pushed entry is cleared from both stacks straight away.
    /// </summary>
    private int _maxItems;
    private bool _canUndo;
    private bool _canRedo;
    /// <summary>
    /// Set only while a delegate is running; IsBusy combines both flags so Undo and Redo refuse to
    /// start while either is active.
    /// </summary>
    private bool _isUndoing;
    private bool _isRedoing;

    #endregion

    #region Events

    /// <inheritdoc />
    public event EventHandler? Changed;

    #endregion

    #region Properties

    /// <summary>
    /// Gets the stack of undo commands.
    /// </summary>
    protected Stack<UndoRedoDelegates> Undos { get; } = new();

    /// <summary>
    /// Gets the stack of redo functionality.
    /// </summary>
    protected Stack<UndoRedoDelegates> Redos { get; } = new();

    /// <inheritdoc />
    public bool CanUndo
    {
        get => _canUndo;
        protected set => Notifier.SetProperty(ref _canUndo, value);
    }

    /// <inheritdoc />
    public int MaxItems
    {
        get => _maxItems;
        set
        {
            int oldValue = default;
            // SetProperty returns false when the value is unchanged, so trimming and notifications
            // are skipped in that case.
            if (!Notifier.SetProperty(ref _maxItems, value, ref oldValue, true))
                return;

            bool changed = false;
            using (Lock())
            {
                int undoCount = Undos.Count;
                int redoCount = Redos.Count;
                // This is the same difference CheckCount computes. For example, 6 undos plus 3
                // redos with MaxItems 5 gives 4 entries to drop, and only then are the stacks
                // trimmed and the captions rebuilt.
                int removeCount = undoCount + redoCount - MaxItems;
                if (removeCount > 0)
                {
                    changed = CheckCount();
                    UpdateLabels();
                }
            }

            // Raised after the lock is released, so Changed handlers do not run inside it.
            if (changed)
                OnChanged();

            OnPropertyChanged(nameof(MaxItems));
        }
    }

    /// <inheritdoc />
    public bool CanRedo
    {
        get => _canRedo;
        protected set => Notifier.SetProperty(ref _canRedo, value);
    }

    /// <inheritdoc />
    public bool IsUndoing
    {
        get => _isUndoing;
        protected set
        {
            bool oldValue = default;
            if (!Notifier.SetProperty(ref _isUndoing, value, ref oldValue, true))
                return;
            // IsBusy is computed from both flags, so its change notification has to be raised here
            // by hand.
            OnPropertyChanged(nameof(IsBusy));
            OnPropertyChanged(nameof(IsUndoing));
        }
    }

    /// <inheritdoc />
    public bool IsRedoing
    {
        get => _isRedoing;
        protected set
        {
            bool oldValue = default;
            if (!Notifier.SetProperty(ref _isRedoing, value, ref oldValue, true))
                return;
            OnPropertyChanged(nameof(IsBusy));
            OnPropertyChanged(nameof(IsRedoing));
        }
    }

    /// <inheritdoc />
    public bool IsBusy => IsUndoing || IsRedoing;

    /// <inheritdoc />
    public string UndoCaption
    {
        get => _undoLabel;
        protected set => Notifier.SetProperty(ref _undoLabel, value);
    }

    /// <inheritdoc />
    public string RedoCaption
    {
        get => _redoLabel;
        protected set => Notifier.SetProperty(ref _redoLabel, value);
    }

    /// <summary>
    /// Gets the application messenger used to report undo and redo operations.
    /// </summary>
    protected IMessenger Messenger => OblaRoContext.AppMessenger;

    #endregion

    #region Constructors

    /// <summary>
    /// Initializes a new instance of the <see cref="UndoService"/> class.
    /// </summary>
    public UndoService(Lazy<IOblaRoContext> oblaRoContext)
        : base(oblaRoContext)
    {
        // Both stacks are empty here, so the captions become the bare labels.
        this.UpdateLabels();
    }

    #endregion

    #region Methods

    /// <inheritdoc />
    public async Task Redo()
    {
        // Quick check without the lock; the state is checked again inside it because another call
        // may have started in between.
        if (!CanRedo || IsBusy)
            return;

        UndoRedoDelegates? redo = null;
        using (Lock())
        {
            if ((Redos.Count > 0) && !IsBusy)
            {
                // Both Can flags are cleared so commands stay disabled until the finally block
                // recomputes them from the stack counts.
                IsRedoing = true;
                CanUndo = false;
                CanRedo = false;
                redo = Redos.Pop();
                // The entry is moved back to the undo stack before its delegate runs.
                Undos.Push(redo);
                CheckCount();
                UpdateLabels();
            }
        }

        if (redo is null)
            return;

        try
        {
            // If the delegate throws, the error is only logged, no message is sent, and the entry
            // stays on the undo stack.
            await redo.Redo.Invoke();
            Messenger.Notify($"Redo {redo.Action.DisplayName}");
        }
        catch (Exception ex)
        {
            Log.Error(
                "An error occurred while performing an Redo operation.",
                details: ex.ToString());
        }
        finally
        {
            if (redo is not null)
            {
                using (Lock())
                {
                    IsRedoing = false;
                    // Recomputed from the counts, which AddAction or Clear may have changed while
                    // the delegate was running.
                    CanUndo = Undos.Count > 0;
                    CanRedo = Redos.Count > 0;
                }

                OnChanged();
            }
        }
    }

    /// <inheritdoc />
    public async Task Undo()
    {
        if (!CanUndo || IsBusy)
            return;

        UndoRedoDelegates? undo = null;
        using (Lock())
        {
            if ((Undos.Count > 0) && !IsBusy)
            {
                // Mirrors Redo: the entry moves to the redo stack before its delegate runs, and
                // both Can flags stay false until the finally block.
                IsUndoing = true;
                CanUndo = false;
                CanRedo = false;
                undo = Undos.Pop();
                Redos.Push(undo);
                CheckCount();
                UpdateLabels();
            }
        }

        if (undo is null)
            return;

        try
        {
            // On failure the entry remains on the redo stack and only a log entry records the
            // error.
            await undo.Undo.Invoke();
            Messenger.Notify($"Undo {undo.Action.DisplayName}");
        }
        catch (Exception ex)
        {
            Log.Error(
                "An error occurred while performing an Undo operation.",
                details: ex.ToString());
        }
        finally
        {
            if (undo is not null)
            {
                using (Lock())
                {
                    IsUndoing = false;
                    CanUndo = Undos.Count > 0;
                    CanRedo = Redos.Count > 0;
                }

                OnChanged();
            }
        }
    }

    /// <inheritdoc />
    public bool TryAppendToLastAction(
        Action addUndo,
        Action addRedo,
        UserActionType? onlyIfMatchingActionType = null)
        => TryAppendToLastAction(
            () => { addUndo(); return Task.CompletedTask; },
            () => { addRedo(); return Task.CompletedTask; },
            onlyIfMatchingActionType);

    /// <inheritdoc />
    public bool TryAppendToLastAction(
        Func<Task> addUndo,
        Func<Task> addRedo,
        UserActionType? onlyIfMatchingActionType = null)
    {
        using (Lock())
        {
            // With no undo entry there is nothing to extend, so the caller has to add its own
            // action.
            if (Undos.Count == 0)
                return false;

            if (onlyIfMatchingActionType is not null)
            {
                // When a type filter is given, the extra steps are merged only into an entry of
                // that type.
                if (Undos.Peek().Action.Type != onlyIfMatchingActionType)
                    return false;
            }
            // The top entry is replaced rather than changed, and it keeps its UserAction, so the
            // caption stays the same.
            var undo = Undos.Pop();

            // Undo runs the appended step before the original, the reverse of Redo's order, so
            // later steps are reverted before earlier ones.
            Func<Task> newUndo = async () =>
            {
                await addUndo();
                await undo.Undo();
            };

            Func<Task> newRedo = async () =>
            {
                await undo.Redo();
                await addRedo();
            };

            var newDel = new UndoRedoDelegates(
                newUndo,
                newRedo,
                undo.Action
            );

            // Neither Changed nor the captions are updated, since the stack count and the top
            // entry's action are unchanged.
            Undos.Push(newDel);
            return true;
        }
    }

    /// <inheritdoc />
    public void Clear()
    {
        using (Lock())
        {
            Undos.Clear();
            Redos.Clear();
            CheckCount();
            CanUndo = false;
            CanRedo = false;
            UpdateLabels();
        }

        OnChanged();
    }

    /// <inheritdoc />
    public void AddAction(UndoRedoDelegates del)
    {
        using (Lock())
        {
            Undos.Push(del);
            // A new action discards the redo history, because those entries no longer follow from
            // the current state.
            Redos.Clear();
            CheckCount();
            // While an undo or redo is running, CanUndo stays false; that call's finally block
            // sets it from the counts afterwards.
            CanUndo = Undos.Count > 0 && !IsBusy;
            CanRedo = false;
            UpdateLabels();
        }

        OnChanged();
    }

    /// <summary>
    /// Ensures the number of stored undo/redo commands falls within the value specified by
    /// <see cref="MaxItems"/>, if applicable.
    /// </summary>
    protected bool CheckCount()
    {
        int undoCnt = Undos.Count;
        int redoCnt = Redos.Count;
        int totalCnt = undoCnt + redoCnt;
        int diff = totalCnt - MaxItems;

        if (diff <= 0)
            return false;

        // A limit of zero or less keeps no history at all.
        if (MaxItems <= 0)
        {
            Undos.Clear();
            Redos.Clear();
            return true;
        }

        int undoRem=0, redoRem=0;
        // Example: 5 undos and 2 redos with MaxItems 4 give diff 3, and the gap of 3 covers it, so
        // 3 undos go. With 4 undos and 3 redos, diff is 3; the gap of 1 comes from undos first,
        // then the remaining 2 split as 1 each, leaving 2 and 2.
        if ((undoCnt - redoCnt) >= diff)
        {
            // remove all items from undos
            undoRem = diff;
        }
        else if ((redoCnt - undoCnt) >= diff)
        {
            // remove all items from redos
            redoRem = diff;
        }
        else
        {
            // remove some items from each until diff = 0           
            if (undoCnt > redoCnt)
            {
                undoRem = (undoCnt - redoCnt);
                diff -= undoRem;
            }
            else if (redoCnt > undoCnt)
            {
                redoRem = redoCnt - undoCnt;
                diff -= redoRem;
            }

            // An odd remainder takes its extra entry from redos. For example, 3 and 3 with
            // MaxItems 3 gives diff 3 and j = 1.5, so 1 undo and 2 redos are removed.
            float j = diff / 2.0F;

            undoRem += (int)Math.Floor(j);
            redoRem += (int)Math.Ceiling(j);
        }

        if (undoRem > 0)
        {
            int cnt = Undos.Count - undoRem;
            // Stack enumeration runs from top to bottom, so Take keeps the topmost entries, and
            // reversing them before pushing back restores their order; the deepest entries,
            // farthest from the current state, are dropped.
            var list = Undos.Take(cnt).Reverse().ToList();
            Undos.Clear();
            foreach (var u in list)
                Undos.Push(u);
        }

        if (redoRem > 0)
        {
            int cnt = Redos.Count - redoRem;
            var list = Redos.Take(cnt).Reverse().ToList();
            Redos.Clear();
            foreach (var r in list)
                Redos.Push(r);
        }

        return true;
    }

    /// <summary>
    /// Updates the undo and redo labels based on the command at the top of their respective stacks.
    /// </summary>
    protected virtual void UpdateLabels()
    {
        UndoCaption = GetLabel("Undo", Undos);
        RedoCaption = GetLabel("Redo", Redos);
    }

    /// <summary>
    /// Gets the undo or redo label that should be used based on the command at the top of the
    /// specified stack.
    /// </summary>
    protected string GetLabel(string label, Stack<UndoRedoDelegates> stack)
    {
        if (stack.Count == 0)
            return label;

        // Trim drops the trailing space when DisplayName is empty; for example, DisplayName "Move"
        // gives "Undo Move".
        return (label + " " + stack.Peek().Action.DisplayName).Trim();
    }

    /// <summary>
    /// Called after this service's internal undo and redo stacks have changed.
    /// </summary>
    protected void OnChanged()
        => Notifier.RaiseEvent(Changed);

    #endregion
}
