/*
 * Code-behind for the registration preferences page. Each "default" button resets one group of
 * settings on the view model: file extensions, storage locations, temp folder or settings file
 * path. Handlers act only when the view model is a RegistrationPreferencesViewModel. Each returned
 * task is passed to HandleFaulted with the View log aspect.
 */
using System.Windows;
using OblaRo.Extensions;
using OblaRo.Logging;
using OblaRo.ViewModels.Preferences;

namespace OblaRo.Views.Preferences;

/// <summary>
/// Interaction logic for RegistrationPreferencesView.xaml
/// </summary>
[ServiceRegistration(CreationPolicy.NonShared)]
public partial class RegistrationPreferencesView : ScrollingViewBase<IRegistrationPreferencesViewModel>
{
    #region Constructors

    public RegistrationPreferencesView()
    {
        InitializeComponent();
    }

    #endregion Constructors

    #region Event Handlers

    /// <summary>
    /// Null when the view model is another IRegistrationPreferencesViewModel implementation, and
    /// then the clicks do nothing.
    /// </summary>
    private RegistrationPreferencesViewModel? Model => ViewModel as RegistrationPreferencesViewModel;

    /// <summary>
    /// The void click handler cannot await the reset, so its task is passed to HandleFaulted.
    /// </summary>
    private void HandleFileExtensionsDefaultClick(object sender, RoutedEventArgs e) => Model?.HandleFileExtensionsDefaultClick().HandleFaulted(LogAspect.View);

    private void HandleStorageLocationsDefaultClick(object sender, RoutedEventArgs e) => Model?.HandleStorageLocationsDefaultClick().HandleFaulted(LogAspect.View);

    private void HandleTempFolderDefaultClick(object sender, RoutedEventArgs e) => Model?.HandleTempFolderDefaultClick().HandleFaulted(LogAspect.View);

    private void HandleSettingsFilePathDefaultClick(object sender, RoutedEventArgs e) => Model?.HandleSettingsFilePathDefaultClick().HandleFaulted(LogAspect.View);

    #endregion Event Handlers
}
