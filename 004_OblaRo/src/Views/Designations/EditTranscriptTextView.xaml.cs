/*
 * Forwards each button of the transcript text editor to its view model. Go-to-page and the find
 * commands go through the interface-typed ViewModel, while replace, revert and the shift and
 * renumber commands need the concrete EditTranscriptTextViewModel. Commands that return a task are
 * not awaited: the task is handed to HandleFaulted with the view log aspect and the click handler
 * returns at once.
 */
using System.Windows;
using OblaRo.Extensions;
using OblaRo.Logging;
using OblaRo.ViewModels.Designations;

namespace OblaRo.Views.Designations;

/// <summary>
/// Interaction logic for EditTranscriptTextView.xaml.
/// </summary>
[ServiceRegistration]
public partial class EditTranscriptTextView : EditTranscriptTextViewBase
{
    /// <summary>
    /// Initializes a new instance of the <see cref="EditTranscriptTextView"/> class.
    /// </summary>
    public EditTranscriptTextView()
        => InitializeComponent();

    /// <summary>
    /// Null when the attached view model is another implementation of the interface; the replace,
    /// revert, shift and renumber buttons then do nothing.
    /// </summary>
    private EditTranscriptTextViewModel? Model => ViewModel as EditTranscriptTextViewModel;

    /// <summary>
    /// The null-conditional call also makes every button a no-op while no view model is attached.
    /// </summary>
    private void HandleGoToPageClick(object sender, RoutedEventArgs e) => ViewModel?.GoToSelectedPage();

    private void HandleFindClick(object sender, RoutedEventArgs e) => ViewModel?.Find();

    private void HandleFindPreviousClick(object sender, RoutedEventArgs e) => ViewModel?.FindPrevious();

    private void HandleFindNextClick(object sender, RoutedEventArgs e) => ViewModel?.FindNext();

    private void HandleReplaceClick(object sender, RoutedEventArgs e) => Model?.Replace();

    private void HandleReplaceAndFindNextClick(object sender, RoutedEventArgs e) => Model?.ReplaceAndFindNext();

    private void HandleReplaceAllClick(object sender, RoutedEventArgs e) => Model?.ReplaceAll();

    private void HandleRevertClick(object sender, RoutedEventArgs e) => Model?.RevertText();

    private void HandleShiftLinesBackClick(object sender, RoutedEventArgs e) => Model?.ShiftLineNumbersBackward().HandleFaulted(LogAspect.View);

    private void HandleShiftLinesForwardClick(object sender, RoutedEventArgs e) => Model?.ShiftLineNumbersForward().HandleFaulted(LogAspect.View);

    private void HandleShiftPagesBackClick(object sender, RoutedEventArgs e) => Model?.ShiftPageNumbersBackward().HandleFaulted(LogAspect.View);

    private void HandleShiftPagesForwardClick(object sender, RoutedEventArgs e) => Model?.ShiftPageNumbersForward().HandleFaulted(LogAspect.View);

    private void HandleRenumberClick(object sender, RoutedEventArgs e) => Model?.RenumberPages().HandleFaulted(LogAspect.View);
}

/// <summary>
/// Defines base class for all <see cref="EditTranscriptTextView"/> types.
/// </summary>
public abstract class EditTranscriptTextViewBase : DialogViewBase<IEditTranscriptTextViewModel>
{
    /// <summary>
    /// Initializes a new instance of the <see cref="EditTranscriptTextViewBase"/> class.
    /// </summary>
    protected EditTranscriptTextViewBase()
    {
    }
}
