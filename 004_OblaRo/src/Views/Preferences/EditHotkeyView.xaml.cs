/*
 * Turns a key press in this dialog into the view model's hotkey, with buttons to clear or reset
 * it. The preview key-down handler builds the hotkey through the shared command manager and logs
 * any exception instead of letting it leave the handler.
 */
using System;
using System.Windows;
using OblaRo.Commands;
using OblaRo.Logging;
using OblaRo.ViewModels.Preferences;

namespace OblaRo.Views.Preferences
{
    [ServiceRegistration]
    public partial class EditHotkeyView : DialogViewBase<IEditHotkeyViewModel>
    {
        public EditHotkeyView()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Clear runs only when the view model is the concrete EditHotkeyViewModel; other
        /// implementations ignore the click.
        /// </summary>
        private void HandleClearClick(object sender, RoutedEventArgs e) => (ViewModel as EditHotkeyViewModel)?.Clear();

        private void HandleResetClick(object sender, RoutedEventArgs e) => ViewModel?.Reset();

        private void HandlePreviewKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            try
            {
                if (!(ViewModel is { } viewModel))
                {
                    return;
                }

                // Keys that fail the check stay unhandled and reach other handlers.
                if (viewModel == default || !WpfKeyHelper.IsValidHotkey(e))
                {
                    return;
                }

                if (WpfCommandManager.Instance is { } manager)
                {
                    viewModel.Hotkey = manager.CreateHotkey(e);
                    // The key is consumed only after a hotkey was assigned; with no manager
                    // instance it continues normally.
                    e.Handled = true;
                }
            }
            catch (Exception exception)
            {
                Log.Handle(exception, LogAspect.Exceptional);
            }
        }
    }
}
