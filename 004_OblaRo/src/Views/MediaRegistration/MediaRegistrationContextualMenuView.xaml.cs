using System.Windows;

using OblaRo;
using OblaRo.ViewModels.MediaRegistration;

namespace OblaRo.Views.MediaRegistration
{
    /// <summary>
    /// Interaction logic for MediaRegistrationContextualMenuView.xaml
    /// </summary>
    [ServiceRegistration(CreationPolicy.Transient)]
    public partial class MediaRegistrationContextualMenuView : ContextualMenuViewBase<IMediaRegistrationContextualMenuViewModel>
    {
        public MediaRegistrationContextualMenuView()
        {
            // The XAML sets only the base's type argument and declares no content or events, so
            // nothing else is attached here.
            InitializeComponent();
        }

        private void MenuItem_Click(object sender, RoutedEventArgs e)
        {
        }
    }
}
