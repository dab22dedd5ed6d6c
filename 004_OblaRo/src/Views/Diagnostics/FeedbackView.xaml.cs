/*
 * Feedback dialog whose one handler asks FeedbackViewModel for a preview; FeedbackViewBase fixes
 * the view model type, and a view model that is not a FeedbackViewModel leaves the click without
 * effect.
 */
using System.Windows;
using System.Windows.Controls;
using OblaRo.ViewModels.Diagnostics;

namespace OblaRo.Views.Diagnostics
{
   [ServiceRegistration]
   public partial class FeedbackView : FeedbackViewBase
   {
      public FeedbackView()
      {
         InitializeComponent();
      }

      private void HandlePreviewClick(object sender, RoutedEventArgs e)
      {
         (ViewModel as FeedbackViewModel)?.PreviewFeedback();
      }
   }

   public abstract class FeedbackViewBase : DialogViewBase<IFeedbackViewModel>
   {
      protected FeedbackViewBase()
      {
      }
   }
}
