using System.Windows.Controls;
using OblaRo.ViewModels.Diagnostics;

namespace OblaRo.Views.Diagnostics
{
   [ServiceRegistration]
   [DockablePresentation(Position = DockPosition.Bottom, InsertAtBeginning = true, DesiredPaneHeight = 250)]
   public partial class LogView : DockableViewBase<ILogViewModel>
   {
      public LogView()
      {
         // Docking position and the 250 pane height come from the class attribute, not from this
         // code.
         InitializeComponent();
      }
   }
}
