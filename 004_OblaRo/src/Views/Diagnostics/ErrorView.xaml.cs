/*
 * Error dialog whose two buttons send an error report or copy everything to the clipboard through
 * ErrorViewModel. ErrorViewBase ties the dialog to IErrorViewModel, and both clicks are ignored
 * when the view model is some other implementation.
 */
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

      private void HandleSendReportClick(object sender, RoutedEventArgs e)
      {
         (ViewModel as ErrorViewModel)?.SendErrorReport();
      }

      private void HandleCopyAllClick(object sender, RoutedEventArgs e)
      {
         (ViewModel as ErrorViewModel)?.CopyAllToClipboard();
      }
   }

   public abstract class ErrorViewBase : DialogViewBase<IErrorViewModel>
   {
      protected ErrorViewBase()
      {
      }
   }
}
