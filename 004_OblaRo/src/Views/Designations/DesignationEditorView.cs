/*
 * Code-behind for a dockable designation editor panel that forwards button, check box, key, mouse
 * and drag events to the view model, mostly as tasks that are not awaited and whose faults go to
 * HandleFaulted. Holding the seek-forward button plays: the press records its time and hooks the
 * release, PlayWhileLongPressed starts playback 500 ms later if that same press is still held, and
 * the release stops it. Link grid editing is tracked in _editingCell, which is set when a cell is
 * prepared for editing and cleared when an edit ends, on Escape, or when focus leaves. A newly
 * added link that matches LastAddLink gets its third column opened, scrolled into view and
 * focused.
 */
using System;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Threading;
using OblaRo.Collections;
using OblaRo.Collections.Specialized;
using OblaRo.Controls;
using OblaRo.Controls.Composition;
using OblaRo.Extensions;
using OblaRo.Logging;
using OblaRo.ViewModels;
using OblaRo.ViewModels.Designations;

namespace OblaRo.Views.Designations
{
    public abstract class DesignationEditorViewBase : DockableViewBase<IDesignationEditorViewModel>
    {
    }

    /// <summary>
    /// Interaction logic for DesignationEditorView.xaml
    /// </summary>
    [ServiceRegistration(CreationPolicy.Never)]
    [DockablePresentation(Position = DockPosition.Bottom)]
    public partial class DesignationEditorView : DesignationEditorViewBase
    {
        /// <summary>
        /// Time of the current left press on the seek-forward button, or null after release;
        /// PlayWhileLongPressed compares against it to tell whether the same press is still held.
        /// </summary>
        private DateTime? _mouseDownTime;
        /// <summary>
        /// True only after a long press has called BeginHoldToPlay, so the release calls
        /// EndHoldToPlay only when playback was started by the hold.
        /// </summary>
        private bool _playingByLongPress;
        /// <summary>
        /// The links grid cell currently in edit mode; Escape and loss of focus use it to choose
        /// between cancelling and committing.
        /// </summary>
        private DataGridCell? _editingCell;

        /// <summary>
        /// Initializes a new instance of the <see cref="DesignationEditorView"/> class.
        /// </summary>
        public DesignationEditorView()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Focuses at once but selects the text only after 100 ms, and only if the box is still
        /// visible then, so a box hidden in the meantime is left unselected.
        /// </summary>
        protected async Task FocusDelayed(TextBox textBox)
        {
            textBox.Focus();
            await Task.Delay(100);
            if (textBox.IsVisible)
            {
                textBox.SelectAll();
            }
        }

        private void HandleCompositionLayoutUpdated(object? sender, EventArgs e)
        {
            if (ViewModel is IDesignationEditorViewModel viewModel &&
                sender is CompositionElement compositionEl &&
                IsVisible)
            {
            }
        }

        private async Task PlayWhileLongPressed(DateTime time)
        {
            await Task.Delay(500);
            // The check and the flag change run on the dispatcher, the same thread as the mouse-up
            // handler that clears _mouseDownTime.
            await Dispatcher.InvokeAsync(() =>
            {
                // Only a press that is still held after 500 ms starts playing; a release or a
                // newer press in the meantime changes _mouseDownTime.
                if (_mouseDownTime != time || ViewModel is not IDesignationEditorViewModel viewModel)
                {
                    return;
                }

                // Set before BeginHoldToPlay is called, so a release that comes after this point
                // always ends the playback.
                _playingByLongPress = true;
                viewModel.BeginHoldToPlay().HandleFaulted();
            });
        }

        /// <summary>
        /// Holding the button plays until it is released; the release ends the hold.
        /// </summary>
        private void HandleSeekForwardSmallPreviewMouseDown(object sender, MouseButtonEventArgs e)
        {
            if (e.ChangedButton != MouseButton.Left || sender is not UIElement button)
            {
                return;
            }

            // Example: a press at T released at T+300 ms nulls _mouseDownTime, so the check at
            // T+500 ms fails and nothing plays; a release at T+800 ms finds _playingByLongPress
            // true and ends the playback.
            DateTime time = DateTime.Now;
            _mouseDownTime = time;
            // The mouse-up handler removes itself, so this subscription lasts for one press.
            button.PreviewMouseUp += HandleSeekForwardSmallPreviewMouseUp;
            // Not awaited: the handler returns at once and the 500 ms wait runs on its own.
            PlayWhileLongPressed(time).HandleFaulted();
        }

