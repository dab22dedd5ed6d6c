using System.Windows;

using OblaRo;
using OblaRo.ViewModels.IO;

namespace OblaRo.Views.IO
{
    /// <summary>
    /// Interaction logic for ImportExportSettingsView.xaml
    /// </summary>
    [ServiceRegistration(CreationPolicy.Transient)]
    public partial class ImportExportSettingsView
        : ImportExportSettingsViewBase
    {
        public ImportExportSettingsView()
        {
            // Wires the Cancel and Yes Click events named in the XAML; renaming either handler
            // breaks the markup build.
            InitializeComponent();
        }
    }

    /// <summary>
    /// Base class for views based on <see cref="IImportExportSettingsViewModel"/>, provided to support
    /// discrete XAML namespaces.
    /// </summary>
    /// <remarks>
    /// Do not remove even though it is empty.
    /// </remarks>
    public abstract class ImportExportSettingsViewBase : DialogViewBase<IImportExportSettingsViewModel>
    {
        // Empty
    }
}
