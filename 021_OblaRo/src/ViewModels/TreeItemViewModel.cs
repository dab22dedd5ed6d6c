/*
 * Wraps a hierarchical data item as a node in a tree view model. The node builds its child list
 * lazily and loads children asynchronously, and it relays the child list's events upward.
 * Expanding, collapsing, changing the item or changing the parent all lead to SyncChildNodes.
 * SyncChildNodes uses SyncLock, a TaskCompletionSource and an AsyncLocal marker so that only one
 * load runs per node, and it folds extra requests into that load before calling Reload through the
 * tree context's load operation. Setting Parent binds the node to its new parent and re-binds a
 * node that was detached, while removal from the tree unbinds the item. TryGetDropParent turns a
 * drop position into a target parent and insert index, and it climbs ancestors when the drop falls
 * past the last visible node.
 */
using OblaRo.Collections;
using OblaRo.Extensions;
using OblaRo.Models;
using OblaRo.Threading;
using OblaRo.Utils;

using System.Collections.Concurrent;
using System.Runtime.CompilerServices;

namespace OblaRo.ViewModels;

/// <summary>
/// TSelf lets parents, children and drop targets be typed as the concrete node class. TItem must
/// support equivalence checks and hierarchy.
/// </summary>
public abstract class TreeItemViewModel<TSelf, TItem> : ItemViewModelBase<TItem>, ITreeItemViewModel where TSelf : TreeItemViewModel<TSelf, TItem> where TItem : class, IEquivalence, IHierarchic
{
    /// <summary>
    /// The child list is not built here. _children defers CreateChildListInternal until Children is
    /// first read, so a node that is never synced or expanded never allocates a list or wires its
    /// events.
    /// </summary>
    protected TreeItemViewModel (ITreeContext treeContext, ITreeItemContext treeNodeContext) : base(treeNodeContext)
    {
        _children = new(CreateChildListInternal);
        // While AutoLoadRoot is true, SyncChildNodes forces a rebuild for a node that has no child
        // data parent and an empty list.
        AutoLoadRoot = true;

        TreeContext = treeContext;
    }

    /// <summary>
    /// Reload all descendant data and resync them into the tree view model.
    /// </summary>
    /// <returns>Task</returns>
    public Task Refresh () => SyncChildNodes(rebuild: true);

    /// <summary>
    /// Clears the selection on all children.
    /// </summary>
    public void ClearSelection () => Children.ClearSelection();

    /// <summary>
    /// Sets the selection on its children to the specified items.
    /// </summary>
    /// <param name="items">Items to select.</param>
    public void SetSelection (IReadOnlyArray<ITreeNode> items) => Children.SetSelection(items.ToReadOnly<TSelf>());

    public virtual void ClearChildren ()
    {
        // Clearing only touches a list that already exists, so clearing an untouched node does not
        // create the list as a side effect.
        if (_children.IsValueCreated) {
            Children.ClearAll();
        }
    }

    #region Equivalency

    /// <summary>
    /// The base check must pass first. For another node of this generic type, a non-null item here
    /// must be equivalent to the other node's item. When both items are null, only the same
    /// instance counts. Any other object passes on the base result alone.
    /// </summary>
    public override bool IsEquivalent (object other, Tolerance tolerance)
    {
        if (!base.IsEquivalent(other, tolerance)) {
            return false;
        }

        if (other is TreeItemViewModel<TSelf, TItem> model) {
            var thisItem = Item;

            // The other node's item is asked about this item. A null other item gives null, and
            // the != true test rejects it.
            if (thisItem != null && model.Item?.IsEquivalent(thisItem) != true) {
                return false;
            }

            if (thisItem == null && model.Item == null && this != other) {
                return false;
            }
        }

        return true;
    }

    #endregion

    public void RaisePropertyChanged (string propertyName) => OnPropertyChanged(propertyName);

    /// <summary>
    /// Explicit interface bridge. The casts throw InvalidCastException when a node or item of
    /// another type is passed in.
    /// </summary>
    void ITreeNode.InitializeChild (ITreeNode child, IHierarchic item) => InitializeChild((TSelf)child, (TItem)item);

    /// <summary>
    /// Initialize the specified child with this item.
    /// </summary>
    /// <param name="child">Child to initialize.</param>
    /// <param name="item">Item at index.</param>
    public virtual void InitializeChild (TSelf child, TItem item)
    {
        // Only the child's Item is set here.
        child.Item = item;

        // With AutoExpand set, this node, the parent, is expanded, not the child being
        // initialized.
        if (AutoExpand) {
            IsExpanded = true;
        }
    }

