/*
 * Scrolling diagnostics preferences view with one handler that restores the log file maximum size
 * default.
 */
using System.Diagnostics.CodeAnalysis;
using System.Windows;
using OblaRo.Extensions;
using OblaRo.Logging;

namespace OblaRo.Views.Preferences;

[ServiceRegistration(CreationPolicy.Instance)]
[SuppressMessage("ReSharper", "RedundantExtendsListEntry")]
public partial class DiagnosticsPreferencesView : ScrollingViewBase<ViewModels.Preferences.IDiagnosticsPreferencesViewModel>
{
    public DiagnosticsPreferencesView()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Any other view model type makes the click a no-op; the task is handed to HandleFaulted, not
    /// awaited.
    /// </summary>
    private void HandleLogFileMaxSizeDefaultClick(object sender, RoutedEventArgs e)
        => (ViewModel as ViewModels.Preferences.DiagnosticsPreferencesViewModel)?.SetLogFileMaxSizeDefault().HandleFaulted(LogAspect.View);
}
