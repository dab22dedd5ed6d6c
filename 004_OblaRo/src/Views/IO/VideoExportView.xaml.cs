/*
 * Video export dialog that wires the Manage Profiles and Browse buttons to VideoExportViewModel;
 * VideoExportViewBase fixes the view model type as IVideoExportViewModel.
 */
using System.Windows;
using System.Windows.Controls;
using OblaRo.Extensions;
using OblaRo.Logging;
using OblaRo.ViewModels.IO;

namespace OblaRo.Views.IO
{
   [ServiceRegistration]
   public partial class VideoExportView : VideoExportViewBase
   {
      public VideoExportView()
      {
         InitializeComponent();
      }

      /// <summary>
      /// Cast on each access; it is null for any other IVideoExportViewModel, which turns both
      /// clicks into no-ops.
      /// </summary>
      private VideoExportViewModel? Model => ViewModel as VideoExportViewModel;

      private void HandleManageProfilesClick(object sender, RoutedEventArgs e) => Model?.ManageProfiles().HandleFaulted(LogAspect.View);

      private void HandleBrowseForFolderClick(object sender, RoutedEventArgs e) => Model?.BrowseForFolder().HandleFaulted(LogAspect.View);
   }

   public abstract class VideoExportViewBase : DialogViewBase<IVideoExportViewModel>
   {
      protected VideoExportViewBase()
      {
      }
   }
}
