/*
 * Connects the first-aid panel's Browse and Run buttons to DatabaseFirstAidViewModel; when the
 * view model is not of that concrete type, Model is null and the clicks do nothing, and the
 * returned tasks go to HandleFaulted instead of being awaited.
 */
using System.Windows;
using System.Windows.Controls;
using OblaRo.Extensions;
using OblaRo.Logging;
using OblaRo.ViewModels.Diagnostics;

namespace OblaRo.Views.Diagnostics
{
   [ServiceRegistration]
   public partial class DatabaseFirstAidView : ViewBase<ViewModels.Diagnostics.IDatabaseFirstAidViewModel>
   {
      public DatabaseFirstAidView()
      {
         InitializeComponent();
      }

      private DatabaseFirstAidViewModel? Model => ViewModel as DatabaseFirstAidViewModel;

      private void HandleBrowseClick(object sender, RoutedEventArgs e) => Model?.BrowseForDatabase().HandleFaulted(LogAspect.View);

      private void HandleRunClick(object sender, RoutedEventArgs e) => Model?.RunFirstAid().HandleFaulted(LogAspect.View);
   }
}