    /// <summary>
    /// By default a node offers no drag data and ignores drops. Derived nodes override these to
    /// fill DragDropInfo and to apply the drop.
    /// </summary>
    public virtual bool TryGetDragDropInfo (DragDropInfo dragDrop) => false;

    public virtual Task AcceptDrop (IDragDropInfo dragDrop) => Task.CompletedTask;

    /// <summary>
    /// Gets the target parent into which the specified items should be dropped.
    /// </summary>
    /// <param name="dragDrop">Drag/drop arguments.</param>
    /// <param name="dropParent">Parent into which to drop.</param>
    /// <param name="insertAtIndex">Index to insert at. -1 indicates to push to the end.</param>
    /// <returns>True if a drop parent was found.</returns>
    protected bool TryGetDropParent (DragDropInfo dragDrop, out TSelf dropParent, out int insertAtIndex)
    {
        #region Validations

        // A false return leaves a null parent, although later branches may overwrite insertAtIndex
        // before failing.
        dropParent = default;
        insertAtIndex = 0;

        // Only dragged nodes of this concrete type are considered. Any other dragged objects are
        // filtered out.
        var dragging = dragDrop.Dragging.ToReadOnlyWhereOfType<TSelf>();
        var root = Root;

        // There is no drop without a tree root, or when the drop landed on something other than a
        // TSelf node.
        if (root == null || dragDrop.DroppedOnto is not TSelf dropTarget) {
            return false;
        }

        // Checks that this method runs on the node that was dropped onto, so this and dropTarget
        // stay the same node until dropTarget is reassigned below.
        Guard.ReferencesAreEqual(this, dropTarget, "this", "target");

        #endregion

        // Flattened list of the currently expanded, visible nodes under the root. It is used to
        // find the node shown just above this one and to tell whether this node is the last
        // visible one.
        var descendants = root.Children.ExpandedDescendants;

        // The finally block runs on every exit, including the early returns. Because insertAtIndex
        // is an out parameter, its changes there reach the caller.
        try {
            // Are we dropping onto the drop target?

            var dropOnto = false;

            // When the target is expanded and AfterItem is also set, the drop goes into the target
            // at index 0. Otherwise it appends after the target's child items, for example at
            // index 3 when the target's data parent holds 3 children.
            if (dragDrop.DropPosition.HasFlag(DropPosition.OnItem)) {
                dropOnto = dropTarget.IsExpanded && dragDrop.DropPosition.HasFlag(DropPosition.AfterItem);

                if (dropOnto) {
                    // CLEAR after-item flag, as we append at the end of the parent collection.

                    dragDrop.DropPosition &= ~DropPosition.AfterItem;
                }

                // if we can accept the drop onto the drop target ...

                insertAtIndex = dropOnto ? 0 : (dropTarget.GetParentForChildItems()?.ChildCount ?? 0);

                // When the target accepts, the first dragged node's parent is preferred if its
                // item is equivalent to the target's item, so the existing node is reused. The
                // position is then reduced to OnItem alone.
                if (dropTarget.CanAcceptDropInto(insertAtIndex, dragging)) {
                    // get the new sibling parent for the target, being the node whose items we're dragging
                    var siblingParent = dragging.FirstOrDefault()?.Parent;

                    dropParent = siblingParent != null && siblingParent.Item?.IsEquivalent(dropTarget.Item) == true ?
                        siblingParent : dropTarget;

                    dragDrop.DropPosition = DropPosition.OnItem;

                    return true;
                }

                // Refused: OnItem is cleared so the before and after checks below see only the
                // remaining flags.
                dragDrop.DropPosition &= ~DropPosition.OnItem;
            }

            var targetParent = dropTarget.Parent;
            var hasParent = targetParent != null;

            // Check dropping on parent, before or after drop item.

            if (dragDrop.DropPosition.HasFlag(DropPosition.BeforeItem)) {
                // Position of this node among its siblings, or -1 when it has no parent. A value
                // of -1 skips the sibling insert.
                insertAtIndex = hasParent ? targetParent.Children.IndexOf(this) : -1;

                if (insertAtIndex >= 0 && targetParent.CanAcceptDropInto(insertAtIndex, dragging)) {
                    var siblingParent = dragging.FirstOrDefault()?.Parent;
                    var siblingItem = siblingParent?.Item;
                    var parentItem = targetParent.Item;

                    // Each sibling branch uses the same rule. The dragged nodes' own parent is
                    // reused when both it and the target parent have no item, or when its item is
                    // equivalent to the target parent's item. Otherwise the target parent is used.
                    if (siblingItem == null && parentItem == null ||
                        parentItem != null && siblingItem?.IsEquivalent(parentItem) == true) {
                        dropParent = siblingParent;
                    }
                    else {
                        dropParent = targetParent;
                    }

                    return true;
                }

                // A refused drop before the first sibling moves dropTarget to the previous visible
                // node. When this node is first in the visible list (index 0) or absent from it
                // (-1), dropTarget becomes Root.
                if (insertAtIndex == 0) {
                    var level = descendants.IndexOf(this);

                    dropTarget = level > 0 ? (TSelf)(descendants[level - 1]) : (TSelf)Root;
                }
            }

            if (dragDrop.DropPosition.HasFlag(DropPosition.AfterItem)) {
                insertAtIndex = hasParent ? targetParent.Children.IndexOf(this) : -1;

                // Only a drop after the last sibling is accepted here, and a drop between siblings
                // falls through. Example: with three siblings and this node at index 2, 2 equals
                // ChildCount - 1, and the index is then raised to 3 to append.
                if (hasParent && insertAtIndex == targetParent.ChildCount - 1 && targetParent.CanAcceptDropInto(insertAtIndex, dragging)) {
                    if (dropOnto) {
                        dropParent = targetParent;
                        // With dropOnto set, the drop goes to the end of the target parent's
                        // children.
                        dragDrop.DroppedAtIndex = dropParent.ChildCount;

                        return true;
                    }

                    insertAtIndex++;

                    var siblingParent = dragging.FirstOrDefault()?.Parent;
                    var siblingItem = siblingParent?.Item;
                    var parentItem = targetParent.Item;

                    if (siblingItem == null && parentItem == null ||
                        parentItem != null && siblingItem?.IsEquivalent(parentItem) == true) {
                        // When the dragged nodes come from the item-less top level and the target
                        // is expanded, DroppedAtIndex moves forward by the target's child count,
                        // past its expanded children.
                        if (siblingItem == null && dropTarget.IsExpanded) {
                            dragDrop.DroppedAtIndex += dropTarget.ChildCount;
                        }

                        dropParent = siblingParent;
                    }
                    else {
                        dropParent = targetParent;
                    }

                    return true;
                }
            }

            // Fall back to an ancestor only when dropping after the last visible item.

            insertAtIndex = hasParent ? targetParent.Children.IndexOf(this) : -1;

            // Any index found among the parent's children is below ChildCount and ends the search.
            // Only a node that has no parent, or is missing from its parent's list (-1),
            // continues.
            if (insertAtIndex >= 0 && insertAtIndex < targetParent?.ChildCount) {
                return false;
            }

            // The search also ends unless this node is the last visible node, so the ancestor walk
            // applies only to drops past the bottom of the tree.
            if (descendants.IndexOf(this) < descendants.Count - 1) {
                return false;
            }

            // Each step tries to insert right after the current dropTarget within its parent and
            // then moves one level up. Example: a dropTarget at index 4 tries index 5. A node
            // missing from the list gives -1 + 1 = 0.
            while (targetParent != null) {
                var parent = targetParent.Children;

                insertAtIndex = parent.IndexOf(dropTarget) + 1;

                if (targetParent.CanAcceptDropInto(insertAtIndex, dragging)) {
                    var siblingParent = dragging.FirstOrDefault()?.Parent;
                    var siblingItem = siblingParent?.Item;
                    var parentItem = targetParent.Item;

                    if (siblingItem == null && parentItem == null ||
                        parentItem != null && siblingItem?.IsEquivalent(parentItem) == true) {
                        dropParent = siblingParent;
                    }
                    else {
                        dropParent = targetParent;
                    }

                    return true;
                }

                dropTarget = targetParent;
                targetParent = dropTarget.Parent;
            }
        }
        finally {
            // In a reorder within the same collection, each dragged node that sits before the
            // insert point is removed first, so the index drops once for each such node. The
            // snapshot in at keeps the comparisons fixed. Example: inserting at 5 with dragged
            // nodes at 1 and 7 gives 4.
            if (dropParent != null && dropParent.Children == dragDrop.DraggedFromCollection && dragDrop.Operation == DragDropOperation.Reorder) {
                var at = insertAtIndex;

                foreach (var source in dragging) {
                    if (dropParent.Children.IndexOf(source) < at) {
                        insertAtIndex--;
                    }
                }
            }
        }

        // Unable to establish a valid tree view drop.

        return false;
    }

