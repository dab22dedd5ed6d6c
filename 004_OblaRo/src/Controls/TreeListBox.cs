/*
 * Shows a hierarchical ITreeNodeList as a flat, virtualized ListView. CompositeNodeList holds the
 * expanded nodes in display order, and a node's subtree is the run of following entries whose
 * Level is deeper than its own. Assigning TreeNodesSource subscribes to the source's selection,
 * expansion and bring-into-view events and rebuilds the flat list. Later expand and collapse
 * changes splice ranges in place under the list's SyncRoot lock. Selection belongs to the source:
 * type-to-select, arrow keys and blank-space clicks call into the source, and RefreshSelection
 * copies the source's selection back into the ListView. Each container is a TreeListBoxItem that
 * receives its node when it is prepared.
 */
using System.Collections;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using OblaRo.Collections;
using OblaRo.Collections.Specialized;
using OblaRo.Extensions;
using OblaRo.Logging;
using OblaRo.Models;
using OblaRo.Threading;

#pragma warning disable CA1051 // Do not declare visible instance fields

namespace OblaRo.Controls;

/// <summary>
///     This control is similar to <see cref="CompositeCollectionListBox" />
///     except that it doesn't use the <see cref="CompositeCollection" />
///     to build its data source.
///     Instead, it composites the data by adding a hierarchical data structure
///     directly.
/// </summary>
public partial class TreeListBox : ListView, IHasDispatcher
{
    /// <summary>
    /// The change callback moves the event subscriptions from the old source to the new one and
    /// rebuilds the flat list.
    /// </summary>
    public static readonly DependencyProperty TreeNodesSourceProperty =
        DependencyProperty.Register(
            nameof(TreeNodesSource),
            typeof(ITreeNodeList),
            typeof(TreeListBox),
            new UIPropertyMetadata(null, HandleTreeNodesSourceChanged));

    public static readonly DependencyProperty IsKeyboardNavigationEnabledProperty =
        DependencyProperty.Register(
            nameof(IsKeyboardNavigationEnabled),
            typeof(bool),
            typeof(TreeListBox),
            new UIPropertyMetadata(true));

    /// <summary>
    /// Characters typed in the current type-to-select burst; the buffer is emptied when more than
    /// 500 ms pass between key presses.
    /// </summary>
    private string _typeToSelect;
    /// <summary>
    /// Starts at DateTime.MinValue, so the gap before the first key press is far over 500 ms and
    /// the first press always starts a fresh buffer.
    /// </summary>
    private DateTime _lastTypeToSelectTime;
    private CancellationTokenSource _selectionChangeCts;
    private bool _isPreparingSelection;

    public TreeListBox()
    {
        this.DispatcherProxy = new DispatcherProxy(this.Dispatcher);
        // Recycling reuses containers for different nodes, which is why the prepare and clear
        // overrides rebind TreeNode.
        VirtualizingPanel.SetIsVirtualizing(this, true);
        VirtualizingPanel.SetVirtualizationMode(this, VirtualizationMode.Recycling);

        this.CompositeNodeList = new ObservableList<ITreeNode>();
        this.CompositeNodeList.SetViewSynchronizationEnabled(true);
        // The flat list is the only items source this control accepts; TreeNodesSource feeds it.
        this.ItemsSource = this.CompositeNodeList;
    }

    /// <summary>
    /// Flat, display-order list of the currently visible nodes; each entry's Level gives its indent
    /// and marks where a subtree ends.
    /// </summary>
    protected ObservableList<ITreeNode> CompositeNodeList { get; }

    protected IDispatcher DispatcherProxy { get; }

    IDispatcher IHasDispatcher.Dispatcher => this.DispatcherProxy;

    public ITreeNodeList TreeNodesSource
    {
        get => (ITreeNodeList)this.GetValue(TreeNodesSourceProperty);
        set => this.SetValue(TreeNodesSourceProperty, value);
    }

    public bool IsKeyboardNavigationEnabled
    {
        get => (bool)this.GetValue(IsKeyboardNavigationEnabledProperty);
        set => this.SetValue(IsKeyboardNavigationEnabledProperty, value);
    }

    protected override DependencyObject GetContainerForItemOverride()
    {
        return new TreeListBoxItem();
    }

    protected override bool IsItemItsOwnContainerOverride(object item)
    {
        return item is TreeListBoxItem;
    }

    protected override void OnItemsSourceChanged(IEnumerable oldValue, IEnumerable newValue)
    {
        // Only null or an IObservableList gets through, which still lets RefreshCompositeNodeList
        // detach the source by assigning null.
        if (newValue is not null && newValue is not IObservableList)
            throw new ArgumentException("Do not use the ItemsSource property for this control; " +
                                        "please use the TreeNodesSource property instead.", nameof(newValue));

        base.OnItemsSourceChanged(oldValue, newValue);
    }

