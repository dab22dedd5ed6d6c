/*
 * Code-behind for a tree list of media records. It adjusts mouse selection, swaps in its own
 * context menu, and forwards copy, paste, double-click and auto-advance actions to the
 * IMediaTreeViewModel in its DataContext. A left press without modifier keys on an already
 * selected record is stored in one field, and the matching release reads that field to decide
 * whether to narrow the selection to the clicked record. The release always clears the field.
 * Action handlers do nothing when the DataContext is not a tree view model, and their tasks go to
 * HandleFaulted instead of being awaited.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;

using OblaRo.Collections;
using OblaRo.Controls;
using OblaRo.Extensions;
using OblaRo.Logging;
using OblaRo.ViewModels;
using OblaRo.ViewModels.MediaTrees;

namespace OblaRo.Views.MediaTrees;

/// <summary>
/// Interaction logic for MediaTree.xaml
/// </summary>
public partial class MediaTree : TreeListBox
{
    #region Private Instance Fields

    /// <summary>
    /// Set only by a modifier-free press on a selected record and cleared after every release, so
    /// it ties one press to its own release.
    /// </summary>
    private ITreeRecordViewModel? _lastMouseDownOnSelected;

    #endregion

    #region Initializers

    /// <summary>
    /// Initializes a new instance of the <see cref="MediaTree"/>.
    /// </summary>
    public MediaTree()
    {
        InitializeComponent();
    }

    #endregion

    #region Overridden Methods

    protected override void OnContextMenuOpening(ContextMenuEventArgs e)
    {
        // Replace the context menu with the media tree's own menu if needed.
        if (ContextMenu is not MediaTreeContextualMenuView)
        {
            // The menu is created on the first opening, or whenever a different menu type was
            // assigned, and is reused afterwards.
            MediaTreeContextualMenuView menu = new();
            // A context menu lies outside the visual tree, so its DataContext is bound through its
            // own PlacementTarget, the tree, to that tree's ContextualMenuModel.
            BindingOperations.SetBinding(menu, DataContextProperty, new Binding("PlacementTarget.DataContext.ContextualMenuModel") { RelativeSource = RelativeSource.Self });
            ContextMenu = menu;
        }

        base.OnContextMenuOpening(e);
    }

    protected override void OnPreviewMouseLeftButtonDown(MouseButtonEventArgs e)
    {
        base.OnPreviewMouseLeftButtonDown(e);

        if (Keyboard.Modifiers == ModifierKeys.None)
        {
            ITreeRecordViewModel? itemAtPoint = FindItem(e) as ITreeRecordViewModel;
            if (itemAtPoint is not null && itemAtPoint.IsSelected)
            {
                _lastMouseDownOnSelected = itemAtPoint;
            }
        }
    }

    protected override void OnPreviewMouseLeftButtonUp(MouseButtonEventArgs e)
    {
        base.OnPreviewMouseLeftButtonUp(e);

        try
        {
            ITreeRecordViewModel? itemAtPoint = FindItem(e) as ITreeRecordViewModel;
            IMediaTreeViewModel? tree = DataContext as IMediaTreeViewModel;
            if (itemAtPoint is null || tree is null)
            {
                return;
            }

            // replace selection with clicked item only
            IReadOnlyArray<ITreeRecordViewModel> selectedRecords = tree.TreeItems.SelectedDescendants;
            // Example: with only A selected, releasing on A takes the first branch. With A, B and
            // C selected and the press also on B, releasing on B takes the second branch, and only
            // B is left after the delay.
            bool replaceSelection = (selectedRecords.Count == 1 && selectedRecords[0] == itemAtPoint);
            bool delayedReplaceSelection = (_lastMouseDownOnSelected == itemAtPoint && selectedRecords.Count > 1 && selectedRecords.IndexOf(itemAtPoint) >= 0);
            if (replaceSelection)
            {
                tree.TreeItems.ClearSelection();
                tree.InvalidateSelection();
                tree.TreeItems.SetSelection(itemAtPoint.AsReadOnlyArrayOf<ITreeRecordViewModel>(), default);
                return;
            }

            if (delayedReplaceSelection)
            {
                // The delayed case waits 200 ms on a pool thread, then changes the selection on
                // the dispatcher thread.
                _ = Task.Run(async () =>
                {
                    await Task.Delay(200);
                    await Dispatcher.InvokeAsync(() =>
                    {
                        tree.TreeItems.ClearSelection();
                        tree.InvalidateSelection();
                        tree.TreeItems.SetSelection(itemAtPoint.AsReadOnlyArrayOf<ITreeRecordViewModel>(), default);
                    });
                });
            }
        }
        finally
        {
            // Runs even on the early returns, so a stored press never carries over to a later
            // release.
            _lastMouseDownOnSelected = null;
        }
    }

    #endregion

    #region Non-Public Methods

    private IMediaTreeViewModel? Tree => DataContext as IMediaTreeViewModel;

    /// <summary>Copy and Paste (Ctrl+C, Ctrl+V and the Edit menu's items) copy the selected records and paste them into the selection.</summary>
    private void CanCopy(object sender, CanExecuteRoutedEventArgs e) => e.CanExecute = Tree?.CanCopy == true;

    private void HandleCopy(object sender, ExecutedRoutedEventArgs e) => Tree?.CopySelected().HandleFaulted(LogAspect.View);

    private void CanPaste(object sender, CanExecuteRoutedEventArgs e) => e.CanExecute = Tree?.CanPaste == true;

    private void HandlePaste(object sender, ExecutedRoutedEventArgs e) => Tree?.PasteIntoSelection().HandleFaulted(LogAspect.View);

    /// <summary>A double click on a record shows the view for it.</summary>
    private void HandleMouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        // Only a double click whose source carries a record opens a view, and that view is for the
        // selected item.
        if (FindItem(e) is ITreeRecordViewModel)
            Tree?.ShowViewForSelectedItem().HandleFaulted(LogAspect.View);
    }

    /// <summary>A scene's auto-advance box turns its auto-advance on or off.</summary>
    private void HandleAutoAdvanceClick(object sender, RoutedEventArgs e)
    {
        if ((sender as FrameworkElement)?.DataContext is ITreeRecordViewModel node)
            Tree?.ToggleSceneAutoAdvance(node).HandleFaulted(LogAspect.View);
    }

    private IViewModel? FindItem(MouseButtonEventArgs e)
    {
        FrameworkElement? eventSource = e.OriginalSource as FrameworkElement;
        FrameworkContentElement? contentSource = e.OriginalSource as FrameworkContentElement;
        // OriginalSource may be an element or a content element; both expose DataContext. Any
        // other source, or a data context that is not an IViewModel, yields null.
        return (eventSource?.DataContext ?? contentSource?.DataContext) as IViewModel;
    }

    #endregion
}