    /// <summary>
    /// Refuses dropping a node into a node with an equivalent item. It also refuses when all
    /// dropped nodes share one item-bearing parent other than this node's parent and an ancestor's
    /// item reports equivalence with that parent. dropAtIndex is not used here and is left for
    /// overrides.
    /// </summary>
    protected virtual bool CanAcceptDropInto (int dropAtIndex, IReadOnlyArray dropped)
    {
        var nodes = dropped.ToReadOnlyWhereOfType<TSelf>();

        if (nodes.Any(n => n.Item?.IsEquivalent(Item) == true)) {
            return false;
        }

        var parents = nodes
            .Select(a => a.Parent)
            .Where(a => a?.Item != null).Distinct()
            .ToReadOnly();

        if (parents.Count == 1 && parents[0] != Parent && this.FindAncestors<ITreeItemViewModel>().Any(a => a.Item.TryCheckEquivalence(parents[0], out var result) & result)) {
            return false;
        }

        return true;
    }

    /// <summary>
    /// Suspending notifications on this node also suspends the child list, but only when the list
    /// already exists, so suspension never forces the list to be created.
    /// </summary>
    protected override IEnumerable<NotifySuspensionScope> PropagateSuspension () =>
        _children.IsValueCreated
            ? base.PropagateSuspension().Append(Children.BeginNotifySuspensionScope(true))
            : base.PropagateSuspension();

