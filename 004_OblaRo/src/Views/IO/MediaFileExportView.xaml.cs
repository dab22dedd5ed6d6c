/*
 * Media export dialog whose one handler lets the user browse for a target folder. Because the view
 * model is cast to ExportViewModelBase, the handler works for any view model that derives from it,
 * and the returned task goes to HandleFaulted without being awaited.
 */
using System.Windows;
using System.Windows.Controls;
using OblaRo.Extensions;
using OblaRo.Logging;
using OblaRo.ViewModels.IO;

namespace OblaRo.Views.IO
{
   [ServiceRegistration]
   public partial class MediaFileExportView : MediaFileExportViewBase
   {
      public MediaFileExportView()
      {
         InitializeComponent();
      }

      private void HandleBrowseForFolderClick(object sender, RoutedEventArgs e)
         => (ViewModel as ExportViewModelBase)?.BrowseForFolder().HandleFaulted(LogAspect.View);
   }

   public abstract class MediaFileExportViewBase : DialogViewBase<IMediaFileExportViewModel>
   {
      protected MediaFileExportViewBase()
      {
      }
   }
}
