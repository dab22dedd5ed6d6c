using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

using OblaRo.Collections;
using OblaRo.Data;
using OblaRo.Logging;
using OblaRo.Messaging;
using OblaRo.Utils;

namespace OblaRo.Models;

/// <summary>
/// A record that keeps track of its children.
/// </summary>
/// <typeparam name="TOwner">The type of the owner record</typeparam>
/// <typeparam name="TChild">The type of a child record.</typeparam>
public abstract class CaseRecord<TOwner, TChild> : CaseRecord<TOwner>, IParentRecord<TOwner, TChild>
  where TOwner : CaseRecord<TOwner, TChild>
  where TChild : class, IChildRecord
{
  readonly Lazy<ChildRecordList<TOwner, TChild>> _children;
  int _childCount;
  int _isInvalidatingChildren;
  int _childrenVersion;
  int _pendingChildInvalidations;

  /// <summary>
  /// A completed task means the children are loaded. It is replaced rather than reset to start a
  /// new cycle.
  /// </summary>
  TaskCompletionSource _loadChildren = new();
  const int MaxChildLoadPasses = 5;

  /// <summary>
  /// Occurs when the child collection has changed.
  /// </summary>
  public event EventHandler<CollectionChangeEventArgs>? ChildCollectionChanged;

  /// <summary>
  /// Occurs when a record associated with the child has been deleted.
  /// </summary>
  public event EventHandler<RecordKeysEventArgs>? ChildAssociatedDeleted;

  /// <summary>
  /// Occurs when a record somewhere in the hierarchy has changed.
  /// </summary>
  public event EventHandler? DescendantsChanged;

  /// <summary>
  /// Initializes a new instance of the <see cref="CaseRecord{TOwner,TChild}"/> class.
  /// </summary>
  /// <param name="dataContext">The data context.</param>
  protected CaseRecord(IDataContext dataContext) : base(dataContext) {
    _children = new(CreateChildList);
    CanReorderChildren = true;
  }

  /// <inheritdoc />
  public override void CopyTo(TOwner destination, bool doNotCopyPrimaryKey, bool deepCopy) {
    base.CopyTo(destination, doNotCopyPrimaryKey, deepCopy);

    // Only the count is copied, not the child list. Setting it marks the destination dirty.
    destination.ChildCount = ChildCount;
  }

  async Task<IChildRecord?> IParentRecord.GetChildAt(Int32 index, IRepository repo) {
    return await GetChildAt(index, repo);
  }
  async Task<IChildRecord?> IParentRecord.GetChildAt(Int32 index, IRepositoryReadContext repo) {
    return await GetChildAt(index, repo);
  }

  /// <inheritdoc />
  public async Task<TChild?> GetChildAt(Int32 index, IRepository repo) {
    // The child at the given position may have already been loaded and
    // cached into this record's child list by an earlier read/save operation.
    if (TryGetLoadedChildAt(index, out var cachedChild)) return cachedChild;
    // Missing cached child should be recalculated
    using var r = await repo.OpenRead();
    return await GetChildAt(index, r);
  }

  /// <inheritdoc />
  public async Task<TChild?> GetChildAt(Int32 index, IRepositoryReadContext repo) {
    // The child at the given position may have already been loaded and
    // cached into this record's child list by an earlier read/save operation.
    if (TryGetLoadedChildAt(index, out var cachedChild)) return cachedChild;

    var source = repo.GetChildSource(this);
    // Ordering by display order and skipping index rows yields the child at that position, or null
    // if it has since gone.
    var range = new RecordRange {
      // Filter to all children of this parent
      Filter = new ParentKeyFilter(source, PrimaryKey),
      // We only need one child record at the given index
      MaxCount = 1,
      // Order by order in the parent collection
      Order = RecordOrder.ByDisplayOrder(),
      // Exclude the children before it.
      Skip = index,
    };
    return (await repo.Select<TChild>(range)).FirstOrDefault();
  }

  bool TryGetLoadedChildAt(Int32 index, out TChild? child) {
    var children = Children;
    var childCount = ChildCount;

    // The index is checked against ChildCount, not the list length, because the list may be
    // shorter or hold null slots.
    if (index < 0 || index > childCount - 1) {
      string message = $"Child index {index} is out of range of count ({childCount}).";
      throw new ArgumentOutOfRangeException(nameof(index), message);
    }

    // A slot past the loaded list, or a null slot, falls back to the repository.
    if (index < children.Count) {
      var cached = children[index];
      if (cached != null) {
        child = cached;
        return true;
      }
    }
    child = null;
    return false;
  }

  /// <summary>
  /// Returns a value indicating whether the record can have another record that is given.
  /// </summary>
  /// <param name="child">The child record</param>
  public override Boolean CanHaveChild(IRecord child) => child is TChild;

  /// <summary>
  /// Returns a value indicating whether the given child can have an attachment.
  /// </summary>
  /// <param name="record">The record</param>
  public virtual Boolean CanChildHaveAttachment(IMediaRecord record) => false;

  /// <summary>
  /// Creates a new child record.
  /// </summary>
  public virtual TChild CreateChild() => DataContext.CreateRecord<TChild>();

  IChildRecord IParentRecord.CreateChild() => CreateChild();

  async Task<IReadOnlyArray<IChildRecord>> IParentRecordBase.GetChildren(IRepositoryReadContext repo, bool doNotUseChildCollection) {
    return await GetChildren(repo, doNotUseChildCollection);
  }

  /// <inheritdoc />
  public async Task<IReadOnlyArray<TChild>> GetChildren(IRepository repo) {
    await LoadChildren(repo);
    return Children.ReadOnly;
  }

  /// <inheritdoc />
  public async Task<IReadOnlyArray<TChild>> GetChildren(IRepositoryReadContext repo, Boolean doNotUseChildCollection = false) {
    if (doNotUseChildCollection) {
      // This reads straight from the repository and neither fills nor touches Children; the
      // children read have this record as their parent, as LoadChildren gives them.
      var children = await repo.SelectChildren(this);
      foreach (var child in children) child.Parent = this;
      return children.ToReadOnly<TChild>();
    }
    await LoadChildren(repo);
    return Children.ReadOnly;
  }

  /// <inheritdoc />
  public async Task LoadChildren(IRepository repo, CancellationToken ct = default) {
    ct.ThrowIfCancellationRequested();

    // Fast path, check if the children were already loaded.
    if (!IsChildrenReloadRequired(out var wasAlreadyLoaded)) {
      if (wasAlreadyLoaded)
        _loadChildren.TrySetResult();
      return;
    }
    // This runs the read-context overload inside a repository read.
    await repo.Read(r => LoadChildren(r, ct));
  }

  /// <inheritdoc />
  public async Task LoadChildren(IRepositoryReadContext repo, CancellationToken ct = default) {
    ct.ThrowIfCancellationRequested();

    // Fast path exit; check if the children were already loaded.
    if (!IsChildrenReloadRequired(out var wasAlreadyLoaded)) {
      if (wasAlreadyLoaded)
        _loadChildren.TrySetResult();
      return;
    }
    // Slow path:
    // Since we already know the children are not loaded yet, we can safely assume we need to load them
    // If another thread is already loading the children, we await that task and return the same outcome.
    Task? existingTask = null;
    var released = false;
    using (TimedLocker.Lock(SyncLock)) {
      // Only one loader runs at a time. Later callers await the running load's task and share its
      // result or exception.
      if (IsLoadingChildren) {
        existingTask = _loadChildren.Task;
      } else {
        IsLoadingChildren = true;
      }
    }
    if (existingTask != null) {
      // Wait outside the lock
      await existingTask;
      return;
    }
    try {
      // Each pass snapshots the version, loads, and then checks whether an invalidation ran
      // meanwhile. If one did, the pass is thrown away and the load starts again, for at most
      // MaxChildLoadPasses passes.
      for (var pass = 1; ; pass++) {
        int version;
        using (TimedLocker.Lock(SyncLock)) {
          // The version is read before the repository call, so an invalidation that starts during
          // the load either bumps the version or is still counted as pending when the check below
          // runs.
          version = _childrenVersion;
        }
        await repo.LoadChildren(this.AsReadOnlyArrayOf(), ct);
        // The list may now be shorter than ChildCount if children were deleted, so ChildCount is
        // reconciled after a clean pass.
        var newChildCount = Children.Count;
        // Always update the ChildCount in case the Children were missing some children due to being deleted.
        // Check if any children were invalidated while we were loading
        // - If so: If we still have passes left, start a new attempt
        // - If not, mark the children as loaded.
        if (WereChildrenInvalidatedSince(version)) {
          if (pass >= MaxChildLoadPasses) {
            Log.Warning($"The children of a record kept changing while they were loaded; gave up after {pass} attempts. ({this})", LogAspect.Data);
            // return whatever we have.
            TaskCompletionSource task;
            using (TimedLocker.Lock(SyncLock)) {
              // Waiters are released with whatever is loaded, but a fresh source is installed so
              // HasLoadedChildren stays false and the next call reloads.
              task = _loadChildren;
              // reset, must assume invalidated
              _loadChildren = new();
              IsLoadingChildren = false;
              released = true;
            }
            task.TrySetResult();
            return;
          }
          continue;
        }
        if (newChildCount != ChildCount) {
          ChildCount = newChildCount;
        }
        TaskCompletionSource success;
        using (TimedLocker.Lock(SyncLock)) {
          // This check is repeated under the lock so that no invalidation can slip in between the
          // check and completing the task. InvalidateChildren leaves _loadChildren alone while a
          // load runs, so this loader alone decides the outcome.
          if (IsInvalidated(version)) {
            continue;
          }
          success = _loadChildren;
          IsLoadingChildren = false;
          released = true;
        }
        success.TrySetResult();
        return;
      }
    } catch (Exception ex) {
      TaskCompletionSource task;
      using (TimedLocker.Lock(SyncLock)) {
        task = _loadChildren;
        // Callers awaiting this load get the same exception. The fresh source lets a later call
        // try again.
        task.TrySetException(ex);
        // reset for retry
        _loadChildren = new();
        IsLoadingChildren = false;
        released = true;
      }
      // consume task exception to avoid unhandled task exception
      _ = task.Task.Exception;
      throw;
    } finally {
      if (!released) {
        using (TimedLocker.Lock(SyncLock))
          IsLoadingChildren = false;
      }
    } 
  }

  /// <inheritdoc />
  protected override void FillSerializableFields(IDataFields fields) {
    base.FillSerializableFields(fields);

    fields.ForType<CaseRecord<TOwner, TChild>>()
      .Add("Children", r => r.ChildCount, (r, v) => r.ChildCount = v);
  }
  /// <inheritdoc />
  protected override IEnumerable<NotifySuspensionScope> PropagateSuspension() {
    // avoid lazy initialization of the children.
    if (_children.IsValueCreated)
      return base.PropagateSuspension().Append(((IObservableObject)Children).BeginNotifySuspensionScope());
    return base.PropagateSuspension();
  }
  /// <inheritdoc />
  protected override IReadOnlyArray<ChangeRegistration> GetChangeRegistrationsInternal(IChangeMessenger messenger) {
    var registrations = base.GetChangeRegistrationsInternal(messenger);
    var key = this.RecordKey;
    return registrations.Concat([
      ReadOnlyArray.AsReadOnlyArray<ChangeRegistration>(new ChangeRegistration[] {
        new ChangeRegistration<CaseRecordChildCollectionChangedDataMessage>(this, key, HandleChildRecordsChangedMessage),
        new ChangeRegistration<CaseRecordChildAssociatedDeletedDataMessage>(this, key, HandleChildAssociatedDeletedMessage),
        new ChangeRegistration<CaseRecordDescendantsChangedDataMessage>(this, key, HandleDescendantsChangedMessage),
      }),
    ]);
  }
  /// <inheritdoc />
  protected override void OnPrimaryKeyChanged(Int32 value, Int32 previousValue) {
    // avoid creation of lazy child list
    if (_children.IsValueCreated) {
      // update parent key of children
      foreach (var child in Children) {
        child.ParentPrimaryKey = value;
      }
    }
    base.OnPrimaryKeyChanged(value, previousValue);
  }

  /// <summary>
  /// Called when notification about a collection change message has been received, but before the bindable collection
  /// has been updated.
  /// </summary>
  /// <param name="changes">The collection changes.</param>
  /// <param name="items">The new items.</param>
  protected virtual void OnChildCollectionChanging(ICollectionChanges<TChild> changes, IReadOnlyArray<TChild> items) {
    // Changes with a null item are dropped before reparenting.
    var childChanges = changes.Where(i => i.Item != null).ToReadOnly<ItemChange<TChild>>().ToCollectionChanges();
    // While InvalidateChildren clears the list, removals must not detach children or change
    // ChildCount.
    if (_isInvalidatingChildren > 0) {
      return;
    }
    foreach (var removed in childChanges.Removed) {
      // A removed child is detached only if it still points at this record, because another parent
      // may already have claimed it.
      if (removed.CanBeReparented && removed.Parent == this) {
        removed.Parent = null;
      }
    }
    foreach (var added in childChanges.Added) {
      added.Parent = this;
    }
    // This is the count before the change. For example, 5 items after 2 adds and 1 removal gives 5
    // + 1 - 2 = 4. ChildCount follows the list only when it matched the list before the change.
    // Otherwise it keeps the repository total, which a partly loaded list can be below.
    var expectedChildCount = items.Count + childChanges.Removed.Count - childChanges.Added.Count;
    if (ChildCount == expectedChildCount) {
      ChildCount = items.Count;
    }
  }

  /// <summary>
  /// A persisted record skips the reload when it has no children, when a load already completed, or
  /// when the list holds ChildCount entries that are all persisted. A null entry counts as not
  /// persisted. A phantom record always reloads.
  /// </summary>
  bool IsChildrenReloadRequired(out bool wasAlreadyLoaded) {
    var newChildren = ChildCount == 0;
    var loaded = HasLoadedChildren;
    var allPersisted = ChildCount == Children.Count && Children.All(c => c?.IsPhantom == false);
    if (!this.IsPhantom && (newChildren || loaded || allPersisted)) {
      // Only the fully persisted case reports loaded, so the caller completes the task and
      // HasLoadedChildren becomes true without a query.
      wasAlreadyLoaded = allPersisted;
      return false;
    }
    wasAlreadyLoaded = false;
    return true;
  }

  ChildRecordList<TOwner, TChild> CreateChildList() {
    return new((TOwner)this);
  }
  void RaiseChildCollectionChanged(CollectionChangeEventArgs e) {
    ChildCollectionChanged?.Invoke(this, e);
  }
  void RaiseChildAssociatedDeleted(RecordKeysEventArgs e) {
    ChildAssociatedDeleted?.Invoke(this, e);
  }
  void RaiseDescendantsChanged() {
    DescendantsChanged?.Invoke(this, EventArgs.Empty);
  }
  void HandleChildRecordsChangedMessage(Object recipient, CaseRecordChildCollectionChangedDataMessage msg) {
    // The loaded children are cleared unless the message adds or reorders a child already parented
    // here. For removals, they are cleared only if a loaded child was removed. A message with none
    // of these also clears.
    var clear = true;
    if (msg.Added is { } added && added.Any(i => i is IChildRecord childRecord && childRecord.Parent == this))
      clear = false;
    else if (msg.IndexChanged is { } changed && changed.Any(i => i is IChildRecord childRecord && childRecord.Parent == this))
      clear = false;
    else if (msg.Removed?.Count > 0) {
      clear = Children.Any(c => c != null && msg.Removed.Contains(c.RecordKey));
    }
    InvalidateChildren(clear);
    // Event args are built only when a handler is attached. Raising is throttled by Notifier.
    if (ChildCollectionChanged is { } collectionChanged) {
      var eventArgs = new CollectionChangeEventArgs(msg.Source);
      Notifier.InvokeThrottled(eventArgs, RaiseChildCollectionChanged);
    }
  }
  void HandleChildAssociatedDeletedMessage(Object recipient, CaseRecordChildAssociatedDeletedDataMessage msg) {
    if (ChildAssociatedDeleted is { } associatedDeleted) {
      var eventArgs = new RecordKeysEventArgs(msg.ChildKeys);
      Notifier.InvokeThrottled(eventArgs, RaiseChildAssociatedDeleted);
    }
  }
  Task HandleDescendantsChangedMessage(Object recipient, CaseRecordDescendantsChangedDataMessage msg, CancellationToken token) {
    if (DescendantsChanged is { } descendantsChanged) {
      return Notifier.InvokeThrottled(RaiseDescendantsChanged);
    }
    return Task.CompletedTask;
  }
  void InvalidateChildren(Boolean clearChildren = false) {
    // The pending count rises before the clear, so a concurrent loader sees the list as stale even
    // before the version changes.
    using (TimedLocker.Lock(SyncLock))
      _pendingChildInvalidations++;

    try {
      if (clearChildren && _children.IsValueCreated && _children.Value.Count > 0) {
        // This is a counter, not a flag, so overlapping clears keep OnChildCollectionChanging
        // suppressed until the last one ends.
        Interlocked.Increment(ref _isInvalidatingChildren);
        try {
          // force removals to be triggered.
          Children.Clear();
        } finally {
          Interlocked.Decrement(ref _isInvalidatingChildren);
        }
      }
    } finally {
      using (TimedLocker.Lock(SyncLock)) {
        _pendingChildInvalidations--;
        _childrenVersion++;
        // Only reset child loading if we were finished (did not happen while the loading was running)
        // The loading is responsible of finishing it.
        if (!IsLoadingChildren) {
          _loadChildren = new();
        }
      }
    }
  }

  bool WereChildrenInvalidatedSince(int version) {
    using (TimedLocker.Lock(SyncLock)) {
      return IsInvalidated(version);
    }
  }

  /// <summary>
  /// A child list counts as stale while an invalidation is still running or once one has finished
  /// since the snapshot. For example, with a snapshot of 3 and a completed invalidation, the
  /// version is now 4, so the pass is retried.
  /// </summary>
  bool IsInvalidated(int version) => _pendingChildInvalidations > 0 || version != _childrenVersion;

  /// <summary>
  /// Gets a value indicating whether this instance is in the process of loading its children.
  /// </summary>
  protected Boolean IsLoadingChildren { get; private set; }

  /// <summary>
  /// Gets a value indicating whether this instance's children was loaded.
  /// </summary>
  public Boolean HasLoadedChildren => _loadChildren.Task.IsCompleted;

  /// <summary>
  /// Gets a value indicating how many child records this parent has.
  /// </summary>
  public Int32 ChildCount {
    get => _childCount;
    set {
      int previousCount = default;
      // Nothing below runs when the value is unchanged.
      if (!Notifier.SetProperty(ref _childCount, value, out previousCount))
        return;
      // Children considered loaded while the count was zero are stale now.
      if (previousCount == 0 && value > 0 && HasLoadedChildren) {
        InvalidateChildren();
      }
      SetDirty();
      OnPropertyChanged();
    }
  }

  /// <summary>
  /// Gets the children of this parent.
  /// </summary>
  public IChildRecordList<TChild> Children => _children.Value;
  IReadOnlyArray<TChild> IParent<TChild>.Children => this.Children.ReadOnly;
  IChildRecordList IParentRecord.Children => this.Children;
  IReadOnlyArray<IChild> IHasChildren.Children => this.Children.ReadOnly;
  /// <inheritdoc />
  public override Boolean HasChildren => this.ChildCount > 0;
  /// <inheritdoc />
  public Boolean CanReorderChildren { get; protected set; }

  /// <summary>
  /// The backing collection implementation of a record list of children associated with a parent.
  /// </summary>
  public abstract class ChildRecordListInternal : RecordList<TChild>, IHasOwner<TOwner> {
    /// <summary>
    /// Initializes a new instance of the <see cref="ChildRecordListInternal"/> class.
    /// </summary>
    /// <param name="owner">The parent record associated with the list.</param>
    protected ChildRecordListInternal(TOwner owner) {
      this.Owner = owner;
    }

    /// <inheritdoc />
    protected sealed override void OnBeginChanging(ICollectionBuilder<TChild> builder) {
      base.OnBeginChanging(builder);

      IReadOnlyArray<TChild> items = builder.ToReadOnly(out var changes);
      // The owner sees the resulting items and the changes before the list applies them, so it can
      // reparent and adjust ChildCount.
      this.Owner?.OnChildCollectionChanging(changes, items);
    }

    /// <inheritdoc />
    Object IHasOwner.Owner => Owner;
    /// <summary>
    /// Gets the parent record that owns the list.
    /// </summary>
    public TOwner Owner { get; }
  }
}