    #region Child management

    protected async Task SyncChildNodes (bool rebuild = false, bool autoExpand = false)
    {
        // A collapsed node syncs only when autoExpand is passed, and then it always rebuilds.
        // LoadChildNodes expands the node later.
        if (!IsExpanded) {
            if (!autoExpand) {
                return;
            }

            rebuild = true;
        }

        // HasChildren follows IsExpandable, so a node whose data has no children ends with an
        // empty list, and the list is created if needed.
        if (!HasChildren) {
            Children.ClearAll();

            return;
        }

        var parent = GetParentForChildItems();
        // A rebuild is forced when the data parent claims children but reports zero, or when its
        // count differs from the view list. Example: 4 child items against 3 nodes. Reading
        // Children.Count creates the lazy list.
        var checkSize = parent?.HasChildren == true && (parent?.ChildCount == 0 || parent?.ChildCount != Children.Count);
        // A node with no data parent and an empty list loads on its first sync while AutoLoadRoot
        // is set.
        var noChildren = parent == null && Children.Count == 0;

        if (AutoLoadRoot && noChildren || checkSize) {
            rebuild = true;
        }

        // Without a forced or requested rebuild, the existing children are kept.
        if (!rebuild) {
            return;
        }

        TaskCompletionSource? start = null;
        Task task;

        // Deciding under SyncLock makes exactly one caller the loader. The loader publishes its
        // own completion source in _childLoad for other callers to await.
        using (TimedLocker.Lock(SyncLock)) {
            if (IsChildrenLoading) {
                // ChildLoadInProgress flows with the async context, so it equals _childLoad only
                // for calls made from inside this node's own running load.
                if (ChildLoadInProgress.Value == _childLoad) {
                    // We are inside the in-flight load itself; re-entrant
                    // calls from the same load are skipped.

                    return;
                }

                // An unrelated load is in progress.
                // Flag a coalesced follow-up and await the in-flight load so
                // callers do not treat a skip as true completion.

                _isChildResyncRequested = true;
                // The loader loops on the same completion source, so this await also covers the
                // extra pass that the flag asks for.
                task = _childLoad.Task;
            }
            else {
                IsChildrenLoading = true;
                _isChildResyncRequested = false;
                // RunContinuationsAsynchronously keeps waiters' continuations from running inline
                // inside TrySetResult.
                _childLoad = start = new(TaskCreationOptions.RunContinuationsAsynchronously);
                task = start.Task;
            }
        }

        // Callers that are not the loader just wait for the in-flight load and return.
        if (start == null) {
            await task;

            return;
        }

        // The AsyncLocal value set inside this async method flows into the calls awaited from
        // Reload. The caller does not see it once this method returns.
        try {
            // Establish child-load context so child-driven reloads
            // that call SyncChildNodes see nested scoping and
            // participate in the parent's lifecycle.

            ChildLoadInProgress.Value = start;

            // The loading state is cleared under the same lock that sets the resync flag. A
            // request either lands before the check and causes another pass, or finds no load
            // running and starts its own.
            do {
                await LoadChildNodes();

                using (TimedLocker.Lock(SyncLock)) {
                    if (_isChildResyncRequested) {
                        // A caller asked for a resync while we were
                        // loading. Consume the marker and re-load so
                        // the request reflects the latest state.

                        _isChildResyncRequested = false;
                        // continue jumps to the while (true) test, so another full load pass runs.
                        continue;
                    }

                    IsChildrenLoading = false;
                    _childLoad = null;
                }

                break;
            }
            while (true);
        }
        finally {
            // This cleanup covers exceptions that escape the loop. The reference check avoids
            // clearing a newer load that another caller started after _childLoad was reset.
            using (TimedLocker.Lock(SyncLock)) {
                if (ReferenceEquals(_childLoad, start)) {
                    IsChildrenLoading = false;
                    _childLoad = null;
                }
            }

            // Completing the task releases every caller awaiting this load, whether the loop ended
            // normally or threw.
            start.TrySetResult();
        }
    }

