/*
 * Code-behind for a dockable transcript grid. It auto-scrolls the grid while a multi-row selection
 * is dragged near its top or bottom edge, pushes the grid's selection into the view model, and
 * routes clicks, keys and copy commands to view-model methods. It also keeps the grid's scroll
 * offset and the view model's top transcript line in step in both directions. Handlers that start
 * tasks pass them to HandleFaulted with the View log aspect, while the rest call the view model
 * directly. When the view model is not a TranscriptViewerViewModel, every handler using Model does
 * nothing.
 */
using OblaRo.Extensions;
using OblaRo.Logging;
using OblaRo.ViewModels;
using OblaRo.ViewModels.Designations;

using System.Diagnostics.CodeAnalysis;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace OblaRo.Views.Designations;

using System.Runtime.CompilerServices;

[ServiceRegistration]
[DockablePresentation(Position = DockPosition.Right)]
public partial class TranscriptViewerView : TranscriptViewerViewBase
{
    public TranscriptViewerView()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Handle mouse move up or down to autoscroll the transcript grid.
    /// </summary>
    [SuppressMessage("Design", "CA1031:Do not catch general exception types", Justification = "Just don't crash on this because the UI is trying to scroll someplace that doesn't exist.")]
    protected override void OnPreviewMouseMove(MouseEventArgs e)
    {
        // Auto-scroll applies only during a plain left-button drag; holding either Ctrl key leaves
        // the grid alone.
        if (e.LeftButton == MouseButtonState.Pressed && !Keyboard.IsKeyDown(Key.LeftCtrl) && !Keyboard.IsKeyDown(Key.RightCtrl))
        {
            try
            {
                // Only a selection of two or more rows triggers scrolling, so dragging within a
                // single selected row does not move the grid.
                if (TranscriptGrid.SelectedItems.Count > 1)
                {
                    var p = e.GetPosition(TranscriptGrid);
                    var offset = 20;
                    // With the 20-unit band and a grid 400 high, a pointer over a row at Y 390 is
                    // past 380 and scrolls down one unit. A pointer at Y 10 falls in the top band
                    // and scrolls up.
                    if (p.Y > (TranscriptGrid.ActualHeight - offset))
                    {
                        if (e.OriginalSource is DependencyObject src && src.FindVisualAncestor<DataGridRow>(true) is {})
                        {
                            if (TranscriptGrid.TryFindVisualChild(out ScrollViewer sv))
                            {
                                var newOffset = sv.VerticalOffset + 1;
                                // The step is taken only while it stays within ScrollableHeight,
                                // and the top band likewise stops at offset 0.
                                if (newOffset <= sv.ScrollableHeight)
                                {
                                    sv.ScrollToVerticalOffset(newOffset);
                                }
                            }
                        }
                    }
                    else if (p.Y < offset)
                    {
                        if (e.OriginalSource is DependencyObject src && src.FindVisualAncestor<DataGridRow>(true) is {})
                        {
                            if (TranscriptGrid.TryFindVisualChild(out ScrollViewer sv))
                            {
                                var newOffset = sv.VerticalOffset - 1;
                                if (newOffset >= 0)
                                {
                                    sv.ScrollToVerticalOffset(newOffset);
                                }
                            }
                        }
                    }
                }
            }
            catch
            {
                // Just don't crash on this because the UI is trying to scroll someplace that doesn't exist.
            }
        }
        base.OnPreviewMouseMove(e);
    }

    private void CanCopy(object sender, CanExecuteRoutedEventArgs e)
    {
        // Copy is offered only when the view model reports a contiguous selection; a null view
        // model disables it.
        e.CanExecute = ViewModel?.HasContiguousSelectedLines == true;
    }

    private void HandleCopy(object sender, ExecutedRoutedEventArgs e)
    {
        ViewModel?.CopySelectedText(true);
    }

