/*
 * Feedback preview dialog with no code beyond component initialization; FeedbackPreviewViewBase
 * fixes its view model type as IFeedbackPreviewViewModel.
 */
using System.Windows.Controls;
using OblaRo.ViewModels.Diagnostics;

namespace OblaRo.Views.Diagnostics
{
   [ServiceRegistration]
   public partial class FeedbackPreviewView : FeedbackPreviewViewBase
   {
      public FeedbackPreviewView()
      {
         InitializeComponent();
      }
   }

   public abstract class FeedbackPreviewViewBase : DialogViewBase<IFeedbackPreviewViewModel>
   {
      protected FeedbackPreviewViewBase()
      {
      }
   }
}