    /// <summary>
    /// Only nodes attached to a root load. When a collapsed node is expanded here,
    /// OnExpandedChanged calls SyncChildNodes again, and that nested call sees its own load marker
    /// and returns at once. Cancellation is ignored and other errors go to Log.Handle, so
    /// SyncChildNodes gets no failure from here.
    /// </summary>
    private async Task LoadChildNodes ()
    {
        try {
            if (Root != null) {
                IsExpanded = true;
                // cancelPrior: false lets loads of other nodes that are already running continue.
                using (var token = TreeContext.LoadOp.CreateToken(cancelPrior: false)) {
                    await token.Run(Reload);
                }
            }
        }
        catch (OperationCanceledException) { } // Ignore tree cancellation exceptions.
        catch (Exception ex) {
            Log.Handle(ex, LogAspect.Extension);
        }
    }

    /// <summary>
    /// Factory for the child list, which overrides can replace. CreateChildListInternal calls it
    /// once, when Children is first read.
    /// </summary>
    protected virtual ITreeItemViewModelList CreateChildList() =>
        new TreeItemViewModelList<TSelf, TItem>(this);

    /// <summary>
    /// Wires the list's events to this node's relays. An override that skips the base call stops
    /// child and descendant events from bubbling up.
    /// </summary>
    protected virtual void InitializeChildList (ITreeItemViewModelList childList)
    {
        childList.ItemsChanged += HandleChildCollectionChanged;
        childList.DescendantCollectionChanged += HandleDescendantCollectionChanged;
        childList.SelectedDescendantCollectionChanged += HandleDescendantSelectionChanged;
        childList.ExpandedDescendantCollectionChanged += HandleDescendantsExpandedChanged;
        childList.BringDescendantIntoViewRequested += HandleDescendantBringIntoViewRequested;
    }

    /// <summary>
    /// Reload is the work LoadChildNodes runs under a load token. GetChildItems is left to derived
    /// nodes to supply the child data.
    /// </summary>
    protected abstract Task Reload (IExecutionStatus status);
    protected abstract Task<IReadOnlyArray<TItem>> GetChildItems (IExecutionStatus status);

    /// <summary>
    /// Binding marks the node active and makes placeholder items unselectable. It also subscribes
    /// to the data parent's child changes so they reach OnItemChildCollectionChanged.
    /// </summary>
    protected override void BindItem (TItem item)
    {
        base.BindItem(item);

        IsActive = true;

        if (item is ITreeNodeItemPlaceholder) {
            IsSelectable = false;
        }

        // A node may have children loaded, so listen for any changes ...

        if (GetParentForChildItems(item) is IHasChildren parent) {
            parent.ChildCollectionChanged += HandleItemChildCollectionChanged;
        }
    }

    /// <summary>
    /// Mirror of BindItem that also drops the child list. GetParentForChildItems must return the
    /// same object for the item here as during binding, or the handler stays subscribed.
    /// </summary>
    protected override void UnbindItem (TItem item)
    {
        IsActive = false;

        base.UnbindItem(item);

        if (GetParentForChildItems(item) is IHasChildren parent) {
            parent.ChildCollectionChanged -= HandleItemChildCollectionChanged;
        }

        ClearChildren();
    }