        private void HandleSeekForwardSmallPreviewMouseUp(object sender, MouseButtonEventArgs e)
        {
            ((UIElement)sender).PreviewMouseUp -= HandleSeekForwardSmallPreviewMouseUp;
            // Clearing the time makes a pending PlayWhileLongPressed check fail, so a short click
            // never starts playback.
            _mouseDownTime = null;
            if (_playingByLongPress)
            {
                _playingByLongPress = false;
                ViewModel?.EndHoldToPlay().HandleFaulted();
            }
        }

        private void HandleEditStartPageLineClick(object sender, RoutedEventArgs e)
        {
            ViewModel?.EditStartPageLine().HandleFaulted();
        }

        private void HandleEditStopPageLineClick(object sender, RoutedEventArgs e)
        {
            ViewModel?.EditStopPageLine().HandleFaulted();
        }

        private void HandlePlayDesignationClick(object sender, RoutedEventArgs e) => Model?.PlayDesignation();

        private void HandlePreviewStartClick(object sender, RoutedEventArgs e) => Model?.PreviewDesignationStart().HandleFaulted(LogAspect.View);

        private void HandlePreviewStopClick(object sender, RoutedEventArgs e) => Model?.PreviewDesignationStop().HandleFaulted(LogAspect.View);

        private void HandlePreviousSceneClick(object sender, RoutedEventArgs e) => Model?.SelectPreviousScene().HandleFaulted(LogAspect.View);

        /// <summary>
        /// The check boxes show the view model's state one way; a click turns it on or off through its actions.
        /// </summary>
        private void HandleScrollingTextClick(object sender, RoutedEventArgs e)
        {
            // By the time Click fires, the check box has already toggled IsChecked, so the new
            // state decides which action runs.
            if ((sender as CheckBox)?.IsChecked == true)
            {
                Model?.EnableScrollingText();
            }
            else
            {
                Model?.DisableScrollingText();
            }
        }

        private void HandleDesignationVideoClick(object sender, RoutedEventArgs e)
            => ((sender as CheckBox)?.IsChecked == true ? Model?.ShowDesignationVideo() : Model?.HideDesignationVideo())?.HandleFaulted(LogAspect.View);

        private void HandleSaveTextClick(object sender, RoutedEventArgs e) => Model?.SaveText().HandleFaulted(LogAspect.View);

        private void HandleAddClearLinkClick(object sender, RoutedEventArgs e) => Model?.AddClearLink().HandleFaulted(LogAspect.View);

        private void HandleRemapMediaClick(object sender, RoutedEventArgs e) => Model?.RemapMedia().HandleFaulted(LogAspect.View);

        /// <summary>
        /// Null when ViewModel is not this concrete class, and every handler that uses Model then
        /// does nothing.
        /// </summary>
        private DesignationEditorViewModel? Model => ViewModel as DesignationEditorViewModel;

        private void SaveZoomButton_Click(object sender, RoutedEventArgs e)
        {
            ViewModel?.SaveZoom().HandleFaulted();
        }

        /// <summary>
        /// The save command runs from the button's binding; a link label still being edited is
        /// committed first, so the save sees it.
        /// </summary>
        private void HandleTuneSaveClick(object sender, RoutedEventArgs e)
        {
            LinksGrid.CommitEdit(DataGridEditingUnit.Row, true);
        }

        private void HandleAddLinkClick(object sender, RoutedEventArgs e)
        {
            // Marked handled so the click does not bubble further.
            e.Handled = true;
            AddLinkAndBeginEdit().HandleFaulted();
        }

        private void HandleRemoveLinkClick(object sender, RoutedEventArgs e)
        {
            // The button's DataContext is the link of the row it sits in, so that link is the one
            // deleted.
            if ((sender as FrameworkElement)?.DataContext is ILinkViewModel link)
            {
                ViewModel?.DeleteLink(link).HandleFaulted();
            }
        }

        /// <summary>
        /// Insert adds a link and opens it for editing; Escape cancels an edit in progress.
        /// </summary>
        private void HandleLinksGridPreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (sender is not DataGrid grid)
            {
                return;
            }

            if (e.Key == Key.Insert)
            {
                e.Handled = true;
                AddLinkAndBeginEdit().HandleFaulted();
            }
            else if (e.Key == Key.Escape && _editingCell != null)
            {
                _editingCell = null;
                grid.CancelEdit();
            }
        }

