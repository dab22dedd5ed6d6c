using System.Windows.Controls;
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
   }

   /// <summary>
   /// Sets IVideoExportViewModel as the view-model type of the video export dialog.
   /// </summary>
   public abstract class VideoExportViewBase : DialogViewBase<IVideoExportViewModel>
   {
      protected VideoExportViewBase()
      {
      }
   }
}
