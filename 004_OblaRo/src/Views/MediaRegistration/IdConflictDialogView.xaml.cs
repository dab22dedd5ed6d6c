using System.Windows;

using OblaRo;
using OblaRo.ViewModels.MediaRegistration;

namespace OblaRo.Views.MediaRegistration
{
    /// <summary>
    /// Interaction logic for IdConflictDialogView.xaml
    /// </summary>
    [ServiceRegistration(CreationPolicy.Transient)]
    public partial class IdConflictDialogView : IdConflictDialogViewBase
    {
        public IdConflictDialogView()
        {
            // The XAML declares only a Cancel button, so this dialog offers no confirm action;
            // this call attaches that one handler.
            InitializeComponent();
        }
    }

    /// <summary>
    /// Base class for views based on <see cref="IIdConflictDialogViewModel"/>, provided to support
    /// discrete XAML namespaces.
    /// </summary>
    /// <remarks>
    /// Do not remove even though it is empty.
    /// </remarks>
    public abstract class IdConflictDialogViewBase : DialogViewBase<IIdConflictDialogViewModel>
    {
        // Empty
    }
}