    /// <summary>
    /// Gets the object whose children are shown beneath this node.
    /// </summary>
    /// <returns>Parent of the child items, or null.</returns>
    public IParent GetParentForChildItems () => GetParentForChildItems(Item);

    /// <summary>
    /// By default the item itself supplies the children when it implements IParent. Overrides can
    /// redirect this to another object.
    /// </summary>
    protected virtual IParent GetParentForChildItems (TItem item) => item as IParent;

    /// <summary>
    /// Hooks called from the Parent setter, the old parent first and then the new one.
    /// </summary>
    protected virtual void BindParent (TSelf parent)
    { }

    protected virtual void UnbindParent (TSelf parent)
    { }

    void ITreeNode.OnRemovedFromTree ()
    {
        // Only reset the tree branch if it has no assigned parent.
        // A parent may have removed the child branch from itself, but not from
        // the tree (e.g., inactive or moved).

        if (Parent != null) {
            return;
        }

        DetachFromTree();
    }

    private void DetachFromTree ()
    {
        // _isDetached keeps the item from being unbound twice. ReattachToTree clears the flag when
        // a parent claims the node again.
        if (_isDetached) {
            return;
        }

        _isDetached = true;

        // The pattern also fails when Item is null, which takes the placeholder path.
        if (Item is TItem item) {
            // Unsubscribe from data-model change notifications while
            // detached. Re-bound in ReattachToTree.

            UnbindItem(item);
        }
        else {
            // Placeholder branch: just drop stale children.

            ClearChildren();
        }
    }

    /// <summary>
    /// Undo <see cref="DetachFromTree"/>. Called when a parent
    /// re-attaches this node so the item is bound again.
    /// </summary>
    private void ReattachToTree ()
    {
        // The flag is cleared before BindItem, which resubscribes and sets IsActive again.
        _isDetached = false;

        if (Item is TItem item) {
            BindItem(item);
        }
    }

    /// <summary>
    /// True when the node has been removed from the tree and is awaiting
    /// a parent re-attach.
    /// </summary>
    protected bool IsDetachedFromTree => _isDetached;

    protected override void OnItemChanged ()
    {
        base.OnItemChanged();

        // A new item asks for a rebuild, but a collapsed node returns early and loads when it is
        // expanded. The task is not awaited, and HandleFaulted is attached for its failure.
        SyncChildNodes(rebuild: true).HandleFaulted(LogAspect.ViewModel);
    }

    protected virtual void OnParentChanged()
    {
        // Only an expanded node that still has a parent resyncs. Without a rebuild, this only
        // reloads when the counts disagree.
        if (!IsExpanded || Parent == null) {
            return;
        }

        SyncChildNodes().HandleFaulted(LogAspect.ViewModel);
    }

    #endregion

    #region Expandable Members

    protected virtual void OnExpandedChanged ()
    {
        // On collapse the sync returns at once. On expand it loads only on the first root load or
        // when the counts disagree.
        SyncChildNodes().HandleFaulted(LogAspect.ViewModel);
    }

    protected virtual void OnExpandableChanged()
    {
        // Raises the event and the IsExpandable property change together, so event and binding
        // listeners see the change at the same time.
        Notifier.RaiseEvent(ExpandableChanged);
        OnPropertyChanged(nameof(IsExpandable));
    }

    public event EventHandler ExpandedChanging;
    public event EventHandler ExpandedChanged;
    public event EventHandler ExpandableChanged;
    public event EventHandler ExpandedDescendantCollectionChanged;
    public event EventHandler SelectedDescendantCollectionChanged;
    public event AsyncEventHandler<CollectionChangeEventArgs> DescendantCollectionChangedAsync;
    public event AsyncEventHandler<CollectionChangeEventArgs> ChildCollectionChangedAsync;
    public event EventHandler<CollectionChangeEventArgs> DescendantCollectionChanged;
    public event EventHandler<CollectionChangeEventArgs> ChildCollectionChanged;
    public event EventHandler<BringIntoViewRequestEventArgs> BringDescendantIntoViewRequested;

    protected virtual Task OnItemChildCollectionChanged (ICollectionChanges changes)
    {
        // By default, changes to the data item's children are ignored.
        // HandleItemChildCollectionChanged calls this without awaiting.
        return Task.CompletedTask;
    }

