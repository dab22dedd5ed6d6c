using System.Windows;
using System.Windows.Controls;
using OblaRo.ViewModels.Diagnostics;

namespace OblaRo.Views.Diagnostics
{
   [ServiceRegistration]
   public partial class ErrorView : ErrorViewBase
   {
      public ErrorView()
      {
         InitializeComponent();
      }
   }

   public abstract class ErrorViewBase : DialogViewBase<IErrorViewModel>
   {
      protected ErrorViewBase()
      {
      }
   }
}