    protected override void OnPreviewMouseDown(MouseButtonEventArgs e)
    {
        // If the mouse is over a scrollbar/thumb, don't treat this as a "blank space" click
        bool shiftModifier = Keyboard.IsKeyDown(Key.LeftShift) || Keyboard.IsKeyDown(Key.RightShift);
        bool ctrlModifier = Keyboard.IsKeyDown(Key.LeftCtrl) || Keyboard.IsKeyDown(Key.RightCtrl);
        // A click counts as being on an item when any visual ancestor of the original source is a
        // TreeListBoxItem; the scrollbar test works the same way.
        bool isClickOnItem = (e.OriginalSource as DependencyObject)?.FindVisualAncestor<TreeListBoxItem>() is not null;
        bool isClickOnScrollBar = (e.OriginalSource as DependencyObject)?.FindVisualAncestor<ScrollBar>() is not null;

        // Only an unmodified left click clears. The selection is cleared in both the ListView and
        // the source before base handling runs.
        if (!shiftModifier && !ctrlModifier && e.ChangedButton == MouseButton.Left && !isClickOnScrollBar && !isClickOnItem)
            // The user clicked on some blank space on the listbox, so
            // deselect everything, since this is the expected behavior
            this.ClearSelectedItems(true);

        base.OnPreviewMouseDown(e);
    }

    /// <summary>
    /// Single mode clears SelectedItem and the two multi-select modes pass an empty set. The
    /// source's own selection is cleared only when asked and only if a source is set.
    /// </summary>
    protected void ClearSelectedItems(bool clearTreeNodesSourceSelection = false)
    {
        switch (this.SelectionMode)
        {
            case SelectionMode.Single:
                this.SelectedItem = null;
                break;
            case SelectionMode.Multiple:
            case SelectionMode.Extended:
                this.SetSelectedItems(Array.Empty<ITreeNode>());
                break;
        }

        if (clearTreeNodesSourceSelection)
            this.TreeNodesSource?.ClearSelection();
    }

    protected override void PrepareContainerForItemOverride(DependencyObject element, object item)
    {
        base.PrepareContainerForItemOverride(element, item);

        // Sets the node on the recycled container, which also recomputes its indent from the
        // node's Level.
        if (element is TreeListBoxItem lboxItem)
            lboxItem.TreeNode = item as ITreeNode;
    }

    protected override void ClearContainerForItemOverride(DependencyObject element, object item)
    {
        // A container is unbound only if it still holds this item, so one already rebound to
        // another node keeps that node.
        if (element is TreeListBoxItem lboxItem && lboxItem.TreeNode == item)
            lboxItem.TreeNode = null;

        base.ClearContainerForItemOverride(element, item);
    }

    /// <summary>
    /// Replaces the parent's current descendant range, which may be empty, with the parent's
    /// Children.ExpandedDescendants. It does nothing if the parent is not in the flat list.
    /// </summary>
    protected void ShowChildItems(ITreeNode parent)
    {
        // The lock covers both the range scan and the splice, so the computed indices still match
        // the list when they are used.
        using var _ = this.CompositeNodeList.SyncRoot.Lock();

        if (!this.TryGetCurrentDescendantRange(parent, out int _, out int descendantBeginIndex, out int descendantCount))
            return;

        IReadOnlyArray<ITreeNode> descendants = parent.Children.ExpandedDescendants;
        this.CompositeNodeList.ReplaceRange(descendantBeginIndex, descendantCount, descendants);
    }

    /// <summary>
    /// Removes only the descendants and keeps the parent row.
    /// </summary>
    protected void HideChildItems(ITreeNode parent)
    {
        using var _ = this.CompositeNodeList.SyncRoot.Lock();

        if (!this.TryGetCurrentDescendantRange(parent, out int _, out int descendantBeginIndex, out int descendantCount))
            return;

        this.CompositeNodeList.RemoveRange(descendantBeginIndex, descendantCount);
    }

    /// <summary>
    /// Removes the node together with its descendants. For example, a node at index 5 with 3
    /// descendants removes indices 5 to 8.
    /// </summary>
    protected void HideItem(ITreeNode node)
    {
        using var _ = this.CompositeNodeList.SyncRoot.Lock();

        if (!this.TryGetCurrentDescendantRange(node, out int index, out int _, out int count))
            return;

        this.CompositeNodeList.RemoveRange(index, count + 1);
    }

