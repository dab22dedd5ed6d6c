using OblaRo;
using OblaRo.ViewModels.IO;

namespace OblaRo.Views.IO
{
    /// <summary>
    /// Interaction logic for ImportScriptsView.xaml
    /// </summary>
    [ServiceRegistration(CreationPolicy.Transient)]
    public partial class ImportScriptsView
        : ImportScriptsViewBase
    {
        public ImportScriptsView()
        {
            // The XAML holds only the Cancel and Yes buttons, so this call just builds them and
            // attaches their handlers.
            InitializeComponent();
        }
    }

    /// <summary>
    /// Base class for views based on <see cref="IImportScriptsViewModel"/>, provided to support
    /// discrete XAML namespaces.
    /// </summary>
    /// <remarks>
    /// Do not remove even though it is empty.
    /// </remarks>
    public abstract class ImportScriptsViewBase : DialogViewBase<IImportScriptsViewModel>
    {
        // Empty
    }
}
