/*
 * Log pane, docked at the bottom, that turns toolbar clicks into view model calls. The level
 * filter toggles go through ILogViewModel, while copying, showing and clearing need the concrete
 * LogViewModel and are skipped for any other implementation.
 */
using System.Windows;
using System.Windows.Controls;
using OblaRo.Logging;
using OblaRo.ViewModels.Diagnostics;

namespace OblaRo.Views.Diagnostics
{
   [ServiceRegistration]
   [DockablePresentation(Position = DockPosition.Bottom, InsertAtBeginning = true, DesiredPaneHeight = 250)]
   public partial class LogView : DockableViewBase<ILogViewModel>
   {
      public LogView()
      {
         InitializeComponent();
      }

      // The filters' visibility has no public setter: a click toggles it through the view model.
      private void HandleDiagnosticFilterClick(object sender, RoutedEventArgs e) => ViewModel?.ToggleFilter(LogLevel.Diagnostic);

      private void HandleWarningFilterClick(object sender, RoutedEventArgs e) => ViewModel?.ToggleFilter(LogLevel.Warning);

      private void HandleErrorFilterClick(object sender, RoutedEventArgs e) => ViewModel?.ToggleFilter(LogLevel.Error);

      /// <summary>
      /// The list's selection is not bound, so the view model is given it before it copies.
      /// </summary>
      private void HandleCopyClick(object sender, RoutedEventArgs e)
      {
         // Without a LogViewModel there is no SelectedMessages to fill, so the copy is abandoned.
         if (ViewModel is not LogViewModel vm)
            return;
         // Each selected item is cast to LogMessage and copied into an array, so later changes to
         // the list's selection do not alter what was handed over; an empty selection hands over
         // an empty array.
         vm.SelectedMessages.SetItems(MessageList.SelectedItems.Cast<LogMessage>().ToArray());
         vm.CopyMessage();
      }

      private void HandleShowAllClick(object sender, RoutedEventArgs e) => (ViewModel as LogViewModel)?.ShowAll();

      private void HandleShowErrorsClick(object sender, RoutedEventArgs e) => (ViewModel as LogViewModel)?.ShowErrors();

      private void HandleCopyAllClick(object sender, RoutedEventArgs e)
      {
         (ViewModel as LogViewModel)?.CopyAllMessages();
      }

      private void HandleClearClick(object sender, RoutedEventArgs e)
      {
         (ViewModel as LogViewModel)?.ClearMessages();
      }
   }
}
