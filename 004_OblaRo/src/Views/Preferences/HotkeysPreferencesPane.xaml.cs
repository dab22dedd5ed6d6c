/*
 * Code-behind for the hotkey lists. A double-click or Enter on a selected hotkey asks the list's
 * keyboard view model to edit it, and a reset button resets the command category named by its Tag.
 * Selecting in one list clears the selection of every other list in the pane, so only the list
 * just changed keeps one.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using OblaRo.Extensions;
using OblaRo.ViewModels.Preferences;

namespace OblaRo.Views.Preferences
{
	/// <summary>
	/// Interaction logic for HotkeysPreferencesPane.xaml
	/// </summary>
	public partial class HotkeysPreferencesPane : UserControl
	{
		public HotkeysPreferencesPane()
		{
			InitializeComponent();
		}

        /// <summary>
        /// Uses the sender's own DataContext rather than the pane's, so each list reaches the view
        /// model it is bound to.
        /// </summary>
        private static IKeyboardPreferencesViewModel? OwnerOf(object sender)
            => (sender as FrameworkElement)?.DataContext as IKeyboardPreferencesViewModel;

        /// <summary>A double-clicked hotkey opens the hotkey editor for it.</summary>
        private void HandleHotkeyDoubleClick(object sender, MouseButtonEventArgs e) {
            e.Handled = EditSelectedHotkey(sender);
        }

        /// <summary>Enter on a selected hotkey opens the hotkey editor for it.</summary>
        private void HandleHotkeyKeyDown(object sender, KeyEventArgs e) {
            if (e.Key == Key.Enter) {
                e.Handled = EditSelectedHotkey(sender);
            }
        }

        private static bool EditSelectedHotkey(object sender) {
            // Returns false, leaving the event unhandled, unless the sender is a ListBox whose
            // selection is a CommandHotkeyViewModel and that has an owner.
            if (sender is not ListBox { SelectedItem: CommandHotkeyViewModel hotkey } || OwnerOf(sender) is not { } owner) { return false; }
            // The result is discarded, so the handler returns without waiting for the edit.
            _ = owner.EditHotkey(hotkey);
            return true;
        }

        /// <summary>
        /// Tag must be a string naming a CommandCategory member, otherwise the cast or Enum.Parse
        /// throws. Only an owner of the concrete KeyboardPreferencesViewModel type is reset.
        /// </summary>
        private void HandleResetCategoryClick(object sender, RoutedEventArgs e)
            => (OwnerOf(sender) as KeyboardPreferencesViewModel)?.ResetCategory(Enum.Parse<OblaRo.Commands.CommandCategory>((string)((FrameworkElement)sender).Tag));

        private void HandleHotkeySelectionChanged(object sender, SelectionChangedEventArgs e) {
            // Clearing a selection below raises this handler again with no selected item, and this
            // return stops that from cascading.
            if (sender is not ListBox changedList || changedList.SelectedItem is null) { return; }
            // The list is built first so that selections are cleared only after the tree walk is
            // done.
            var otherLists = this.FindVisualChildren<ListBox>(l => !ReferenceEquals(l, changedList) && l.SelectedItem is not null, true)
                .ToList();
            foreach (var otherList in otherLists) {
                otherList.SelectedItem = null;
            }
        }
    }
}
