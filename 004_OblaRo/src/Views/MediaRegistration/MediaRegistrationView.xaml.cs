using System.Windows;

using OblaRo;
using OblaRo.ViewModels.MediaRegistration;
using System.Windows.Controls;
using System.Windows.Data;

namespace OblaRo.Views.MediaRegistration
{
    /// <summary>
    /// Interaction logic for MediaRegistrationView.xaml
    /// </summary>
    [ServiceRegistration(CreationPolicy.Transient)]
    public partial class MediaRegistrationView : MediaRegistrationViewBase
    {
        public MediaRegistrationView()
        {
            InitializeComponent();
            // As the media tree binds its menu: the menu is outside the visual tree and reaches the dialog's
            // ContextualMenuModel through PlacementTarget.
            CandidateList.ContextMenu = new MediaRegistrationContextualMenuView();
            BindingOperations.SetBinding(CandidateList.ContextMenu, DataContextProperty, new Binding("PlacementTarget.DataContext.ContextualMenuModel") { RelativeSource = RelativeSource.Self });
        }

        /// <summary>The menu acts on the candidates selected in the list.</summary>
        private void HandleCandidateListSelectionChanged(object sender, SelectionChangedEventArgs e)
            => ViewModel?.SelectedRegistrationCandidates.SetItems(CandidateList.SelectedItems.OfType<OblaRo.Models.MediaRegistration>().ToList());

        /// <summary>
        /// Disabling the container disables the Yes button inside it, so the grid cannot be
        /// confirmed while a cell edit is open.
        /// </summary>
        private void DataGrid_BeginningEdit(object sender, DataGridBeginningEditEventArgs e)
        {
            YesButtonContainer.IsEnabled = false;
        }

        /// <summary>
        /// This fires whether the edit is committed or cancelled, so Yes is enabled again either
        /// way.
        /// </summary>
        private void DataGrid_CellEditEnding(object sender, DataGridCellEditEndingEventArgs e)
        {
            YesButtonContainer.IsEnabled = true;
        }
    }

    /// <summary>
    /// Base class for views based on <see cref="IMediaRegistrationViewModel"/>, provided to support
    /// discrete XAML namespaces.
    /// </summary>
    /// <remarks>
    /// Do not remove even though it is empty.
    /// </remarks>
    public abstract class MediaRegistrationViewBase : DialogViewBase<IMediaRegistrationViewModel>
    {
        // Empty
    }

}