    /// <summary>
    /// Polls a fresh snapshot of the flat list every 100 ms, up to 20 times (about 2 s), and gives
    /// up if the node never appears.
    /// </summary>
    protected async Task ScrollIntoView(ITreeNode node, bool bringToTop)
    {
        // Scroll lazily because we need to certain that the item has appeared first
        int index = -1;

        if (node is null)
            return;

        IReadOnlyArray<ITreeNode> compositeNodeListCopy = this.CompositeNodeList.ReadOnly;

        for (int ms = 0; ms < 2000; ms += 100)
        {
            index = compositeNodeListCopy.IndexOf(node);

            if (index >= 0)
                break;

            await Task.Delay(100);
            compositeNodeListCopy = this.CompositeNodeList.ReadOnly;
        }

        if (index < 0)
            // Couldn't find it in the list
            return;

        // Offsets here are measured in items, so they can be compared with list indices directly.
        if (!this.TryFindVisualChild<VirtualizingStackPanel>(out var stackPanel))
            return;

        int viewportHeight = (int)stackPanel.ViewportHeight; // number of items currently displayed
        int verticalOffset = (int)stackPanel.VerticalOffset; // index of the first item displayed in the viewport
        int lastIndex = verticalOffset + viewportHeight - 1; // index of the last item displayed in the viewport

        this.UpdateLayout();

        // Try to not do anything if the index of the node is currently visible
        const int extraIndices = 1;

        // The one-item margin means an item on the first or last visible row still gets scrolled.
        // For example, with offset 10 and viewport 20, indices 10 and 29 both scroll.
        if (!bringToTop && index.IsBetween(verticalOffset + extraIndices, lastIndex - extraIndices))
            return;

        // Don't set the offset to the index, scroll it into view in a smart way
        int newOffset = -1;

        // A target above the viewport or on its top two rows is placed one row below the top. For
        // example, index 5 gives offset 4.
        if (bringToTop || index <= (verticalOffset + 1))
            // Make it so that the item appears at the very top of the listbox
            newOffset = index - 1;
        else

            // Make it so that the item appears at the very bottom of the listbox
            newOffset = Math.Max(0, index + 1 - viewportHeight);

        stackPanel.SetVerticalOffset(newOffset);
    }

    /// <summary>
    /// Type-to-select gets the first chance at the key, and navigation runs only if that left it
    /// unhandled. Exceptions are logged rather than rethrown, and the base handler runs in every
    /// case.
    /// </summary>
    protected override void OnPreviewKeyDown(KeyEventArgs e)
    {
        try
        {
            this.HandleTypeToSelect(e);

            if (!e.Handled)
                this.HandleKeyboardNavigation(e);
        }
        catch (Exception ex)
        {
            Log.Handle(ex, LogAspect.ControlTracing);
        }
        finally
        {
            base.OnPreviewKeyDown(e);
        }
    }

    protected override void OnPreviewTextInput(TextCompositionEventArgs e)
    {
        base.OnPreviewTextInput(e);
    }

    private void HandleTypeToSelect(KeyEventArgs e)
    {
        Key key = e.Key;

        // Keys pressed together with Alt arrive as Key.System, with the real key held in
        // SystemKey.
        if (e.Key == Key.System)
            key = e.SystemKey;

        if (!key.IsLetterKey() && !key.IsDigitKey() && !key.IsHyphenKey())
            return;

        // Ignore any key presses that involve the control or alt modifiers
        if (e.Device is KeyboardDevice kbd && (kbd.Modifiers.HasFlag(ModifierKeys.Control) || kbd.Modifiers.HasFlag(ModifierKeys.Alt)))
            return;

        if (!key.TryGetChar(out char c))
            return;

        DateTime oldTime = this._lastTypeToSelectTime;
        DateTime newTime = DateTime.Now;
        TimeSpan elapsedTime = newTime - oldTime;

        // The typed characters accumulate, so "a" then "b" within 500 ms searches "ab", while a
        // pause before "c" searches just "c".
        if (elapsedTime > TimeSpan.FromMilliseconds(500))
            this._typeToSelect = string.Empty;

        this._lastTypeToSelectTime = newTime;
        this._typeToSelect += c;

        // The key is marked handled only when the source reports a match, so unmatched letters
        // still reach the base ListView.
        if (this.TreeNodesSource.SetSelection(this._typeToSelect))
            e.Handled = true;
    }

