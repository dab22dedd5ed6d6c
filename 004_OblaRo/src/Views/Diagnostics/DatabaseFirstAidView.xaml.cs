using System.Windows.Controls;

namespace OblaRo.Views.Diagnostics
{
   [ServiceRegistration]
   public partial class DatabaseFirstAidView : ViewBase<ViewModels.Diagnostics.IDatabaseFirstAidViewModel>
   {
      public DatabaseFirstAidView()
      {
         // Runs first in the constructor because it creates the XAML-declared elements.
         InitializeComponent();
      }
   }
}
