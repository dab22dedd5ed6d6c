using System.Windows;

using OblaRo;
using OblaRo.Extensions;
using OblaRo.Logging;
using OblaRo.ViewModels.IO;

namespace OblaRo.Views.IO
{
    /// <summary>
    /// Interaction logic for ExportView.xaml
    /// </summary>
    [ServiceRegistration(CreationPolicy.Transient)]
    public partial class ExportView
        : ExportViewBase
    {
        public ExportView()
        {
            // Attaches Cancel and Yes by handler name, so HandleCancelClick and HandleYesClick
            // must resolve on this class or its base.
            InitializeComponent();
        }

        private ExportViewModel? Model => ViewModel as ExportViewModel;

        private void HandleShowAdvancedOptionsClick(object sender, RoutedEventArgs e) => Model?.ShowAdvancedOptions();

        private void HandleHideAdvancedOptionsClick(object sender, RoutedEventArgs e) => Model?.HideAdvancedOptions();

        private void HandleBrowseForFolderClick(object sender, RoutedEventArgs e) => Model?.BrowseForFolder().HandleFaulted(LogAspect.View);
    }

    /// <summary>
    /// Base class for views based on <see cref="IExportViewModel"/>, provided to support
    /// discrete XAML namespaces.
    /// </summary>
    /// <remarks>
    /// Do not remove even though it is empty.
    /// </remarks>
    public abstract class ExportViewBase : DialogViewBase<IExportViewModel>
    {
        // Empty
    }
}
