/*
 * Code-behind for a WPF dialog view bound to IPageLinePromptDialogViewModel; it selects all text
 * whenever a text field gains focus.
 */
using System.Windows.Controls;
using OblaRo.ViewModels;

namespace OblaRo.Views
{
    [ServiceRegistration]
    public partial class PageLinePromptDialogView : PageLinePromptDialogViewBase
    {
        public PageLinePromptDialogView()
        {
            InitializeComponent();
        }

        private async void Field_GotFocus(object sender, System.Windows.RoutedEventArgs e)
        {
            // Selection waits briefly so the focusing input has finished first, and
            // ConfigureAwait(true) resumes on the UI thread that SelectAll requires.
            await System.Threading.Tasks.Task.Delay(100).ConfigureAwait(true);
            (sender as TextBox)?.SelectAll();
        }
    }

    public abstract class PageLinePromptDialogViewBase : DialogViewBase<IPageLinePromptDialogViewModel>
    {
        protected PageLinePromptDialogViewBase()
        {
        }
    }
}
