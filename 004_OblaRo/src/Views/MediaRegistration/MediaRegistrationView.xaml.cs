using System.Windows;

using OblaRo;
using OblaRo.ViewModels.MediaRegistration;
using System.Windows.Controls;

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
        }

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
