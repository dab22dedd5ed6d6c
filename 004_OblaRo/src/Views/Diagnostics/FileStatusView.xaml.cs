using System.Windows.Controls;
using OblaRo.ViewModels.Diagnostics;

namespace OblaRo.Views.Diagnostics
{
   [ServiceRegistration]
   public partial class FileStatusView : FileStatusViewBase
   {
      public FileStatusView()
      {
         InitializeComponent();
      }
   }

   public class FileStatusViewBase : DialogViewBase<IFileStatusViewModel>
   {
      public FileStatusViewBase()
      {
      }
   }
}
