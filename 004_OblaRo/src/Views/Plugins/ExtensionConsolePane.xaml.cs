using System.Collections.Specialized;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using OblaRo.Plugins;
using OblaRo.ViewModels.Plugins;

namespace OblaRo.Views.Plugins;

/// <summary>
/// Code-behind for the extension console. The input is a plain TextBox with a code-completion drop-down
/// positioned at the caret.
/// </summary>
public partial class ExtensionConsolePane : UserControl
{
    private PluginCompletions? _activeCompletions;
    // Set when a typed "." should open the list, cleared once the resulting text change has been handled.
    private bool _openCompletionAfterChange;

    public ExtensionConsolePane()
    {
        InitializeComponent();
        ((INotifyCollectionChanged)OutputItems.Items).CollectionChanged += HandleOutputChanged;
        InputBox.PreviewKeyDown += HandleInputKeyDown;
        InputBox.PreviewTextInput += HandleInputTextInput;
        InputBox.TextChanged += HandleInputTextChanged;
        InputBox.LostKeyboardFocus += (_, _) => CloseCompletion();
    }

    private IExtensionConsoleViewModel? Model => DataContext as IExtensionConsoleViewModel;

    private void HandleResetSessionClick(object sender, RoutedEventArgs e) => Model?.ResetSession();

    private void HandleClearOutputClick(object sender, RoutedEventArgs e) => Model?.ClearOutput();

    private void HandleOutputChanged(object? sender, NotifyCollectionChangedEventArgs e)
    {
        // New output scrolls itself into view.
        if (e.Action == NotifyCollectionChangedAction.Add)
            OutputScroll.ScrollToEnd();
    }

    /// <summary>
    /// With the list open, Up and Down move through it, Enter or Tab inserts the pick and Escape
    /// closes it. Otherwise Enter evaluates the input, Up and Down walk the history, Ctrl+Space
    /// opens the list and Escape clears the input.
    /// </summary>
    private void HandleInputKeyDown(object sender, KeyEventArgs e)
    {
        if (CompletionPopup.IsOpen)
        {
            switch (e.Key)
            {
                case Key.Up: MoveSelection(-1); e.Handled = true; return;
                case Key.Down: MoveSelection(1); e.Handled = true; return;
                case Key.Enter or Key.Tab: InsertSelectedCompletion(); e.Handled = true; return;
                case Key.Escape: CloseCompletion(); e.Handled = true; return;
            }
        }

        if (Model is not { } model) return;
        switch (e.Key)
        {
            case Key.Enter when Keyboard.Modifiers == ModifierKeys.None:
                e.Handled = true;
                _ = model.Evaluate();
                break;
            case Key.Up:
                e.Handled = true;
                model.HistoryPrevious();
                InputBox.CaretIndex = InputBox.Text.Length;
                break;
            case Key.Down:
                e.Handled = true;
                model.HistoryNext();
                InputBox.CaretIndex = InputBox.Text.Length;
                break;
            case Key.Space when Keyboard.Modifiers == ModifierKeys.Control:
                e.Handled = true;
                ShowCompletion();
                break;
            case Key.Escape:
                e.Handled = true;
                model.Input = string.Empty;
                break;
        }
    }

    private void HandleInputTextInput(object sender, TextCompositionEventArgs e)
    {
        if (e.Text.Length == 0) return;
        char typed = e.Text[0];
        // A non-identifier character commits the pick rather than being rejected by the list: typing "." both accepts the
        // method name and starts its argument list.
        bool commits = CompletionPopup.IsOpen && !char.IsLetterOrDigit(typed) && typed is not ('$' or '_');
        if (commits) InsertSelectedCompletion();
        // A typed "." opens the list once the text has changed; the identifier after it decides what's offered.
        if (typed == '.') _openCompletionAfterChange = true;
    }

    private void HandleInputTextChanged(object sender, TextChangedEventArgs e)
    {
        // The flag is cleared before ShowCompletion runs, so a text change caused by that call
        // doesn't open the list a second time.
        if (_openCompletionAfterChange)
        {
            _openCompletionAfterChange = false;
            ShowCompletion();
            return;
        }
        // While the list is open, further typing refines it, and it closes once nothing matches.
        if (CompletionPopup.IsOpen) ShowCompletion();
    }

    private void HandleCompletionListClick(object sender, MouseButtonEventArgs e)
    {
        InsertSelectedCompletion();
        InputBox.Focus();
    }

    private void ShowCompletion()
    {
        if (Model is not { } model) return;
        var caret = InputBox.CaretIndex;
        var completions = model.GetCompletions(InputBox.Text[..caret]);
        if (completions.Items.Count == 0) { CloseCompletion(); return; }
        _activeCompletions = completions;
        CompletionList.ItemsSource = completions.Items.Select(i => new CompletionChoice(i)).ToList();
        CompletionList.SelectedIndex = 0;
        CompletionList.ScrollIntoView(CompletionList.SelectedItem);
        PositionPopupAtCaret(caret);
        CompletionPopup.IsOpen = true;
    }

    private void PositionPopupAtCaret(int caret)
    {
        var rect = InputBox.GetRectFromCharacterIndex(caret);
        // When the character rectangle is unavailable, the list is placed at the left edge just
        // below the box.
        if (rect.IsEmpty)
        { CompletionPopup.HorizontalOffset = 0; CompletionPopup.VerticalOffset = InputBox.ActualHeight; return; }
        CompletionPopup.HorizontalOffset = rect.X;
        CompletionPopup.VerticalOffset = rect.Bottom;
    }

    private void MoveSelection(int delta)
    {
        int count = CompletionList.Items.Count;
        if (count == 0) return;
        CompletionList.SelectedIndex = (CompletionList.SelectedIndex + delta + count) % count;
        CompletionList.ScrollIntoView(CompletionList.SelectedItem);
    }

    private void InsertSelectedCompletion()
    {
        if (_activeCompletions is not { } completions || CompletionList.SelectedItem is not CompletionChoice choice)
        { CloseCompletion(); return; }
        // Closing before the edit means the TextChanged raised by setting SelectedText finds the
        // popup shut and doesn't reopen it.
        CloseCompletion();
        // Replace the identifier fragment already typed, so "C.Co" + Down + Enter gives "C.Company" rather than "C.CoCompany".
        var caret = InputBox.CaretIndex;
        int start = caret - completions.Partial.Length;
        InputBox.Select(start, completions.Partial.Length);
        InputBox.SelectedText = choice.Item.Text;
        // The caret is placed after the inserted text explicitly, not left wherever the selection
        // replacement puts it.
        InputBox.CaretIndex = start + choice.Item.Text.Length;
    }

    private void CloseCompletion()
    {
        CompletionPopup.IsOpen = false;
        _activeCompletions = null;
    }
}
