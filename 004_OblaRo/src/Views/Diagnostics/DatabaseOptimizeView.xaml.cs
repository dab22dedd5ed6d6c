using System.Windows.Controls;

namespace OblaRo.Views.Diagnostics
{
   [ServiceRegistration]
   public partial class DatabaseOptimizeView : ViewBase<ViewModels.Diagnostics.IDatabaseOptimizeViewModel>
   {
      public DatabaseOptimizeView()
      {
         InitializeComponent();
      }
   }
}
