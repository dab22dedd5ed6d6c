/*
 * Handles a media-tab search bar template. Each handler finds the IMediaTabViewModel through the
 * sender's templated parent before acting. Focus drives visibility: gaining focus shows the bar,
 * and losing it hides the bar unless focus stayed inside SearchContainer or a search or filter is
 * active. The tab and clear-filter buttons refocus the SearchMediaBarField text box.
 */
using System.Diagnostics.CodeAnalysis;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using OblaRo.Extensions;
using OblaRo.ViewModels.MediaTrees;

namespace OblaRo.Themes.Wpf.Skyrocket.Components;

public partial class MediaBar : ResourceDictionary
{
    /// <summary>
    /// Overload for handlers that need only the view model and discard the templated parent.
    /// </summary>
    private static bool TryGetViewModel(object sender, [NotNullWhen(true)] out IMediaTabViewModel? vm)
        => TryGetViewModel(sender, out vm, out _);

    /// <summary>
    /// Succeeds only when the sender's templated parent is a FrameworkElement whose data context is
    /// an IMediaTabViewModel. On failure both outputs are null, as NotNullWhen tells callers.
    /// </summary>
    private static bool TryGetViewModel(
        object sender,
        [NotNullWhen(true)] out IMediaTabViewModel? vm,
        [NotNullWhen(true)] out FrameworkElement? templatedParent)
    {
        if (sender is FrameworkElement fe &&
            fe.TemplatedParent is FrameworkElement templated &&
            templated.DataContext is IMediaTabViewModel m)
        {
            vm = m;
            templatedParent = templated;
            return true;
        }

        templatedParent = default;
        vm = default;
        return false;
    }

    private void HandleSearchPreviewKeyDown(object sender, KeyEventArgs e)
    {
        if ((e.Key == Key.Enter || e.Key == Key.Enter) && TryGetViewModel(sender, out var vm))
        {
            // The task goes to HandleFaulted rather than being awaited, so focus moves to the
            // platform view at once. A platform view that isn't a FrameworkElement keeps focus
            // unchanged.
            vm.ShowFirstSearchResult().HandleFaulted();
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
            // Prevents LostFocus while transferring to a child element
            if (e is KeyboardFocusChangedEventArgs k &&
                k.NewFocus is FrameworkElement newFocus)
            {
                // If the newly focused element has a Grid ancestor named SearchContainer, focus
                // stayed inside the search area and the bar remains shown.
                var ancestorGrid = newFocus.FindVisualAncestor<Grid>(g => g.Name == "SearchContainer");
                if (ancestorGrid is not null)
                {
                    // Focus moved to element within the container
                    return;
                }
            }

            // With a search or filter active, the bar stays visible after losing focus.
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
            // If no text box with that name exists under the templated parent, the click changes
            // nothing.
            if (templatedParent.TryFindVisualChild<TextBox>(c => c.Name == "SearchMediaBarField", out var tb))
            {
                tb.Focus();
            }
        }
    }

    private void HandleShowResultsAllTabClick(object sender, RoutedEventArgs e)
    {
        if (TryGetViewModel(sender, out var vm, out var templatedParent))
        {
            if (templatedParent.TryFindVisualChild<TextBox>(c => c.Name == "SearchMediaBarField", out var tb))
            {
                tb.Focus();
            }
        }
    }

    private void HandleClearLocalSearchFilterClick(object sender, RoutedEventArgs e)
    {
        if (TryGetViewModel(sender, out var vm, out var templatedParent))
        {
            // Clears the filter before refocusing the search box, so typing can resume straight
            // away.
            vm.ClearLocalSearchFilter();

            if (templatedParent.TryFindVisualChild<TextBox>(c => c.Name == "SearchMediaBarField", out var tb))
            {
                tb.Focus();
            }
        }
    }

    private void HandleClearSearchClick(object sender, RoutedEventArgs e)
    {
        if (TryGetViewModel(sender, out var vm))
        {
            vm.ClearSearch().HandleFaulted();
        }
    }
}
