/*
 * Keeps two lists in step: an observable list of items and the child tree nodes built from them.
 * Public item methods change the item list under SyncRoot, then rebuild the nodes outside the
 * lock, either directly (SetItems) or through a throttled call (add, insert, remove). A rebuild
 * commits only if the item list is still the same snapshot it started from. Expanded and selected
 * descendants are cached and reset whenever a child node reports a change. Removed nodes get
 * OnRemovedFromTree only once SyncRoot is no longer held: either directly, or from a pending queue
 * drained later or by a background task.
 */
using OblaRo.Extensions;
using OblaRo.Logging;
using OblaRo.Models;
using OblaRo.Threading;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace OblaRo.Collections;

public abstract class TreeNodeList<TTreeNode, TItem>
    : DescendantList<ITreeNode, TTreeNode, ITreeNode>, ITreeNodeList
        where TTreeNode : class, ITreeNode, ISelectable
        where TItem : class, IEquivalence, IHierarchic
{
    public event EventHandler? ExpandedDescendantCollectionChanged;
    public event EventHandler? SelectedDescendantCollectionChanged;
    public event EventHandler<BringIntoViewRequestEventArgs>? BringDescendantIntoViewRequested;

    protected TreeNodeList(ITreeNode owner)
        : base(owner)
    {
        // Lazy defers the virtual CreateItemsList until ItemsInternal is first read, so it does
        // not run inside this constructor.
        _itemsList = new Lazy<IObservableList<TItem>>(CreateItemsList);
        // Empty arrays here stand for "nothing cached yet"; null later marks a cache to recompute
        // on next read.
        _expandedDescendants = ReadOnlyArray<TTreeNode>.Empty;
        _selectedDescendants = ReadOnlyArray<TTreeNode>.Empty;

        Owner.ExpandedChanged += HandleOwnerExpandedChanged;
    }

    protected abstract TTreeNode CreateChild(TItem item);

    /// <summary>
    /// Returns false without rebuilding when the item list reports no change; otherwise it rebuilds
    /// at once on the calling thread, so status can report progress and cancel.
    /// </summary>
    public bool SetItems(IReadOnlyArray<TItem> items, IExecutionStatus status)
    {
        using (TimedLocker.Lock(SyncRoot, false))
        {
            if (!ItemsInternal.SetItems(items))
                return false;
        }

        RebuildChildNodes(status);

        return true;
    }

    public bool TryInsertItems(int index, IReadOnlyArray<TItem> items)
        => TryAddTreeNodeItemsInternal(items, index);

    public virtual bool TryAddItems(IReadOnlyArray<TItem> items)
        => TryAddTreeNodeItemsInternal(items);

    /// <summary>
    /// Removes the items equivalent to any of <paramref name="items"/> under the lock and rebuilds
    /// the nodes outside it; false when none was listed.
    /// </summary>
    public bool TryRemoveItems(IReadOnlyArray<TItem> items)
    {
        using (TimedLocker.Lock(SyncRoot, false))
        {
            // An empty request returns before RemoveAll; a request that matches nothing also
            // returns false and schedules no rebuild.
            if (items.Count is 0 || ItemsInternal.RemoveAll(i => items.ContainsEquivalent(i)) is 0)
                return false;
        }

        // The throttled rebuild's task is not awaited, so the nodes can lag behind Items after
        // this returns.
        RebuildChildNodesThrottled();

        return true;
    }

    public IReadOnlyArray<TTreeNode> FindByItems(IReadOnlyArray<TItem> items)
    {
        using (TimedLocker.Lock(SyncRoot, false))
        {
            // Nodes are matched by their item, not by item index, since the nodes may not be
            // rebuilt yet after items were added or inserted.
            var list = new List<TTreeNode>();

            foreach (var node in ReadOnly)
                if (items.ContainsEquivalent(node.Item))
                    list.Add(node);

            return list.AsReadOnlyArray();
        }
    }

    /// <summary>
    /// Raising _mutationDepth makes OnNodesRemoved only queue the cleared nodes;
    /// DetachPendingRemoved below detaches them after the lock is released.
    /// </summary>
    public virtual void ClearAll()
    {
        using (TimedLocker.Lock(SyncRoot, false))
        {
            _mutationDepth++;

            try
            {
                Clear();
            }
            finally
            {
                _mutationDepth--;
            }

            ItemsInternal.Clear();
        }

        // When ClearAll is reached from RebuildChildNodes, the outer lock is still held here, so
        // detaching moves to a background task.
        DetachPendingRemoved();
    }

    /// <summary>
    /// Text search selects nothing by default; derived lists may override it.
    /// </summary>
    public virtual bool SetSelection(string searchText, CancellationToken token = default)
        => false;

    /// <summary>
    /// Nodes of any other node type are dropped before selecting.
    /// </summary>
    void ITreeNodeList.SetSelection(IReadOnlyArray<ITreeNode> items, CancellationToken token)
        => SetSelection(items.OfType<TTreeNode>().ToReadOnly(), token);

    /// <summary>
    /// The deselection set is every selected node found under Owner plus the cached selection,
    /// minus the new selection. Example: selected {A,B}, requested {B,C} gives deselect {A} and
    /// select {B,C}.
    /// </summary>
    public void SetSelection(IReadOnlyArray<TTreeNode> items, CancellationToken token = default)
    {
        if (ReadOnly.Count is 0)
            return;

        token.ThrowIfCancellationRequested();

        var newSelection = FilterSelection(items);

        var newDeselection = Owner!.FindDescendants<TTreeNode>(n => n.IsSelected)
            .Concat(SelectedDescendants)
            .Distinct()
            .ToReadOnly()
            .Except(newSelection)
            .ToReadOnly();

        if (newSelection.Count is 0 && newDeselection.Count is 0)
            return;

        // Each distinct parent of a changed node is collected so that its list raises one
        // selection notification after all flags are set.
        var relatedOwners = newSelection
            .Concat(newDeselection)
            .Select(n => n.Parent)
            .WhereNotNull()
            .Distinct()
            .ToReadOnly();

        using (relatedOwners.BeginNotifySuspensionScopeOnEach(false))
        using (newSelection.BeginNotifySuspensionScopeOnEach(false))
        using (newDeselection.BeginNotifySuspensionScopeOnEach(false))
        {
            token.ThrowIfCancellationRequested();

            foreach (var node in newDeselection)
                node.IsSelected = false;

            foreach (var node in newSelection)
                node.IsSelected = true;
        }

        token.ThrowIfCancellationRequested();

        // Only parents whose child list is this same generic type get notified.
        foreach (var owner in relatedOwners)
            if (owner.Children is TreeNodeList<TTreeNode, TItem> treeNodeList)
                treeNodeList.OnSelectedDescendantCollectionChanged();
    }

    public void ClearSelection()
        => SetSelection(ReadOnlyArray<TTreeNode>.Empty, CancellationToken.None);

    public bool HasSingleSelection
        => SelectedDescendants.Count is 1;

    public bool HasSelection
        => SelectedDescendants.Count > 0;

    /// <summary>
    /// Null-coalescing assignment recomputes only after OnExpandedDescendantCollectionChanged reset
    /// the cache.
    /// </summary>
    public IReadOnlyArray<TTreeNode> ExpandedDescendants
        => _expandedDescendants ??= GetExpandedDescendants();

    IReadOnlyArray<ITreeNode> ITreeNodeList.ExpandedDescendants
        => ExpandedDescendants;

    public IReadOnlyArray<TTreeNode> SelectedDescendants
        => _selectedDescendants ??= GetSelectedDescendants();

    IReadOnlyArray<ITreeNode> ITreeNodeList.SelectedDescendants
        => SelectedDescendants;

    IReadOnlyArray<ITreeNode> ITreeNodeList.Descendants
        => Descendants;

    public IReadOnlyObservableList<TItem> Items
        => ItemsInternal;

    IReadOnlyObservableList<IHierarchic> ITreeNodeList.Items
        => Items;

    IReadOnlyArray<ITreeNode> IHasReadOnly<ITreeNode>.ReadOnly
        => ReadOnly;

    /// <summary>
    /// Compares child nodes in order, not the item list.
    /// </summary>
    public override bool IsEquivalent(object other, Tolerance tolerance)
        => other is TreeNodeList<TTreeNode, TItem> r && ReadOnly.IsSequenceEquivalent(r.ReadOnly, tolerance);

    protected virtual IReadOnlyArray<TTreeNode> FilterSelection(IReadOnlyArray<TTreeNode> selected)
        => selected;

    protected Task RebuildChildNodesThrottled()
        => Notifier.InvokeThrottled(RebuildChildNodes);

    protected void RebuildChildNodes()
        => RebuildChildNodes(ExecutionStatus.None);

    /// <summary>
    /// Reuses the node at index i only when its Item is the same reference as items[i]. Example:
    /// items [a,b,c] and nodes [a,x] give [a, new b, new c]. Progress is reported only for newly
    /// created nodes, as i+1 of itemCount.
    /// </summary>
    protected virtual void RebuildChildNodes(IExecutionStatus status)
    {
        var timer = PerformanceTimer.StartNew();

        try
        {
            // Items and nodes are read without the lock; the reference check at commit detects
            // whether items changed meanwhile.
            var items = ItemsInternal.ReadOnly;
            var nodes = ReadOnly;

            if (items.Count is 0)
            {
                using (TimedLocker.Lock(SyncRoot, false))
                {
                    // A newer item list makes this pass stale; each mutating method here triggers
                    // its own rebuild after changing items.
                    if (!ReferenceEquals(items, ItemsInternal.ReadOnly))
                        return;

                    ClearAll();
                }

                timer.Mark("Cleared nodes and done");
                return;
            }

            status.ThrowIfCancellationRequested();

            var itemCount = items.Count;
            var newNodes = new TTreeNode[itemCount];
            // Take trims surplus nodes when the item list shrank; indices past the old node count
            // stay null and are created below.
            var existingNodes = nodes.Take(itemCount).ToArray();

            timer.Mark("Found existing nodes");

            existingNodes.CopyTo(newNodes, 0);

            timer.Mark("Copied existing nodes");

            var newNodesTimer = PerformanceTimer.Create(false, timer.Name + " (new nodes)");

            for (var i = 0; i < itemCount; i++)
            {
                status.ThrowIfCancellationRequested();

                var node = newNodes[i];
                var item = items[i];

                if (node is null || !ReferenceEquals(node.Item, item))
                {
                    newNodesTimer.Start();
                    newNodes[i] = CreateChildInternal(item);
                    newNodesTimer.Stop();

                    status.SetPercentComplete(i + 1, itemCount);
                }
            }

            newNodesTimer.MarkAccumulated();

            timer.Mark("Created additional nodes");

            status.ThrowIfCancellationRequested();

            var newNodesReadOnly = newNodes.ToReadOnly();

            using (TimedLocker.Lock(SyncRoot, false))
            {
                // Built nodes are thrown away if items changed during construction.
                if (ReferenceEquals(items, ItemsInternal.ReadOnly))
                {
                    // Depth above zero makes nodes removed by base.SetItems wait in the queue
                    // until DetachPendingRemoved runs after the lock is released.
                    _mutationDepth++;

                    try
                    {
                        base.SetItems(newNodesReadOnly, status.CancellationToken);
                    }
                    finally
                    {
                        _mutationDepth--;
                    }
                }
            }

            DetachPendingRemoved();

            timer.Mark("Added nodes for items");
        }
        finally
        {
            timer.Stop();
        }
    }

    protected virtual void InitializeChild(TTreeNode child, TItem item)
        => Owner.InitializeChild(child, item);

    protected virtual IObservableList<TItem> CreateItemsList()
        => new ObservableList<TItem>();

    protected virtual void OnSorterChanged()
    {
        if (Sorter is not null)
            Sort(Sorter);
    }

    /// <summary>
    /// Only owner expansion raises a notification; collapsing does not. A missing owner counts as
    /// expanded.
    /// </summary>
    protected virtual void OnOwnerExpandedChanged()
    {
        if (Owner?.IsExpanded ?? true)
            OnExpandedDescendantCollectionChanged();
    }

    /// <summary>
    /// Clearing the cache before raising events means handlers that read SelectedDescendants see
    /// the new state.
    /// </summary>
    protected virtual void OnSelectedDescendantCollectionChanged()
    {
        _selectedDescendants = null;

        Notifier.RaiseEvent(SelectedDescendantCollectionChanged);

        OnPropertyChanged(nameof(HasSelection));
        OnPropertyChanged(nameof(HasSingleSelection));
        OnPropertyChanged(nameof(SelectedDescendants));
    }

    protected virtual void OnExpandedDescendantCollectionChanged()
    {
        _expandedDescendants = null;

        Notifier.RaiseEvent(ExpandedDescendantCollectionChanged);

        OnPropertyChanged(nameof(ExpandedDescendants));
    }

    /// <summary>
    /// After a batch of node changes the expanded, selected and descendant notifications are all
    /// raised, expanded only when the owner is expanded.
    /// </summary>
    protected override void OnEndChangingOverride(ICollectionChanges<TTreeNode> changes)
    {
        base.OnEndChangingOverride(changes);

        if (Owner?.IsExpanded ?? true)
            OnExpandedDescendantCollectionChanged();

        OnSelectedDescendantCollectionChanged();

        OnDescendantCollectionChanged(changes);
    }

    /// <summary>
    /// Added nodes get handlers so their expansion, selection and bring-into-view events bubble
    /// into this list; removed nodes lose them so they no longer reach it.
    /// </summary>
    protected override void OnCollectionChangedOverride(ICollectionChanges<TTreeNode> changes)
    {
        Guard.DoesNotContainNull(changes.Added);
        Guard.DoesNotContainNull(changes.Removed);
        Guard.DoesNotContainNull(changes.IndexChanged);

        foreach (var item in changes.Added)
        {
            item.BringIntoViewRequested += HandleItemBringIntoViewRequested;
            item.BringDescendantIntoViewRequested += HandleItemBringIntoViewRequested;
            item.ExpandedChanged += HandleItemExpandedChanged;
            item.ExpandedDescendantCollectionChanged += HandleItemExpandedDescendantCollectionChanged;
            item.SelectedDescendantCollectionChanged += HandleItemSelectedDescendantCollectionChanged;
        }

        foreach (var item in changes.Removed)
        {
            item.BringIntoViewRequested -= HandleItemBringIntoViewRequested;
            item.BringDescendantIntoViewRequested -= HandleItemBringIntoViewRequested;
            item.ExpandedChanged -= HandleItemExpandedChanged;
            item.ExpandedDescendantCollectionChanged -= HandleItemExpandedDescendantCollectionChanged;
            item.SelectedDescendantCollectionChanged -= HandleItemSelectedDescendantCollectionChanged;
        }

        base.OnCollectionChangedOverride(changes);

        OnNodesRemoved(changes.Removed);
    }

    /// <summary>
    /// On a thread not holding SyncRoot, pending and removed nodes are detached at once. Under the
    /// lock they are queued. With depth zero no caller will drain the queue, so a background task
    /// does it once the lock is free.
    /// </summary>
    private void OnNodesRemoved(IReadOnlyArray<TTreeNode> removed)
    {
        if (removed.Count is 0)
            return;

        if (!Monitor.IsEntered(SyncRoot))
        {
            DetachPendingRemoved();
            DetachNodes(removed);
        }
        else
        {
            (_pendingDetach ??= []).AddRange(removed);

            if (_mutationDepth is 0)
                Task.Run(DetachPendingRemoved).HandleFaulted(LogAspect.Tasks_BackgroundOperation);
        }
    }

    /// <summary>
    /// A call made while holding SyncRoot only schedules a background retry, because the retry
    /// blocks on the lock until this thread releases it.
    /// </summary>
    private void DetachPendingRemoved()
    {
        if (Monitor.IsEntered(SyncRoot))
        {
            if (_pendingDetach is not null)
                Task.Run(DetachPendingRemoved).HandleFaulted(LogAspect.Tasks_BackgroundOperation);

            return;
        }

        List<TTreeNode>? toDetach;

        // The queue is swapped out under the lock, and nodes are detached outside it so
        // OnRemovedFromTree never runs while SyncRoot is held.
        using (TimedLocker.Lock(SyncRoot, false))
        {
            toDetach = _pendingDetach;
            _pendingDetach = null;
        }

        if (toDetach is not null)
            DetachNodes(toDetach);
    }

    private static void DetachNodes(IEnumerable<TTreeNode> nodes)
    {
        foreach (var node in nodes)
            node.OnRemovedFromTree();
    }

    /// <summary>
    /// A null index appends at Items.Count. Items equivalent to an existing child node's item are
    /// skipped. Example: children hold a and b, so adding [b,c] inserts only c. Items not yet
    /// turned into nodes are not checked.
    /// </summary>
    private bool TryAddTreeNodeItemsInternal(IReadOnlyArray<TItem> items, int? atIndex = null)
    {
        if (items.Count is 0)
            return false;

        using (TimedLocker.Lock(SyncRoot, false))
        {
            if (Owner is not { } owner || !(atIndex ?? Items.Count).IsBetween(0, Items.Count))
                return false;

            var existing = owner.FindChildren<TTreeNode>(r => items.ContainsEquivalent(r.Item)).Select(r => r.Item);
            var toAdd = items.Where(r => !existing.ContainsEquivalent(r)).ToArray(items.Count).ToReadOnly();
            if (!ItemsInternal.InsertRange(atIndex ?? Items.Count, toAdd))
                return false;
        }

        RebuildChildNodesThrottled();

        return true;
    }

    private TTreeNode CreateChildInternal(TItem item)
    {
        var node = CreateChild(item);

        InitializeChild(node, item);

        return node;
    }

    /// <summary>
    /// Builds the visible order, depth first: each child, then its expanded descendants. Example: A
    /// expanded with children A1 and A2, then B, gives [A, A1, A2, B]. With no child expanded the
    /// child array itself is returned.
    /// </summary>
    private IReadOnlyArray<TTreeNode> GetExpandedDescendants()
    {
        if (Owner?.IsExpanded is false)
            return ReadOnlyArray<TTreeNode>.Empty;

        var children = ReadOnly;

        if (children.All(r => !r.IsExpanded))
            return children;

        var list = new List<TTreeNode>(children.Count + 1);

        foreach (var node in children)
        {
            list.Add(node);

            if (node.IsExpanded)
                list.AddRange(((ITreeNode)node).Children.ExpandedDescendants.ToReadOnly<TTreeNode>());
        }

        return list.AsReadOnlyArray();
    }

    /// <summary>
    /// Shard 0 holds the selected direct children, followed by one shard per child holding its
    /// selected descendants. Example: A and B selected, A1 under A selected, gives [A, B, A1].
    /// </summary>
    private IReadOnlyArray<TTreeNode> GetSelectedDescendants()
    {
        var children = ReadOnly;
        var shards = new IReadOnlyArray<TTreeNode>[children.Count + 1];

        shards[0] = children.Where(i => i.IsSelected).ToReadOnly();

        var count = 1;

        foreach (var node in children)
        {
            shards[count] = node.ChildCount > 0
                ? ((ITreeNode)node).Children.SelectedDescendants.ToReadOnly<TTreeNode>()
                : ReadOnlyArray<TTreeNode>.Empty;

            count++;
        }

        return new CompositeReadOnlyArray<TTreeNode>(shards);
    }

    private void HandleOwnerExpandedChanged(object? sender, EventArgs e)
        => OnOwnerExpandedChanged();

    private void HandleItemExpandedDescendantCollectionChanged(object? sender, EventArgs e)
        => OnExpandedDescendantCollectionChanged();

    /// <summary>
    /// A node without children adds no descendants whether expanded or not, so its toggle changes
    /// nothing here.
    /// </summary>
    private void HandleItemExpandedChanged(object? sender, EventArgs e)
    {
        if (((TTreeNode)sender!).ChildCount > 0)
            OnExpandedDescendantCollectionChanged();
    }

    private void HandleItemSelectedDescendantCollectionChanged(object? sender, EventArgs e)
        => OnSelectedDescendantCollectionChanged();

    /// <summary>
    /// Requests from direct children and from their descendants are both re-raised as descendant
    /// requests of this list.
    /// </summary>
    private void HandleItemBringIntoViewRequested(object? sender, BringIntoViewRequestEventArgs e)
        => Notifier.RaiseEvent(BringDescendantIntoViewRequested, e);

    protected IObservableList<TItem> ItemsInternal
        => _itemsList.Value;

    /// <summary>
    /// The null-forgiving operator asserts that base.Owner is set and does no check at run time.
    /// </summary>
    public new ITreeNode Owner
        => base.Owner!;

    private readonly Lazy<IObservableList<TItem>> _itemsList;
    private IReadOnlyArray<TTreeNode>? _expandedDescendants;
    private IReadOnlyArray<TTreeNode>? _selectedDescendants;
    /// <summary>
    /// Nodes removed while SyncRoot was held, waiting for OnRemovedFromTree. Read and written only
    /// under SyncRoot.
    /// </summary>
    private List<TTreeNode>? _pendingDetach;
    /// <summary>
    /// Above zero while this list replaces or clears nodes under the lock, so removals queue
    /// instead of starting a background task.
    /// </summary>
    private int _mutationDepth;
}
