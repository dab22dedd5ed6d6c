using System.Windows;

using OblaRo;
using OblaRo.Extensions;
using OblaRo.Logging;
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
            InitializeComponent();
        }

        private IdConflictDialogViewModel? Model => ViewModel as IdConflictDialogViewModel;

        private void HandleKeepBothClick(object sender, RoutedEventArgs e) => Model?.HandleKeepBothClick().HandleFaulted(LogAspect.View);

        private void HandleReplaceClick(object sender, RoutedEventArgs e) => Model?.HandleReplaceClick().HandleFaulted(LogAspect.View);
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
