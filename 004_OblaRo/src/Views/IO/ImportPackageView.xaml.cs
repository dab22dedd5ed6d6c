using System.Windows;

using OblaRo;
using OblaRo.ViewModels.IO;

namespace OblaRo.Views.IO
{
    /// <summary>
    /// Interaction logic for ImportPackageView.xaml
    /// </summary>
    [ServiceRegistration(CreationPolicy.Transient)]
    public partial class ImportPackageView
        : ImportPackageViewBase
    {
        public ImportPackageView()
        {
            // Loads the same layout as the import/export settings dialog: one caption label plus
            // Cancel and Yes buttons.
            InitializeComponent();
        }
    }

    /// <summary>
    /// Base class for views based on <see cref="IImportPackageViewModel"/>, provided to support
    /// discrete XAML namespaces.
    /// </summary>
    /// <remarks>
    /// Do not remove even though it is empty.
    /// </remarks>
    public abstract class ImportPackageViewBase : DialogViewBase<IImportPackageViewModel>
    {
        // Empty
    }
}