        private Task AddLinkAndBeginEdit()
        {
            if (ViewModel is not IDesignationEditorViewModel viewModel)
            {
                return Task.CompletedTask;
            }

            // AddLink runs on a thread-pool thread instead of the UI thread, and the returned task
            // finishes when AddLink does.
            return Task.Run(viewModel.AddLink);
        }

        private void HandleHighlightersPreviewKeyDown(object sender, KeyEventArgs e)
        {
            // These four navigation keys are marked handled before the highlighters control
            // receives them; all other keys pass through.
            if (e.Key == Key.Up ||
                e.Key == Key.PageUp ||
                e.Key == Key.Down ||
                e.Key == Key.PageDown)
            {
                e.Handled = true;
            }
        }

        private bool TryGetViewModel(
            object sender,
            [NotNullWhen(true)] out IDesignationEditorViewModel? viewModel)
        {
            return TryGetViewModel(
                sender,
                out viewModel,
                out _);
        }

        /// <summary>
        /// view is always this, so the result depends only on whether ViewModel is set.
        /// </summary>
        private bool TryGetViewModel(
            object sender,
            [NotNullWhen(true)] out IDesignationEditorViewModel? viewModel,
            [NotNullWhen(true)] out DesignationEditorView? view)
        {
            viewModel = ViewModel;
            view = this;
            return viewModel is not null;
        }

        private void HandleLinksGridLostFocus(
            object sender, 
            KeyboardFocusChangedEventArgs e)
        {
            if(ViewModel == null)
            {
                return;
            }

            DataGrid? grid = sender as DataGrid;
            if(grid == null)
            {
                return;
            }

            // An open cell edit is committed and the method stops there.
            if(_editingCell != null)
            {
                _editingCell = null;
                grid.CommitEdit();
                return;
            }

            // With no tracked cell, a pending add or item edit in the grid's default collection
            // view is committed, but only when focus left a TextBox.
            IEditableCollectionView? items = CollectionViewSource.GetDefaultView(grid.Items) as IEditableCollectionView;
            if(items != null && e.OldFocus is TextBox)
            {
                if(items.IsAddingNew || items.IsEditingItem)
                {
                    grid.CommitEdit();
                }
            }
        }

        private void HandleLinksGridMouseDown(object sender, MouseButtonEventArgs e)
        {
            DataGrid? grid = sender as DataGrid;
            if(grid == null)
            {
                return;
            }

            // Only clicks on a cell's display TextBlock open it; the cell is selected and made
            // current first, so BeginEdit acts on the clicked cell rather than the previous
            // current cell.
            if(e.OriginalSource is TextBlock)
            {
                DataGridCell? cell = (e.OriginalSource as FrameworkElement)?
                    .FindVisualAncestor<DataGridCell>();
                if(cell == null)
                {
                    return;
                }

                ILinkViewModel? itemVm = cell.DataContext as ILinkViewModel;
                DataGridColumn col = cell.Column;
                if(itemVm != null)
                {
                    grid.SelectedItem = itemVm;
                    grid.CurrentCell = new DataGridCellInfo(itemVm, col);
                    grid.BeginEdit();
                }
            }
        }

        private void LinksGrid_AddingNewItem(object sender, DataGridRowEventArgs e)
        {
            ILinkViewModel? itemVm = e.Row.DataContext as ILinkViewModel;
            IDesignationEditorViewModel? viewModel = ViewModel;
            DataGrid? grid = (DataGrid)sender;
            if(viewModel == null || itemVm == null || grid == null)
            {
                return;
            }

            // Only the link the view model recorded as just added is auto-edited; clearing
            // LastAddLink below makes this happen once per added link.
            if(viewModel.LastAddLink != itemVm.Item)
            {
                return;
            }

            viewModel.LastAddLink = null;
            // Index 2 is the third column; the grid must have at least three columns or this
            // indexer throws.
            DataGridColumn column = grid.Columns[2];
            IReadOnlyObservableList<ILinkViewModel> links = viewModel.Links;

            // InvokeAsync with an async lambda yields a task of a task; Unwrap passes the inner
            // task, so faults raised after the awaits still reach HandleFaulted.
            Dispatcher.InvokeAsync(async () =>
            {
                DataGridCellInfo cell = new DataGridCellInfo(itemVm, column);
                grid.CurrentCell = cell;
                grid.BeginEdit();

                // Two waits of 200 ms, 400 ms in all, come before the layout update, scrolling and
                // focus.
                await Task.Delay(200);
                await Task.Delay(200);
                grid.UpdateLayoutSafe();
                // Scrolls to the end, then brings the row into view, then focuses the first
                // visible TextBox named PART_LinkedLabel; if none is found, nothing gets focus.
                if (grid.TryFindVisualChild<ScrollViewer>(out var scrollViewer))
                {
                    scrollViewer.ScrollToEnd();
                }
                grid.ScrollIntoView(itemVm);
                grid.FindVisualChildren<TextBox>(t => t.IsVisible && t.Name == "PART_LinkedLabel")
                    .FirstOrDefault()?.Focus();
            }).Task.Unwrap().HandleFaulted();
        }

