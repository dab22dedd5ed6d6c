/*
 * Code-behind for the media bar's search field and its tab and clear buttons, whose senders sit
 * inside a control template. Every handler resolves the IMediaTabViewModel through TryGetViewModel
 * and does nothing when that lookup fails. Focus drives the search bar's visibility: gaining focus
 * shows it, and losing focus hides it unless focus stays in the search container or a search or
 * filter is active. The tab and local-clear buttons send focus back to the field named
 * SearchMediaBarField.
 */
using OblaRo.Extensions;
using OblaRo.Logging;
using OblaRo.ViewModels.MediaTrees;
using System.Diagnostics.CodeAnalysis;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;


namespace OblaRo.Themes.Wpf.Onyx.Components;

/// <summary>
/// OblaRo.
/// </summary>
public partial class MediaBar : ResourceDictionary
{

    /// <summary>
    /// Constructor.
    /// </summary>
    public MediaBar() : base()
    {
    }

    /// <summary>
    /// Reads the DataContext of the templated parent, not of the sender. It succeeds only for
    /// elements built from a template whose owner is bound to a media tab view model.
    /// </summary>
    private static bool TryGetViewModel(object sender, 
        [NotNullWhen(true)] out IMediaTabViewModel? vm,
        [NotNullWhen(true)] out FrameworkElement? templatedParent)
    {
        if (sender is FrameworkElement el
            && el.TemplatedParent is FrameworkElement tp
            && tp.DataContext is IMediaTabViewModel mediaTabVm)
        {
            vm = mediaTabVm;
            templatedParent = tp;
            return true;
        }

        templatedParent = default;
        vm = default;
        return false;
    }

    private static bool TryGetViewModel(object sender, [NotNullWhen(true)] out IMediaTabViewModel? vm)
    {
        return TryGetViewModel(sender, out vm, out _);
    }

    private void HandleSearchPreviewKeyDown(object sender, KeyEventArgs e)
    {
        if ((e.Key == Key.Return || e.Key == Key.Enter)
            && TryGetViewModel(sender, out var vm))
        {
            // The call is started without awaiting, and its faults go to HandleFaulted under the
            // UI log aspect. Focus then leaves the search field for the tab's view.
            vm.ShowFirstSearchResult().HandleFaulted(LogAspect.UI);
            (vm.PlatformView as FrameworkElement)?.Focus();
            e.Handled = true;
        }
    }

    private void SearchMediaBarField_GotFocus(object sender, RoutedEventArgs e)
    {
        if (TryGetViewModel(sender, out var vm))
        {
            vm.IsSearchBarVisible = true;
        }
    }

    private void SearchMediaBar_LostFocus(object sender, RoutedEventArgs e)
    {
        if (TryGetViewModel(sender, out var vm))
        {


            // Only keyboard focus-change args carry the new focus target. For other args the
            // container check is skipped and the search state alone decides.
            if (e is KeyboardFocusChangedEventArgs focusEvent
                && focusEvent.NewFocus is FrameworkElement newFocus)
            {
                if (newFocus.FindVisualAncestor<Grid>(g => g.Name == "SearchContainer") is not null)
                {
                    return;
                }

            }

            if (!vm.IsSearchingOrFiltered)
            {
                vm.IsSearchBarVisible = false;
            }
        }
    }

    private void HandleShowResultsLocalTabClick(object sender, RoutedEventArgs e)
    {
        if (TryGetViewModel(sender, out var vm, out var templatedParent))
        {

            // The view model is not used here. The click only refocuses the search field, which is
            // found by name among the templated parent's visual descendants.
            if (templatedParent.TryFindVisualChild<TextBox>(c => c.Name == "SearchMediaBarField", out var child))
            {
                child.Focus();
            }
        }
    }

    private void HandleShowResultsAllTabClick(object sender, RoutedEventArgs e)
    {
        if (TryGetViewModel(sender, out var vm, out var templatedParent))
        {
            if (templatedParent.TryFindVisualChild<TextBox>(c => c.Name == "SearchMediaBarField", out var child))
            {
                child.Focus();
            }
        }
    }

    private void HandleClearLocalSearchFilterClick(object sender, RoutedEventArgs e)
    {
        if (TryGetViewModel(sender, out var vm, out var templatedParent))
        {
            vm.ClearLocalSearchFilter();

            if (templatedParent.TryFindVisualChild<TextBox>(c => c.Name == "SearchMediaBarField", out var child))
            {
                child.Focus();
            }
        }

    }

    private void HandleClearSearchClick(object sender, RoutedEventArgs e)
    {
        if (TryGetViewModel(sender, out var vm))
        {
            vm.ClearSearch().HandleFaulted(LogAspect.UI);
        }
    }
}