    protected virtual void OnChildCollectionChanged (ICollectionChanges changes)
    {
        // Added nodes that are already expanded are synced straight away. The foreach cast throws
        // for an added node that is not a TSelf.
        foreach (TSelf node in changes.Added) {
            Guard.IsNotNull(node);

            if (node.IsExpanded) {
                node.OnExpandedChanged();
            }
        }
    }

    #endregion

    #region Child collection event handlers

    private ITreeItemViewModelList CreateChildListInternal()
    {
        // Every list built for this node goes through InitializeChildList, so it always gets the
        // relay handlers.
        var childList = CreateChildList();

        InitializeChildList(childList);

        return childList;
    }

    /// <summary>
    /// Static per closed generic type and async-local: each async flow carries the completion
    /// source of the load it runs inside.
    /// </summary>
    private static readonly AsyncLocal<object?> ChildLoadInProgress = new();

    private void HandleItemChildCollectionChanged (object? sender, CollectionChangeEventArgs e)
    {
        // The returned task is not awaited. HandleFaulted is attached for its failure.
        OnItemChildCollectionChanged(e.Changes).HandleFaulted(LogAspect.Extension);
    }

    private void HandleChildCollectionChanged (object sender, CollectionChangeEventArgs e)
    {
        try {
            // Exceptions from the override or from subscribers are passed to Log.Handle instead of
            // escaping into the list's change notification.
            OnChildCollectionChanged(e.Changes);

            var childArgs = new CollectionChangeEventArgs(e.Changes);

            Notifier.RaiseEvent(ChildCollectionChanged, childArgs);
            Notifier.RaiseEvent(ChildCollectionChangedAsync, childArgs);
        }
        catch (Exception ex) {
            Log.Handle(ex, LogAspect.Extension);
        }
    }

    private void HandleDescendantCollectionChanged (object sender, CollectionChangeEventArgs<ITreeNode> e)
    {
        // Descendant changes are rewrapped in the non-generic args type and raised on both the
        // sync and the async event.
        var eargs = new CollectionChangeEventArgs(e.Changes);

        Notifier.RaiseEvent(DescendantCollectionChanged, eargs);
        Notifier.RaiseEvent(DescendantCollectionChangedAsync, eargs);
    }

    private void HandleDescendantBringIntoViewRequested (object sender, BringIntoViewRequestEventArgs e)
    {
        Notifier.RaiseEvent(BringDescendantIntoViewRequested, e);
    }

    private void HandleDescendantSelectionChanged (object sender, EventArgs e)
    {
        Notifier.RaiseEvent(SelectedDescendantCollectionChanged, e);
    }

    private void HandleDescendantsExpandedChanged (object sender, EventArgs e)
    {
        Notifier.RaiseEvent(ExpandedDescendantCollectionChanged, e);
    }

    protected bool IsChildListCreated => _children.IsValueCreated;

    #endregion

    #region Member Fields

    private readonly Lazy<ITreeItemViewModelList> _children;
    private TSelf _parent;
    private bool _isExpanded;
    private bool _isReadOnly;
    private bool _isActive;
    private bool _autoExpand;
    private bool _isDetached;
    /// <summary>
    /// Non-null only while a load is active; _isChildResyncRequested marks callers that arrived
    /// during that load.
    /// </summary>
    private TaskCompletionSource? _childLoad;
    private bool _isChildResyncRequested;

    #endregion

    #region Public Properties

    public ITreeItemContext ViewModelContext => (ITreeItemContext)base.ViewModelContext;

    public ITreeContext TreeContext { get; }

    /// <summary>
    /// Returns this node when it is a root, otherwise its single root ancestor. SingleOrDefault
    /// throws if more than one ancestor is a root.
    /// </summary>
    public ITreeRootViewModel Root => this as ITreeRootViewModel ??
        this.FindAncestors<ITreeRootViewModel>().SingleOrDefault();

    public TSelf Parent {
        get => _parent;
        set {
            TSelf oldParent = default;

            // SetProperty returns false when the value is unchanged, so the hooks below do not run
            // again for the same parent.
            if (!Notifier.SetProperty(ref _parent, value, ref oldParent, true)) {
                return;
            }

            if (oldParent != null) {
                UnbindParent(oldParent);
            }

            if (value != null) {
                BindParent(value);
            }

            // A node removed from its tree (parent set to null) keeps
            // its bound Item but stops listening for data-model
            // changes; once a parent claims it again we must re-bind
            // so the data condition is observed before the UI
            // re-enters.

            if (value != null && _isDetached) {
                ReattachToTree();
            }

            // Level depends on the parent, so it is announced together with Parent.
            OnParentChanged();
            OnPropertyChanged(nameof(Level));
            OnPropertyChanged(nameof(Parent));
        }
    }

