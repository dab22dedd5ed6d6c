/*
 * Forwards the backup panel's button clicks to DatabaseBackupViewModel: create, check, cancel
 * check, restore, delete and show in the file system. Each handler goes through Model, so a view
 * model of any other IDatabaseBackupViewModel type turns the click into a no-op. Asynchronous
 * calls are handed to HandleFaulted with LogAspect.View instead of being awaited, so each handler
 * returns at once.
 */
using System.Windows;
using System.Windows.Controls;
using OblaRo.Extensions;
using OblaRo.Logging;
using OblaRo.ViewModels.Diagnostics;

namespace OblaRo.Views.Diagnostics
{
   [ServiceRegistration]
   public partial class DatabaseBackupView : ViewBase<ViewModels.Diagnostics.IDatabaseBackupViewModel>
   {
      public DatabaseBackupView()
      {
         InitializeComponent();
      }

      private DatabaseBackupViewModel? Model => ViewModel as DatabaseBackupViewModel;

      private void HandleCreateClick(object sender, RoutedEventArgs e) => Model?.CreateBackup().HandleFaulted(LogAspect.View);

      private void HandleCheckClick(object sender, RoutedEventArgs e) => Model?.CheckBackups().HandleFaulted(LogAspect.View);

      /// <summary>
      /// Cancelling returns nothing that can be awaited, so unlike the other handlers its call is
      /// not passed to HandleFaulted.
      /// </summary>
      private void HandleCancelCheckClick(object sender, RoutedEventArgs e) => Model?.CancelCheck();

      private void HandleRestoreClick(object sender, RoutedEventArgs e) => Model?.RestoreSelectedBackup().HandleFaulted(LogAspect.View);

      private void HandleDeleteClick(object sender, RoutedEventArgs e) => Model?.DeleteSelectedBackup().HandleFaulted(LogAspect.View);

      private void HandleShowClick(object sender, RoutedEventArgs e) => Model?.ShowSelectedBackupInFilesystem().HandleFaulted(LogAspect.View);
   }
}
