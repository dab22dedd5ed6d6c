/*
 * Docked view over IDisplaysViewModel whose code only loads its markup-defined components.
 */
using System.Windows.Controls;
using OblaRo.ViewModels.Diagnostics;

namespace OblaRo.Views.Diagnostics
{
   [ServiceRegistration]
   public partial class DisplaysView : DockableViewBase<IDisplaysViewModel>
   {
      public DisplaysView()
      {
         InitializeComponent();
      }
   }
}
