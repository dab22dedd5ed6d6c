/*
 * Code-behind for the transcript synchronizing dialog. It turns keyboard, mouse, focus, drag and
 * layout events into view-model calls. Button clicks start view-model tasks that are not awaited
 * and are passed to HandleFaulted. Two pieces of state tie the view to the model. The canvas
 * render bounds are cached so AvailableSize is pushed only when they change. The grid's vertical
 * scroll offset is mapped to TranscriptTopLine by the scroll handler and back again by the
 * navigation handler. The navigation handler is only wired up once OnViewModelAttached has run.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using OblaRo.Collections;
using OblaRo.Controls;
using OblaRo.Controls.Drawing;
using OblaRo.Extensions;
using OblaRo.Logging;
using OblaRo.Models;
using OblaRo.ViewModels;
using OblaRo.ViewModels.Designations;

namespace OblaRo.Views.Designations;

[ServiceRegistration]
public partial class TranscriptSyncherView : TranscriptSyncherViewBase {
    #region Private Fields

    /// <summary>
    /// Holds the bounds last pushed to the view model. It starts at the default value, so the first
    /// readable bounds that differ from it are pushed.
    /// </summary>
    private Spatial.Extent _previousRenderBounds;

    #endregion

    #region Constructors

    public TranscriptSyncherView() => InitializeComponent();

    #endregion

    #region Methods

    /// <summary>
    /// The seek is awaited before Play is called, so playback starts from the selected line and not
    /// from the player's previous position.
    /// </summary>
    private static async Task SeekToAndPlay(ITranscriptSyncherViewModel vm) {
        await vm.SeekToSelectedLine();
        await vm.Play();
    }

    private void GoToText_PreviewKeyDown(object sender, KeyEventArgs e) {
        // PreviewKeyDown runs before the TextBox handles the key, so pressing Enter in the box
        // triggers the jump.
        if (e.Key == Key.Enter || e.Key == Key.Return) {
            ViewModel?.GoToSelectedPage();
        }
    }

    private void SearchText_PreviewKeyDown(object sender, KeyEventArgs e) {
        if (e.Key == Key.Enter || e.Key == Key.Return) {
            ViewModel?.Find();
        }
    }

    private async void GoToText_GotFocus(object sender, RoutedEventArgs e) {
        // The short wait lets the click that gave focus finish placing the caret. Selecting at
        // once would be undone by that click.
        await Task.Delay(100);
        (sender as TextBox)?.SelectAll();
    }

    /// <summary>
    /// LayoutUpdated fires on layout passes throughout the visual tree, so this handler runs often.
    /// The early returns keep it cheap when the view is hidden or has no model.
    /// </summary>
    private void HandleLayoutUpdated(object sender, EventArgs e) {
        var viewModel = ViewModel;

        if (viewModel is null || !IsVisible) {
            return;
        }

        // Nothing is pushed when the canvas cannot report its bounds, or when the new bounds count
        // as equivalent to the cached ones under a one-unit offset tolerance.
        if (!CanvasControl.TryGetRenderBounds(out var renderBounds) || renderBounds.IsEquivalent(_previousRenderBounds,
                Tolerance.Offset(1.0f))) {
            return;
        }

        // The cache is updated before AvailableSize is set. If that assignment causes another
        // layout pass, the re-entrant call sees equal bounds and returns.
        _previousRenderBounds = renderBounds;
        viewModel.AvailableSize = renderBounds.Size;
    }

    private void SyncProblemBeginLine_MouseDown(object sender, MouseButtonEventArgs e) {
        var element     = sender as FrameworkElement;
        var problemView = element?.DataContext as ITranscriptSyncProblemViewModel;

        if (problemView is null) {
            return;
        }

        // Jumps to the first line of the problem. Lines must be non-empty here.
        ViewModel?.SelectLine(problemView.Lines[0], true);
    }

    private void SyncProblemEndLine_MouseDown(object sender, MouseButtonEventArgs e) {
        var element     = sender as FrameworkElement;
        var problemView = element?.DataContext as ITranscriptSyncProblemViewModel;

        if (problemView is null) {
            return;
        }

        // Jumps to the last line of the problem, using the from-end index.
        ViewModel?.SelectLine(problemView.Lines[^1], true);
    }

    private void TextBox_GotFocus(object sender, RoutedEventArgs e) {
        var element = (FrameworkElement)sender;
        if (element is TextBox textbox) {
            // Focus and SelectAll are deferred through InvokeDelayed so they run after the current
            // focus event has finished.
            this.InvokeDelayed(delegate {
                textbox.Focus();
                textbox.SelectAll();
            });
        }

        var viewModel = element.DataContext as IDesignationsTreeItemViewModel;

        // Focusing a tree item's text box selects that item among its root's Children. Nothing
        // happens when the DataContext is not a tree item or when the item has no Root.
        viewModel?.Root?.Children.SetSelection(viewModel.AsReadOnlyArrayOf(), default);
    }

    private void TextBox_LostFocus(object sender, RoutedEventArgs e) { }

    private void HandleCloseProblemsMouseDown(object sender, MouseButtonEventArgs e) {
        var viewModel = ViewModel;
        if (viewModel is null) {
            return;
        }

        viewModel.SyncProblems.Clear();
    }

    private void DepositionFilter_PreviewKeyDown(object sender, KeyEventArgs e) {
        if (e.Key != Key.Enter) {
            return;
        }

        // Enter selects the first entry Depositions currently holds and then closes the context
        // menu that hosts the filter box. With an empty list, Enter only closes the menu.
        var deposition = ViewModel?.Depositions?.FirstOrDefault();
        if (deposition != null) {
            deposition.IsSelected = true;
        }

        var parent = (sender as DependencyObject)?.FindVisualAncestor<ContextMenu>();

        if (parent != null) {
            parent.IsOpen = false;
        }
    }

    private void Depositions_DropDownOpened(object sender, EventArgs e) {
        // Filters are reset every time the drop-down opens. Focusing the menu's first TextBox is
        // then delayed until the menu has opened.
        ViewModel?.ResetFilters();

        if (sender is SplitToggleButton { DropDownContextMenu: { } menu }) {
            if (menu.FindVisualChildren<TextBox>().FirstOrDefault() is { } textbox) {
                this.InvokeDelayed(delegate { textbox.Focus(); });
            }
        }
    }

    private void HandleProSyncClick(object sender, RoutedEventArgs e) {
        (ViewModel as TranscriptSyncherViewModel)?.ShowProSync();
    }

    private TranscriptSyncherViewModel? Model => ViewModel as TranscriptSyncherViewModel;

    /// <summary>
    /// The grid's selection is not bound, so the view model is given it as the user changes it.
    /// </summary>
    private void TranscriptGrid_SelectionChanged(object sender, SelectionChangedEventArgs e) {
        // An empty selection is not forwarded, so SelectedTranscriptLines keeps the last non-empty
        // selection when the grid's selection is cleared.
        if (TranscriptGrid.SelectedItems.Count > 0) {
            Model?.SelectedTranscriptLines.SetItems(TranscriptGrid.SelectedItems.OfType<ITranscriptLineViewModel>().ToArray());
        }
    }

    private void HandleProSyncMoreInfoClick(object sender, RoutedEventArgs e) => Model?.ShowProSyncMoreInfo().HandleFaulted(LogAspect.View);

    private void HandleImportTranscriptsClick(object sender, RoutedEventArgs e) => Model?.ImportTranscripts().HandleFaulted(LogAspect.View);

    private void HandleSetTimecodeClick(object sender, RoutedEventArgs e) => Model?.SetTimecode().HandleFaulted(LogAspect.View);

    private void HandleClearTimecodeClick(object sender, RoutedEventArgs e) => Model?.ClearTimecode().HandleFaulted(LogAspect.View);

    private void HandleEditTimecodeClick(object sender, RoutedEventArgs e) {
        // Only the first selected line is edited. When nothing is selected, the click does
        // nothing.
        if (Model?.SelectedTranscriptLines.FirstOrDefault() is { } line) {
            Model.EditTimecode(line).HandleFaulted(LogAspect.View);
        }
    }

    /// <summary>
    /// Back and forward use a fixed step of one tenth of a second, negative for back.
    /// </summary>
    private void HandleStepTimecodeBackClick(object sender, RoutedEventArgs e) => Model?.StepTimecode(TimeSpan.FromSeconds(-0.1)).HandleFaulted(LogAspect.View);

    private void HandleStepTimecodeForwardClick(object sender, RoutedEventArgs e) => Model?.StepTimecode(TimeSpan.FromSeconds(0.1)).HandleFaulted(LogAspect.View);

    private void HandleShiftTimecodesClick(object sender, RoutedEventArgs e) => Model?.ShiftTimecodes().HandleFaulted(LogAspect.View);

    private void HandleValidateSyncClick(object sender, RoutedEventArgs e) => Model?.ValidateSync().HandleFaulted(LogAspect.View);

    private void HandleTogglePlayPauseClick(object sender, RoutedEventArgs e) => Model?.TogglePlayPause().HandleFaulted(LogAspect.View);

    private void HandleSeekToStartClick(object sender, RoutedEventArgs e) => Model?.SeekToStart().HandleFaulted(LogAspect.View);

    private void HandlePreviousLineClick(object sender, RoutedEventArgs e) => Model?.SelectPreviousTranscriptLine();

    private void HandleNextLineClick(object sender, RoutedEventArgs e) => Model?.SelectNextTranscriptLine();

    private void HandleDecreasePlaybackSpeedClick(object sender, RoutedEventArgs e) => Model?.DecreasePlaybackSpeed();

    private void HandleIncreasePlaybackSpeedClick(object sender, RoutedEventArgs e) => Model?.IncreasePlaybackSpeed();

    private void HandleEditTextClick(object sender, RoutedEventArgs e) => Model?.EditText().HandleFaulted(LogAspect.View);

    private void HandleZoomInClick(object sender, RoutedEventArgs e) => Model?.ZoomIn();

    private void HandleZoomOutClick(object sender, RoutedEventArgs e) => Model?.ZoomOut();

    private void HandleResetTextSizeClick(object sender, RoutedEventArgs e) => Model?.ResetTextSize();

    private void HandleSaveClick(object sender, RoutedEventArgs e) => Model?.SaveTranscript().HandleFaulted(LogAspect.View);

    private void HandleSaveAndCloseClick(object sender, RoutedEventArgs e) => Model?.SaveTranscriptAndClose().HandleFaulted(LogAspect.View);

    private void HandleAddSegmentClick(object sender, RoutedEventArgs e) => Model?.AddSegment().HandleFaulted(LogAspect.View);

    private void HandleMoveSegmentUpClick(object sender, RoutedEventArgs e) => Model?.MoveSelectedSegmentUp().HandleFaulted(LogAspect.View);

    private void HandleMoveSegmentDownClick(object sender, RoutedEventArgs e) => Model?.MoveSelectedSegmentDown().HandleFaulted(LogAspect.View);

    private void HandleRemoveSegmentClick(object sender, RoutedEventArgs e) => Model?.RemoveSelectedSegment().HandleFaulted(LogAspect.View);

    private void HandleHideInstructionsClick(object sender, RoutedEventArgs e) => Model?.HideInstructions();

    private void HandleFindPreviousClick(object sender, RoutedEventArgs e) => Model?.FindPrevious();

    private void HandleFindNextClick(object sender, RoutedEventArgs e) => Model?.FindNext();

    private void HandleFindAllClick(object sender, RoutedEventArgs e) => Model?.FindAll();

    private void HandleClearSearchClick(object sender, RoutedEventArgs e) => Model?.ClearSearch();

    private void Scrubber_DragStarted(object sender, DragStartedEventArgs e) {
        // BeginScrub and EndScrub bracket a drag of the scrubber thumb, paired through DragStarted
        // and DragCompleted.
        ViewModel?.TimelineModel.BeginScrub();
    }

    private void Scrubber_DragCompleted(object sender, DragCompletedEventArgs e) {
        ViewModel?.TimelineModel.EndScrub();
    }

    private void TranscriptGrid_MouseDoubleClick(object sender, MouseButtonEventArgs e) {
        if (ViewModel is { } viewModel) {
            // The task is discarded, so the double-click returns immediately. A fault in seeking
            // or playing is not observed here.
            _ = SeekToAndPlay(viewModel);
        }
    }

    private void PART_Time_PreviewMouseDown(object sender, MouseButtonEventArgs e) {
        if ((sender as FrameworkElement)?.DataContext is ITranscriptLineViewModel line) {
            // Handled in the preview phase, so the line under the time cell is selected before the
            // grid processes the mouse press.
            ViewModel?.SelectLine(line);
        }
    }

    public override void OnViewModelAttached(IViewModel viewModel) {
        base.OnViewModelAttached(viewModel);

        if (viewModel is ITranscriptSyncherViewModel syncher) {
            // HandleTranscriptNavigated runs only after this subscription. A view model that is
            // not an ITranscriptSyncherViewModel gets no navigation scrolling.
            syncher.Transcript.Navigated += HandleTranscriptNavigated;
        }
    }

    /// <summary>
    /// Go To and Find scroll the grid to the line they found, the top line as
    /// TranscriptGrid_ScrollChanged reads it back from the offset.
    /// </summary>
    private void HandleTranscriptNavigated(object? sender, EventArgs e) {
        if (ViewModel?.TranscriptTopLine is { } top && TranscriptGrid.TryFindVisualChild(out ScrollViewer sv)) {
            // The offset counts rows and is shifted by one. For example, LineIndex 10 scrolls to
            // offset 9, which the scroll handler reads back as lines[10]. The two mappings agree
            // only while a line's LineIndex matches its position in TranscriptLines.
            sv.ScrollToVerticalOffset(top.LineIndex - 1);
        }
    }

    private void TranscriptGrid_ScrollChanged(object sender, ScrollChangedEventArgs e) {
        // The fractional offset is truncated and then shifted by one. For example, offset 4.7
        // gives 4 and then top 5, so lines[5] becomes the top line. When top reaches or passes
        // Count, TranscriptTopLine is left unchanged.
        var top   = (int)e.VerticalOffset + 1;
        var lines = ViewModel?.TranscriptLines;
        if (lines is null || top >= lines.Count) {
            return;
        }

        ViewModel!.TranscriptTopLine = lines[top];
    }
    #endregion
}

/// <summary>
/// This non-generic base lets the XAML partial class use DialogViewBase closed over
/// ITranscriptSyncherViewModel, which gives ViewModel its interface type.
/// </summary>
public abstract class TranscriptSyncherViewBase : DialogViewBase<ITranscriptSyncherViewModel>;
