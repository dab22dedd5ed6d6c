/*
 * Connects the optimize panel's Browse and Optimize buttons to DatabaseOptimizeViewModel, reached
 * by a cast of ViewModel that yields null, and so no action, for any other view model; the
 * returned tasks are passed to HandleFaulted without being awaited.
 */
using System.Windows;
using System.Windows.Controls;
using OblaRo.Extensions;
using OblaRo.Logging;
using OblaRo.ViewModels.Diagnostics;

namespace OblaRo.Views.Diagnostics
{
   [ServiceRegistration]
   public partial class DatabaseOptimizeView : ViewBase<ViewModels.Diagnostics.IDatabaseOptimizeViewModel>
   {
      public DatabaseOptimizeView()
      {
         InitializeComponent();
      }

      private DatabaseOptimizeViewModel? Model => ViewModel as DatabaseOptimizeViewModel;

      private void HandleBrowseClick(object sender, RoutedEventArgs e) => Model?.BrowseForDatabase().HandleFaulted(LogAspect.View);

      private void HandleOptimizeClick(object sender, RoutedEventArgs e) => Model?.OptimizeDatabase().HandleFaulted(LogAspect.View);
   }
}
