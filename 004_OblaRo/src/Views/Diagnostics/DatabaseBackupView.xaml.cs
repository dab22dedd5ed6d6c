using System.Windows.Controls;

namespace OblaRo.Views.Diagnostics
{
   [ServiceRegistration]
   public partial class DatabaseBackupView : ViewBase<ViewModels.Diagnostics.IDatabaseBackupViewModel>
   {
      public DatabaseBackupView()
      {
         // Creates the elements declared in this view's XAML, which are null until it runs.
         InitializeComponent();
      }
   }
}
