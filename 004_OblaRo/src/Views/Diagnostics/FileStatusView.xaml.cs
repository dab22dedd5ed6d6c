/*
 * File status dialog with a single Save handler that calls SaveErrors on FileStatusViewModel; any
 * other IFileStatusViewModel makes the cast null, so the click does nothing.
 */
using System.Windows;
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

      private void HandleSaveClick(object sender, RoutedEventArgs e)
      {
         (ViewModel as FileStatusViewModel)?.SaveErrors();
      }
   }

   public class FileStatusViewBase : DialogViewBase<IFileStatusViewModel>
   {
      public FileStatusViewBase()
      {
      }
   }
}
