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
   }

   public abstract class FeedbackViewBase : DialogViewBase<IFeedbackViewModel>
   {
      protected FeedbackViewBase()
      {
      }
   }
}
