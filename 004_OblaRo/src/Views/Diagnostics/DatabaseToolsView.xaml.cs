/*
 * Hosts the database tools dialog; the view adds only component initialization, and
 * DatabaseToolsViewBase fixes the dialog's view model type as IDatabaseToolsViewModel.
 */
using System.Windows.Controls;
using OblaRo.ViewModels.Diagnostics;

namespace OblaRo.Views.Diagnostics
{
   [ServiceRegistration]
   public partial class DatabaseToolsView : DatabaseToolsViewBase
   {
      public DatabaseToolsView()
      {
         InitializeComponent();
      }
   }

   public abstract class DatabaseToolsViewBase : DialogViewBase<IDatabaseToolsViewModel>
   {
      protected DatabaseToolsViewBase()
      {
      }
   }
}
