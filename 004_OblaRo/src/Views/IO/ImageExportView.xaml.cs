using System.Windows;

using OblaRo;
using OblaRo.Extensions;
using OblaRo.Logging;
using OblaRo.ViewModels.IO;

namespace OblaRo.Views.IO
{
    /// <summary>
    /// Interaction logic for ImageExportView.xaml
    /// </summary>
    [ServiceRegistration(CreationPolicy.Transient)]
    public partial class ImageExportView
        : ImageExportViewBase
    {
        public ImageExportView()
        {
            // Assigns the named labels and radio button; they are null before this call, so touch
            // them only afterwards.
            InitializeComponent();
        }

        private ImageExportViewModel? Model => ViewModel as ImageExportViewModel;

        private void HandleEditSelectedLabelClick(object sender, RoutedEventArgs e) => Model?.EditSelectedLabel().HandleFaulted(LogAspect.View);

        private void HandleBrowseForFolderClick(object sender, RoutedEventArgs e) => Model?.BrowseForFolder().HandleFaulted(LogAspect.View);

        private void HandleColorClick(object sender, RoutedEventArgs e) => Preferences.PreferencesColorButton.ChooseColor(sender).HandleFaulted(LogAspect.View);
    }

    /// <summary>
    /// Base class for views based on <see cref="IImageExportViewModel"/>, provided to support
    /// discrete XAML namespaces.
    /// </summary>
    /// <remarks>
    /// Do not remove even though it is empty.
    /// </remarks>
    public abstract class ImageExportViewBase : DialogViewBase<IImageExportViewModel>
    {
        // Empty
    }
}
