/*
 * Base for tree views that lazily create and expand a root node, track which descendants are
 * selected, and resolve where a drag-and-drop lands. While the view is shown, selection events
 * from the root's children start a delayed recompute. The recompute, under a lock, rebuilds
 * SelectedItems from the selected descendants and raises SelectionChanged only if the sequence
 * differs. Drag-over and drop both go through TryGetDragDropInfo. It asks the item under the
 * pointer, or, for a drop on empty tree space, rewrites the drop info to target the root or the
 * last child of an expanded node.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using OblaRo.Collections;
using OblaRo.Extensions;
using OblaRo.Logging;
using OblaRo.Models;

namespace OblaRo.ViewModels;

public abstract class TreeViewModelBase<TRootViewModel, TRootItem, TItemViewModel, TItem>
    : CloseableViewModelBase, ITreeViewModel
    where TRootViewModel : class, ITreeRootViewModel
    where TRootItem : class
    where TItemViewModel : class, ITreeItemViewModel
    where TItem : class, IEquivalence, IHierarchic
{
    private readonly Lazy<TRootViewModel> _treeRoot;
    private IReadOnlyArray<TItem> _selectedItems = ReadOnlyArray<TItem>.Empty;

    protected TreeViewModelBase(ITreeContext<TRootViewModel, TRootItem, TItemViewModel> treeContext)
        : base(treeContext)
    {
        // The root is only built on first read of TreeRoot, through the context's CreateRoot.
        _treeRoot = new Lazy<TRootViewModel>(this.ViewModelContext.CreateRoot);
    }

    public event EventHandler? SelectionChanged;

    public void InvalidateSelection()
    {
        // Clearing to empty means the next recompute will differ from it and raise
        // SelectionChanged, even if the tree's selection matches the old one.
        this.SelectedItems = ReadOnlyArray<TItem>.Empty;
    }

    protected override void OnDragOver(DragDropEventArgs e)
    {
        // Drag-over only marks the event handled when a target accepts; nothing is dropped yet.
        if (this.TryGetDragDropInfo(e.DragDrop, out _))
        {
            e.IsHandled = true;
        }
    }

    protected override void OnDropped(DragDropEventArgs e)
    {
        if (this.TryGetDragDropInfo(e.DragDrop, out var dropTarget))
        {
            e.IsHandled = true;
            // AcceptDrop's task is not awaited; a failure is only logged under the UI aspect.
            dropTarget.AcceptDrop(e.DragDrop)
                .HandleFaulted(LogAspect.UI);
        }
    }

    protected override void OnViewAppeared()
    {
        base.OnViewAppeared();
        // Reading Children forces the lazy root to be created and expanded before its children
        // list is subscribed to.
        _ = this.TreeRoot.Children;

        // (Re)subscribe to selection changes.
        this.TreeItems.SelectedDescendantCollectionChanged += this.HandleTreeItemsSelectionChanged;
    }

    protected override void OnViewDisappeared()
    {
        // Unsubscribe to selection changes.
        this.TreeItems.SelectedDescendantCollectionChanged -= this.HandleTreeItemsSelectionChanged;
        // Unsubscribing before the base call keeps a hidden view from recomputing selection.
        base.OnViewDisappeared();
    }

    protected virtual void OnSelectionChanged()
    {
        using (TimedLocker.Lock(SyncLock))
        {
            // Selected descendants whose Item is not a TItem are dropped from the list.
            var selectedItems = ReadOnlyArray.ToReadOnly(this.TreeItems.SelectedDescendants
                .Select(d => d.Item as TItem)
                .WhereNotNull());

            // Bail if the selection hasn't changed.
            if (selectedItems.IsSequenceEquivalent(_selectedItems))
                return;

            this.SelectedItems = selectedItems;
        }

        // Raised outside the lock so handlers can read SelectedItems or trigger another recompute
        // without contention.
        this.Notifier.RaiseEvent(this.SelectionChanged);
    }

    private bool TryGetDragDropInfo(DragDropInfo dragDrop, out TItemViewModel dropTarget)
    {
        // On failure the out value is left as the default; callers only use it when true is
        // returned.
        dropTarget = default!;
        var dropOnto = dragDrop.DroppedOnto;

        if (dropOnto is TItemViewModel tree)
        {
            dropTarget = tree;
            if (dropTarget.TryGetDragDropInfo(dragDrop))
                return true;
        }
        else if (dropOnto is ITreeViewModel viewModel)
        {
            // Find lowest expanded descendant.
            if (viewModel.TreeRoot is TItemViewModel treeRoot)
            {
                var expandedChildren = treeRoot.Children.ExpandedDescendants;
                // With nothing expanded, the root itself is offered the drop. If it refuses, the
                // info is pointed at the root at index 0 with no position, and the method then
                // fails.
                if (expandedChildren.Count == 0)
                {
                    if (treeRoot.TryGetDragDropInfo(dragDrop))
                    {
                        dropTarget = treeRoot;
                        return true;
                    }

                    dragDrop.DroppedIntoCollection = null;
                    dragDrop.DroppedAtIndex = 0;
                    dragDrop.DroppedOnto = treeRoot;
                    dragDrop.DropPosition = DropPosition.None;
                }
                else
                {
                    // Starts at the parent of the last expanded descendant and climbs toward the
                    // root. Each expanded parent that has children is tried with the drop placed
                    // after its last child, until one accepts.
                    for (var parent = expandedChildren.Last().Parent; parent != null; parent = parent.Parent)
                    {
                        if (!parent.IsExpanded)
                            continue;

                        var lastChild = parent.Children.Cast<TItemViewModel>().LastOrDefault();
                        if (lastChild == null)
                            continue;

                        dragDrop.DroppedIntoCollection = parent.Children;
                        // The index is that of the last child; with AfterItem the drop lands after
                        // it. For a parent with 3 children, index 2.
                        dragDrop.DroppedAtIndex = parent.Children.Count - 1;
                        dragDrop.DroppedOnto = lastChild;
                        dragDrop.DropPosition = DropPosition.AfterItem;
                        if (lastChild.TryGetDragDropInfo(dragDrop))
                        {
                            dropTarget = lastChild;
                            return true;
                        }
                    }
                }
            }
        }

        // Any failure path clears the position and operation so the drop is shown as not allowed.
        dragDrop.DropPosition = DropPosition.None;
        dragDrop.Operation = DragDropOperation.None;
        return false;
    }

    #region Event Handlers

    private void HandleTreeItemsSelectionChanged(object? sender, EventArgs e)
    {
        // Each event starts its own delayed task rather than coalescing. A burst of changes may
        // recompute several times, but the equivalence check suppresses repeated SelectionChanged
        // events.
        Task.Run(async () =>
        {
            // Delay until after the update has completed so we don't repeatedly enter this lock.
            await Task.Delay(100);

            // Notify that selection has changed.
            this.OnSelectionChanged();
        })
        .HandleFaulted(LogAspect.TreeView);
    }

    #endregion

    #region Properties

    /// <summary>
    /// Narrows the base context to the tree context this class was constructed with.
    /// </summary>
    public new ITreeContext<TRootViewModel, TRootItem, TItemViewModel> ViewModelContext => (ITreeContext<TRootViewModel, TRootItem, TItemViewModel>)base.ViewModelContext;

    ITreeContext ITreeViewModel.ViewModelContext => (ITreeContext)base.ViewModelContext;

    /// <summary>
    /// The root node for the tree.
    /// </summary>
    public TRootViewModel TreeRoot
    {
        get
        {
            var treeRoot = _treeRoot.Value;
            // Every read re-expands the root, so it cannot stay collapsed.
            treeRoot.IsExpanded = true;
            return treeRoot;
        }
    }

    ITreeRoot ITreeViewModel.TreeRoot => this.TreeRoot;

    /// <summary>
    /// Gets the collection of items for the <see cref="TreeRoot"/>.
    /// These will be obtained from the item list when needed.
    /// </summary>
    public ITreeItemViewModelList TreeItems => this.TreeRoot.Children;

    /// <summary>
    /// Gets the selection the tree elements.
    /// </summary>
    public IReadOnlyArray<TItem> SelectedItems
    {
        get => _selectedItems;
        // Private so only the recompute and InvalidateSelection replace the selection.
        private set => this.Notifier.SetProperty(ref _selectedItems, value);
    }

    #endregion
}
