using System.Windows;

using OblaRo;
using OblaRo.ViewModels.IO;

namespace OblaRo.Views.IO
{
    /// <summary>
    /// Interaction logic for ImportMediaNameBatesView.xaml
    /// </summary>
    [ServiceRegistration(CreationPolicy.Transient)]
    public partial class ImportMediaNameBatesView
        : ImportMediaNameBatesViewBase
    {
        public ImportMediaNameBatesView()
        {
            // Assigns lbl_Delimiter and attaches the Cancel and Yes handlers declared in the XAML;
            // both must exist on this type or its base.
            InitializeComponent();
        }
    }

    /// <summary>
    /// Base class for views based on <see cref="IImportMediaNameBatesViewModel"/>, provided to support
    /// discrete XAML namespaces.
    /// </summary>
    /// <remarks>
    /// Do not remove even though it is empty.
    /// </remarks>
    public abstract class ImportMediaNameBatesViewBase : DialogViewBase<IImportMediaNameBatesViewModel>
    {
        // Empty
    }
}
