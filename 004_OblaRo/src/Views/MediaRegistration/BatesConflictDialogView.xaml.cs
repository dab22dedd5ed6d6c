using System.Windows;

using OblaRo;
using OblaRo.ViewModels.MediaRegistration;

namespace OblaRo.Views.MediaRegistration
{
    /// <summary>
    /// Interaction logic for BatesConflictDialogView.xaml
    /// </summary>
    [ServiceRegistration(CreationPolicy.Transient)]
    public partial class BatesConflictDialogView : BatesConflictDialogViewBase
    {
        public BatesConflictDialogView()
        {
            // Builds the tree from XAML, attaches the Yes and Cancel Click handlers and assigns
            // the named warning icons, which stay null until this call.
            InitializeComponent();
        }
    }

    /// <summary>
    /// Base class for views based on <see cref="IBatesConflictDialogViewModel"/>, provided to support
    /// discrete XAML namespaces.
    /// </summary>
    /// <remarks>
    /// Do not remove even though it is empty.
    /// </remarks>
    public abstract class BatesConflictDialogViewBase : DialogViewBase<IBatesConflictDialogViewModel>
    {
        // Empty
    }
}