    /// <summary>
    /// Moves through the tree with the arrow keys when exactly one node is selected and no modifier
    /// is held. Space is marked handled in every case. Any arrow case this method does not handle
    /// falls through to the ListView's default behaviour.
    /// </summary>
    private void HandleKeyboardNavigation(KeyEventArgs e)
    {
        ITreeNodeList source = this.TreeNodesSource;
        IReadOnlyArray<ITreeNode> selection = source.SelectedDescendants ?? ReadOnlyArray<ITreeNode>.Empty;
        ITreeNode firstSelectedItem = selection.Count == 1 ? selection[0] : null;

        if (firstSelectedItem is null ||
            Keyboard.Modifiers is not ModifierKeys.None ||
            e.Key is Key.NumLock)
        {
            if (e.Key == Key.Space)
                e.Handled = true;

            return;
        }

        // Keys coming from an embedded TextBox or ComboBox are left untouched.
        if (e.OriginalSource is TextBox or ComboBox)
            return;

        // Holds the selected node's Parent. The next sibling stays null when the node is the last
        // child or has no parent.
        var relativePrevSibling = firstSelectedItem.Parent;
        IReadOnlyArray<ITreeNode> relativeSiblings = relativePrevSibling?.Children.ReadOnly ?? ReadOnlyArray<ITreeNode>.Empty;
        ITreeNode firstChild = firstSelectedItem.Children.ReadOnly.FirstOrDefault();
        int relativeIndex = relativeSiblings.IndexOf(firstSelectedItem);
        ITreeNode relativeNextSibling = relativeIndex >= 0 && relativeIndex < relativeSiblings.Count - 1 ? relativeSiblings[relativeIndex + 1] : null;

        // The scope is disposed when the method returns, after the layout update and the focus
        // change.
        using var _ = source.BeginNotifySynchronizationScope();

        switch (e.Key)
        {
            case Key.Space:
                e.Handled = true;
                break;

            case Key.Left:

                // If this node is expanded, then collapse it
                if (firstSelectedItem.IsExpanded)
                {
                    firstSelectedItem.IsExpanded = false;
                    e.Handled = true;
                }

                // If we are this node is collapsed, then select its parent
                else if (relativePrevSibling is not null && !relativePrevSibling.IsSelected && relativePrevSibling.Item is not null)
                {
                    firstSelectedItem.Root
                        .SetSelection(ReadOnlyArray.AsReadOnlyArrayOf<ITreeNode>(relativePrevSibling));

                    e.Handled = true;
                }

                break;

            case Key.Right:

                // If this node is expandable but not expanded, then expand it
                if (firstSelectedItem.IsExpandable && !firstSelectedItem.IsExpanded)
                {
                    firstSelectedItem.IsExpanded = true;
                    e.Handled = true;
                }

                // If this node is expanded, then select its first child
                else if (firstChild is not null && !firstChild.IsSelected)
                {
                    firstSelectedItem.Root
                        .SetSelection(ReadOnlyArray.AsReadOnlyArrayOf<ITreeNode>(firstChild));

                    e.Handled = true;
                }

                break;

            case Key.Up:

                // If this node is the first child of its parent, and its parent is selectable then select that
                if (relativeIndex == 0 && relativePrevSibling is not null && !relativePrevSibling.IsSelected && relativePrevSibling.Item is not null)
                {
                    firstSelectedItem.Root
                        .SetSelection(ReadOnlyArray.AsReadOnlyArrayOf<ITreeNode>(relativePrevSibling));

                    e.Handled = true;
                }

                break;

            case Key.Down:

                // If the previous node is expanded and has children, then select the first of those
                if (firstSelectedItem.IsExpanded && firstChild is not null && !firstChild.IsSelected)
                {
                    firstSelectedItem.Root
                        .SetSelection(ReadOnlyArray.AsReadOnlyArrayOf<ITreeNode>(firstChild));

                    e.Handled = true;
                }

                // Otherwise, if there is a next sibling, then select that
                else if (relativeNextSibling is not null && !relativeNextSibling.IsSelected)
                {
                    firstSelectedItem.Root
                        .SetSelection(ReadOnlyArray.AsReadOnlyArrayOf<ITreeNode>(relativeNextSibling));

                    e.Handled = true;
                }

                break;
        }

        // Laying out first creates containers for the newly shown or selected rows. Focus then
        // follows the selection, unless the row is virtualized away and has no container.
        this.UpdateLayout();

        ITreeNode selectedDescendant = this.TreeNodesSource.SelectedDescendants.FirstOrDefault();

        if (this.ItemContainerGenerator.ContainerFromItem(selectedDescendant) is not ListViewItem item)
            return;

        item.Focus();
    }