        private void LinksGrid_CellEditEnding(object sender, DataGridCellEditEndingEventArgs e)
        {
            // On commit, the editing element's bindings push their values to the sources before
            // the edit ends; on cancel nothing is pushed, and _editingCell is cleared in both
            // cases.
            if (e.EditAction == DataGridEditAction.Commit)
            {
                e.EditingElement.UpdateBindingSources();
            }
            e.EditingElement?.FindVisualAncestor<DataGridCell>();
            _editingCell = null;
        }

        private void LinksGrid_RowEditEnding(object sender, DataGridRowEditEndingEventArgs e)
        {
            
        }

        private void LinksGrid_CurrentCellChanged(object sender, EventArgs e)
        {
            
        }

        private void LinksGrid_PreparingCellForEdit(object sender, DataGridPreparingCellForEditEventArgs e)
        {
            DataGridCell? cell = e.EditingElement?.FindVisualAncestor<DataGridCell>();
            // Records the cell entering edit mode, or null if no DataGridCell ancestor is found.
            _editingCell = cell;
        }

        private void Scrubber_DragStarted(object sender, DragStartedEventArgs e)
        {
            // Begin and end of scrubbing follow the scrubber thumb's drag start and completion.
            ViewModel?.TimelineModel.BeginScrub();
        }

        private void Scrubber_DragCompleted(object sender, DragCompletedEventArgs e)
        {
            ViewModel?.TimelineModel.EndScrub();
        }

        private void UpButton_Click(object sender, RoutedEventArgs e)
        {
            if (ViewModel is not IDesignationEditorViewModel viewModel)
            {
                return;
            }

            // Each click moves the centre by 0.01 with no range check here; for example, 0.50
            // becomes 0.49.
            viewModel.VideoCenterY -= 0.01f;
        }

        private void DownButton_Click(object sender, RoutedEventArgs e)
        {
            if (ViewModel is not IDesignationEditorViewModel viewModel)
            {
                return;
            }

            viewModel.VideoCenterY += 0.01f;
        }

        private void LeftButton_Click(object sender, RoutedEventArgs e)
        {
            if (ViewModel is not IDesignationEditorViewModel viewModel)
            {
                return;
            }

            viewModel.VideoCenterX -= 0.01f;
        }

        private void RightButton_Click(object sender, RoutedEventArgs e)
        {
            if (ViewModel is not IDesignationEditorViewModel viewModel)
            {
                return;
            }

            viewModel.VideoCenterX += 0.01f;
        }

        private void ResetButton_Click(object sender, RoutedEventArgs e)
        {
            if (ViewModel is not IDesignationEditorViewModel viewModel)
            {
                return;
            }

            // Restores the centred, unzoomed framing: centre 0.5, 0.5 and zoom 1.0.
            viewModel.VideoCenterX = 0.5f;
            viewModel.VideoCenterY = 0.5f;
            viewModel.VideoZoom = 1.0f;
        }

        private void HandleLinkPageLineMouseDown(object sender, MouseButtonEventArgs e)
        {
            if (e.ChangedButton != MouseButton.Left)
            {
                return;
            }

            // The clicked element's enclosing grid cell supplies the link; a click outside a link
            // cell returns without marking the event handled.
            ILinkViewModel? itemVm = (e.OriginalSource as FrameworkElement)?
                .FindVisualAncestor<DataGridCell>()?
                .DataContext as ILinkViewModel;

            if (itemVm is null)
            {
                return;
            }

            IDesignationEditorViewModel? viewModel = ViewModel;
            if (viewModel is not null)
            {
                viewModel.SelectedLink = itemVm;
            }

            e.Handled = true;
            // The page-line edit is deferred until the current input event finishes, after
            // SelectedLink is set. viewModel can still be null here.
            Dispatcher.InvokeAsync(() => viewModel?.SelectedLink?.EditPageLine().HandleFaulted());
        }
    }
}
