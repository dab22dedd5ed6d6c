using System.Windows.Controls;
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
   }

   /// <summary>
   /// Binds the dialog to IMediaFileExportViewModel and adds no behaviour of its own.
   /// </summary>
   public abstract class MediaFileExportViewBase : DialogViewBase<IMediaFileExportViewModel>
   {
      protected MediaFileExportViewBase()
      {
      }
   }
}