    /// <summary>
    /// GetScrollOffset returns −1 when no panel is found, and SetScrollOffset ignores negative
    /// values, so the rebuild then runs without restoring the scroll position.
    /// </summary>
    private async Task RefreshCompositeNodeListPreservingScrollOffset()
    {
        double oldOffset = this.GetScrollOffset();
        await Task.Delay(10);

        this.RefreshCompositeNodeList();
        this.SetScrollOffset(oldOffset);
    }

    /// <summary>
    /// Finds the parent's index and counts the consecutive following nodes that are deeper than the
    /// parent. For example, with the parent at index 3 and level 1, followed by levels 2, 2 and 1,
    /// the range begins at 4 with a count of 2. A parent in the last row returns true with a count
    /// of 0. A parent that is absent returns false.
    /// </summary>
    private bool TryGetCurrentDescendantRange(ITreeNode parent, out int parentIndex, out int descendantBeginIndex, out int descendantCount)
    {
        int max = this.CompositeNodeList.Count;
        parentIndex = this.CompositeNodeList.IndexOf(parent);
        descendantBeginIndex = -1;
        descendantCount = 0;

        if (parentIndex is -1)
            return false;

        descendantBeginIndex = parentIndex + 1;

        if (parentIndex == max - 1)
            return true;

        IReadOnlyArray<ITreeNode> nodes = this.CompositeNodeList.ReadOnly;
        int parentLevel = parent.Level;

        foreach (ITreeNode node in nodes.Skip(parentIndex + 1))
        {
            if (node.Level <= parentLevel)
                break;

            descendantCount++;
        }

        return true;
    }

    private void RefreshCompositeNodeList()
    {
        ITreeNodeList source = this.TreeNodesSource;

        // A null source empties the list and detaches ItemsSource. The next non-null source
        // reattaches it below.
        if (source is null)
        {
            this.CompositeNodeList.Clear();
            this.ItemsSource = null;
            return;
        }

        IReadOnlyArray<ITreeNode> descendants = source.ExpandedDescendants;
        // Replaces the whole flat list with the source's current expanded descendants.
        this.CompositeNodeList.SetItems(descendants);

        if (this.ItemsSource is null)
            this.ItemsSource = this.CompositeNodeList;
    }

    /// <summary>
    /// Copies the source's selection into the ListView. An empty selection clears SelectedItem, and
    /// Single mode takes the first node. Errors are logged, not rethrown.
    /// </summary>
    private void RefreshSelection()
    {
        try
        {
            IReadOnlyArray<ITreeNode> items = this.TreeNodesSource.SelectedDescendants;

            if (items.Count is 0)
            {
                this.SelectedItem = null;
                return;
            }

            switch (this.SelectionMode)
            {
                case SelectionMode.Single:
                    this.SelectedItem = items[0];
                    break;
                case SelectionMode.Multiple:
                case SelectionMode.Extended:
                    this.SetSelectedItems(items);
                    break;
            }
        }
        catch (Exception ex)
        {
            Log.Handle(ex, LogAspect.ControlException);
        }
    }

    private double GetScrollOffset()
    {
        if (this.TryFindVisualChild<VirtualizingStackPanel>(out var stackPanel))
        {
            // Updating layout first makes the offset reflect any pending changes.
            stackPanel.UpdateLayout();
            return stackPanel.VerticalOffset;
        }

        return -1;
    }

    private void SetScrollOffset(double value)
    {
        if (value >= 0 && this.TryFindVisualChild<ScrollViewer>(out var scrollViewer))
            scrollViewer.ScrollToVerticalOffset(value);
    }

    private static void HandleTreeNodesSourceChanged(DependencyObject sender, DependencyPropertyChangedEventArgs e)
    {
        var self = (TreeListBox)sender;

        // Handlers are removed from the old source before they are added to the new one, so events
        // from a replaced source stop arriving. The rebuild runs even when the new value is null.
        if (e.OldValue is ITreeNodeList oldSource)
        {
            oldSource.SelectedDescendantCollectionChanged -= self.HandleTreeNodesSelectedDescendantCollectionChanged;
            oldSource.ExpandedDescendantCollectionChanged -= self.HandleTreeNodesExpandedDescendantCollectionChanged;
            oldSource.BringDescendantIntoViewRequested -= self.HandleTreeNodesBringDescendantIntoViewRequested;
        }

        if (e.NewValue is ITreeNodeList newSource)
        {
            newSource.SelectedDescendantCollectionChanged += self.HandleTreeNodesSelectedDescendantCollectionChanged;
            newSource.ExpandedDescendantCollectionChanged += self.HandleTreeNodesExpandedDescendantCollectionChanged;
            newSource.BringDescendantIntoViewRequested += self.HandleTreeNodesBringDescendantIntoViewRequested;
        }

        self.RefreshCompositeNodeList();
    }
}
