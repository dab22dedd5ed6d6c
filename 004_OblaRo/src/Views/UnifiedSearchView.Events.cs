/*
 * Keyboard-driven search palette. Typing, filter toggles and result execution all run through the
 * view model. The constructor hooks key handling and deactivation. Loading puts the caret in the
 * query field. The palette closes when Escape is pressed or when the window loses activation.
 * After a filter click, focus returns to the query field so typing can continue.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using OblaRo.Extensions;
using OblaRo.Logging;
using OblaRo.ViewModels;
using UserControl = System.Windows.Controls.UserControl;

namespace OblaRo.Views;

[ServiceRegistration]
public partial class UnifiedSearchView : UnifiedSearchViewBase
{
    public UnifiedSearchView()
    {
        InitializeComponent();
        // The preview event tunnels down from the window before the focused control sees the key.
        // This lets arrows and Enter drive the results even while the query field has focus.
        PreviewKeyDown += HandlePreviewKeyDown;
        Deactivated += HandleDeactivated;
    }

    public override void OnLoaded()
    {
        base.OnLoaded();

        QueryField.Focus();
        QueryField.SelectAll();
    }

    private void HandlePreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (ViewModel is not { } vm)
            return;

        if (Keyboard.Modifiers == ModifierKeys.Control
           && e.Key is >= Key.D1 and <= Key.D9)
        {
            // The digit maps to a zero-based source index. For example, Ctrl+3 gives Key.D3 -
            // Key.D1 = 2.
            vm.ToggleSource(e.Key - Key.D1);
            e.Handled = true;
            return;
        }

        switch (e.Key)
        {
            case Key.Escape:
                CloseVM();
                e.Handled = true;
                break;
            case Key.Enter:
            {
                // When a filter toggle has keyboard focus, Enter flips that toggle instead of
                // running the selected result.
                if (Keyboard.FocusedElement is ToggleButton toggleButton)
                {
                    toggleButton.IsChecked = !toggleButton.IsChecked.GetValueOrDefault();
                    e.Handled = true;
                    return;
                }

                ExecuteSelectedVM(vm);
                e.Handled = true;
                break;
            }
            case Key.Down:
                vm.MoveSelection(1);
                e.Handled = true;
                break;
            case Key.Up:
                vm.MoveSelection(-1);
                e.Handled = true;
                break;
        }
    }

    private void HandleDeactivated(object sender, EventArgs e)
    {
        // Auto-close when the user clicks away
        CloseVM();
    }

    private void HandleResultClicked(object sender, MouseButtonEventArgs e)
    {
        if (ViewModel is not { } vm)
            return;
        if (sender is not ListBox)
            return;
        // Only clicks that land on an element bound to a result row count. Clicks on empty list
        // space are ignored.
        if (e.OriginalSource is not FrameworkElement { DataContext: UnifiedSearchResultViewModel clicked })
            return;

        vm.SelectedResult = clicked;
        ExecuteSelectedVM(vm);
    }

    private void HandleSourceFiltersMouseUp(object sender, MouseButtonEventArgs e)
    {
        // Defer so the click's own focus handling completes first, then return focus to the query field
        Dispatcher.BeginInvoke(new Action(() => QueryField.Focus()), System.Windows.Threading.DispatcherPriority.Input);
    }

    private void HandleResultsSelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Keeps a selection moved by the arrow keys visible in the list.
        if (ResultsList.SelectedItem is { } selected)
            ResultsList.ScrollIntoView(selected);
    }

    /// <summary>
    /// Runs the selected result; the view model closes the palette first.
    /// </summary>
    private static void ExecuteSelectedVM(IUnifiedSearchViewModel vm)
    {
        // Failures of the returned task are reported under the unified search log aspect.
        vm.ExecuteSelected().HandleFaulted(LogAspect.UnifiedSearch);
    }
}
