/*
 * Code-behind that turns each section's default button into a call on a preferences view model
 * looked up from the DataContext at click time. Most buttons go to the registration view model,
 * but the documents button goes to the media-bar view model. Each returned result is handed to
 * HandleFaulted under LogAspect.View instead of being awaited.
 */
using System.Windows;
using System.Windows.Controls;
using OblaRo.Extensions;
using OblaRo.Logging;
using OblaRo.ViewModels.Preferences;

namespace OblaRo.Views.Preferences;

public partial class FilesAndMediaPreferencesPane : UserControl
{
    public FilesAndMediaPreferencesPane()
    {
        // Loads the named labels for files, media, temporary files and the preferences file.
        InitializeComponent();
    }

    /// <summary>
    /// Read again on every click, so it follows DataContext changes. It is null when the
    /// DataContext isn't a PreferencesViewModel or its RegistrationModel has another type, and the
    /// click then does nothing.
    /// </summary>
    private RegistrationPreferencesViewModel? Model => (DataContext as PreferencesViewModel)?.RegistrationModel as RegistrationPreferencesViewModel;

    private void HandleFileExtensionsDefaultClick(object sender, RoutedEventArgs e) => Model?.HandleFileExtensionsDefaultClick().HandleFaulted(LogAspect.View);

    /// <summary>
    /// Documents defaults live on the media-bar view model, so this handler does not use Model.
    /// </summary>
    private void HandleDocumentsDefaultClick(object sender, RoutedEventArgs e)
        => ((DataContext as PreferencesViewModel)?.MediaBarModel as MediaBarPreferencesViewModel)?.HandleDocumentsDefaultClick().HandleFaulted(LogAspect.View);

    private void HandleTempFolderDefaultClick(object sender, RoutedEventArgs e) => Model?.HandleTempFolderDefaultClick().HandleFaulted(LogAspect.View);

    private void HandleSettingsFilePathDefaultClick(object sender, RoutedEventArgs e) => Model?.HandleSettingsFilePathDefaultClick().HandleFaulted(LogAspect.View);

    private void HandleStorageLocationsDefaultClick(object sender, RoutedEventArgs e) => Model?.HandleStorageLocationsDefaultClick().HandleFaulted(LogAspect.View);
}
