/*
 * Context menu for the media registration candidate list; each item sets IsSelected on every
 * candidate selected in the target dialog, taking the value from the item's Tag.
 */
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
            InitializeComponent();
        }

        /// <summary>
        /// The Tag goes through bool.Parse, so it must read True or False in any case, and other
        /// text throws. Without a string Tag or a view model, nothing changes.
        /// </summary>
        private void MenuItem_Click(object sender, RoutedEventArgs e)
        {
            // Include (Tag True) or Exclude (Tag False) the selected candidates.
            if (sender is FrameworkElement { Tag: string include } && ViewModel is { } menu)
                foreach (var candidate in menu.Target.SelectedRegistrationCandidates.ReadOnly)
                    candidate.IsSelected = bool.Parse(include);
        }
    }
}
