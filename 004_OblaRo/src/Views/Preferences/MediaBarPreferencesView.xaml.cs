/*
 * Code-behind for the media bar preferences page. Each "default" button calls the matching reset
 * on the view model, but only when the view model is a MediaBarPreferencesViewModel. Each returned
 * task is passed to HandleFaulted with the View log aspect.
 */
using System.Windows;
using System.Windows.Controls;
using OblaRo.Extensions;
using OblaRo.Logging;
using OblaRo.ViewModels.Preferences;

namespace OblaRo.Views.Preferences;

[ServiceRegistration(CreationPolicy.NonShared)]
public partial class MediaBarPreferencesView : ScrollingViewBase<IMediaBarPreferencesViewModel>
{
    #region Constructors

    public MediaBarPreferencesView()
    {
        InitializeComponent();
    }

    #endregion Constructors

    #region Event Handlers

    /// <summary>
    /// Null when the view model is some other IMediaBarPreferencesViewModel implementation, and
    /// then every handler does nothing.
    /// </summary>
    private MediaBarPreferencesViewModel? Model => ViewModel as MediaBarPreferencesViewModel;

    /// <summary>
    /// The click handler is void, so the reset task is not awaited. It is passed to HandleFaulted
    /// instead.
    /// </summary>
    private void HandleNavigationAndSearchDefaultClick(object sender, RoutedEventArgs e) => Model?.HandleNavigationAndSearchDefaultClick().HandleFaulted(LogAspect.View);

    private void HandleMediaScriptsDefaultClick(object sender, RoutedEventArgs e) => Model?.HandleMediaScriptsDefaultClick().HandleFaulted(LogAspect.View);

    private void HandleNotebooksDefaultClick(object sender, RoutedEventArgs e) => Model?.HandleNotebooksDefaultClick().HandleFaulted(LogAspect.View);

    private void HandleDocumentsDefaultClick(object sender, RoutedEventArgs e) => Model?.HandleDocumentsDefaultClick().HandleFaulted(LogAspect.View);

    #endregion Event Handlers
}