    private void GoToText_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        // Enter in the Go To box navigates through the view model, and other keys fall through
        // untouched.
        if (e.Key == Key.Enter || e.Key == Key.Enter)
        {
            ViewModel?.GoToSelectedPage();
        }
    }

    private void SearchText_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter || e.Key == Key.Enter)
        {
            ViewModel?.Find();
        }
    }

    private void DataGrid_PreviewMouseDown(object sender, MouseButtonEventArgs e)
    {
        // click without CTL should unclick a single row for a RHS-to-LHS link, otherwise wipes out others on mouse-down
        if (((e.OriginalSource as Visual)?.FindVisualAncestor<DataGridRow>()) is { IsSelected: true } row)
        {
            if (e.LeftButton == MouseButtonState.Pressed && !Keyboard.IsKeyDown(Key.LeftCtrl) && !Keyboard.IsKeyDown(Key.RightCtrl))
            {
                // Deselecting here, in the preview phase, means the grid's own mouse-down handling
                // already sees the row as unselected.
                row.IsSelected = false;
            }
        }
    }

    private async void GoToText_GotFocus(object sender, RoutedEventArgs e)
    {
        // Select-all is put off by 100 ms so it runs after this focus handler has returned rather
        // than inside it.
        await Task.Delay(100);
        (sender as TextBox)?.SelectAll();
    }

    /// <summary>
    /// Null when the view model is missing or is not the concrete TranscriptViewerViewModel.
    /// </summary>
    private TranscriptViewerViewModel? Model => ViewModel as TranscriptViewerViewModel;

    /// <summary>
    /// The grid's selection is not bound, so the view model is given it as it changes.
    /// </summary>
    private void TranscriptGrid_SelectionChanged(object sender, SelectionChangedEventArgs e)
        => Model?.SelectedTranscriptLines.SetItems(TranscriptGrid.SelectedItems.OfType<ITranscriptLineViewModel>().ToArray());

    private void HandleNewListFromSelectionClick(object sender, RoutedEventArgs e) => Model?.CreateDesignationListFromSelection().HandleFaulted(LogAspect.View);

    private void HandleAddAllAsNewListClick(object sender, RoutedEventArgs e) => Model?.AddAllAsNewList().HandleFaulted(LogAspect.View);

    private void HandleInsertAboveClick(object sender, RoutedEventArgs e) => Model?.InsertSelectionAbove().HandleFaulted(LogAspect.View);

    private void HandleInsertBelowClick(object sender, RoutedEventArgs e) => Model?.InsertSelectionBelow().HandleFaulted(LogAspect.View);

    private void HandleSplitBeforeClick(object sender, RoutedEventArgs e) => Model?.SplitBeforeSelection().HandleFaulted(LogAspect.View);

    private void HandleSplitAfterClick(object sender, RoutedEventArgs e) => Model?.SplitAfterSelection().HandleFaulted(LogAspect.View);

    private void HandleSetLimitClick(object sender, RoutedEventArgs e) => Model?.SetLimitToSelection().HandleFaulted(LogAspect.View);

    private void HandleRemoveSelectionClick(object sender, RoutedEventArgs e) => Model?.RemoveSelection().HandleFaulted(LogAspect.View);

    private void HandlePreviewClick(object sender, RoutedEventArgs e) => Model?.PreviewSelection().HandleFaulted(LogAspect.View);

    private void HandleCopyCitationClick(object sender, RoutedEventArgs e) => Model?.CopyCitation();

    private void HandleAddLinkClick(object sender, RoutedEventArgs e) => Model?.AddLinkAtSelection().HandleFaulted(LogAspect.View);

    private void HandleClearLinkClick(object sender, RoutedEventArgs e) => Model?.ClearLinkedAtSelection().HandleFaulted(LogAspect.View);

    private void HandleZoomInClick(object sender, RoutedEventArgs e) => Model?.ZoomIn();

    private void HandleZoomOutClick(object sender, RoutedEventArgs e) => Model?.ZoomOut();

    private void HandleResetTextSizeClick(object sender, RoutedEventArgs e) => Model?.ResetTextSize();

    private void HandleFindPreviousClick(object sender, RoutedEventArgs e) => Model?.FindPrevious();

    private void HandleFindNextClick(object sender, RoutedEventArgs e) => Model?.FindNext();

    private void HandleFindAllClick(object sender, RoutedEventArgs e) => Model?.FindAll();

    private void HandleClearSearchClick(object sender, RoutedEventArgs e) => Model?.ClearSearch();

    public override void OnViewModelAttached(IViewModel viewModel)
    {
        base.OnViewModelAttached(viewModel);

        if (viewModel is ITranscriptViewerViewModel viewer)
        {
            // Subscribes to the transcript's Navigated event so that Go To and Find results move
            // the grid.
            viewer.Transcript.Navigated += HandleTranscriptNavigated;
        }
    }

    /// <summary>
    /// Go To and Find scroll the grid to the line they found, the top line as
    /// TranscriptGrid_ScrollChanged reads it back from the offset.
    /// </summary>
    private void HandleTranscriptNavigated(object? sender, EventArgs e)
    {
        if (ViewModel?.TranscriptTopLine is { } top && TranscriptGrid.TryFindVisualChild(out ScrollViewer sv))
        {
            // The offset is LineIndex minus one. A top line with LineIndex 10 scrolls to offset 9,
            // which TranscriptGrid_ScrollChanged turns back into index 10.
            sv.ScrollToVerticalOffset(top.LineIndex - 1);
        }
    }

    private void TranscriptGrid_ScrollChanged(object sender, ScrollChangedEventArgs e)
    {
        // The vertical offset is treated as a row count: an offset of 9.6 truncates to 9 and gives
        // index 10 into TranscriptLines.
        var lineIndex = (int)e.VerticalOffset + 1;
        if (ViewModel is ITranscriptViewerViewModel tv)
        {
            var lines = tv.TranscriptLines;
            // A null list, or an offset that maps past the end of TranscriptLines, leaves the top
            // line unchanged.
            if (lines != null && lineIndex < lines.Count)
            {
                tv.TranscriptTopLine = lines[lineIndex];
            }
        }
    }
}

public abstract class TranscriptViewerViewBase : DockableViewBase<ITranscriptViewerViewModel>
{
}