    public ITreeItemViewModelList Children => _children.Value;

    /// <summary>
    /// Unlike Children, this does not force the list to be created.
    /// </summary>
    public int ChildCount => IsChildListCreated ? Children.Count : 0;

    public bool AutoLoadRoot { get; protected set; }

    public bool AutoExpand {
        get => _autoExpand;
        set {
            var oldValue = false;

            if (!Notifier.SetProperty(ref _autoExpand, value, ref oldValue, true)) {
                return;
            }

            // Turning AutoExpand on also expands the node. Turning it off leaves the expansion as
            // it is.
            if (value) {
                IsExpanded = true;
            }

            OnPropertyChanged();
        }
    }

    public bool IsChildrenLoading { get; private set; }

    #endregion

    #region Public: ITreeNode

    /// <summary>
    /// A node without a parent is level -1, so the root's direct children are level 0. Example:
    /// root -1, child 0, grandchild 1.
    /// </summary>
    public virtual int Level => (Parent?.Level ?? -2) + 1;

    public bool IsReadOnly { get => _isReadOnly; protected set => Notifier.SetProperty(ref _isReadOnly, value); }

    /// <summary>
    /// A root is always expandable. Other nodes are expandable only when their data parent reports
    /// children.
    /// </summary>
    public virtual bool IsExpandable => (GetParentForChildItems()?.HasChildren ?? false) || this is ITreeRoot;

    public bool IsExpanded {
        get => _isExpanded;
        set {
            // Expanding a node that cannot expand is silently refused, while collapsing is always
            // allowed.
            if (value && !IsExpandable) {
                return;
            }

            var oldValue = false;

            if (!Notifier.SetProperty(ref _isExpanded, value, ref oldValue, true)) {
                return;
            }

            // ExpandedChanging is raised after the field has changed, just before the sync starts.
            Notifier.RaiseEvent(ExpandedChanging);

            OnExpandedChanged();

            Notifier.RaiseEvent(ExpandedChanged);
            OnPropertyChanged();
        }
    }

    public bool IsActive { get => _isActive; protected set => Notifier.SetProperty(ref _isActive, value); }

    ITreeRoot ITreeNode.Root => Root;

    /// <summary>
    /// Returns the list's read-only view only when the list exists and offers one, otherwise the
    /// shared empty array. It never creates the list.
    /// </summary>
    IReadOnlyArray<IChild> IHasChildren.Children => HasChildren && IsChildListCreated && Children is IHasReadOnly<ITreeNode> nodes ? nodes.ReadOnly : ReadOnlyArray<IChild>.Empty;

    ITreeItemViewModel ITreeItemViewModel.Parent => Parent;

    #endregion

    #region Public: IHierarchy members
    
    public IReadOnlyArray<ITreeNode> ReadOnlyChildren => HasChildren && IsChildListCreated && Children is IHasReadOnly<ITreeNode> nodes ? nodes.ReadOnly : ReadOnlyArray<ITreeNode>.Empty;

    /// <summary>
    /// Like ReadOnlyChildren, this returns an empty array rather than creating the list.
    /// </summary>
    public IReadOnlyArray<ITreeNode> Descendants => HasChildren && IsChildListCreated ? Children.Descendants : ReadOnlyArray<ITreeNode>.Empty;

    /// <summary>
    /// Because HasChildren is the same as IsExpandable, a root reports children even before any
    /// have loaded.
    /// </summary>
    public bool HasChildren => IsExpandable;

    bool IHierarchic.HasParent => Parent != null;

    IHierarchic ITreeNode.Item => (IHierarchic)Item;

    IHierarchic ITreeItemViewModel.Item => (IHierarchic)Item;

    IReadOnlyArray<ITreeNode> IParent<ITreeNode>.Children => ReadOnlyChildren;

    ITreeNodeList ITreeNode.Children => Children;

    ITreeNode IChild<ITreeNode>.Parent {
        get => Parent;
        // Setting Parent through this interface casts to TSelf, so another node type throws.
        set => Parent = (TSelf)value;
    }

    IParent IHasParent.Parent => Parent;

    IReadOnlyArray<IChild> IHasDescendants.Descendants => Descendants;

    #endregion
}
