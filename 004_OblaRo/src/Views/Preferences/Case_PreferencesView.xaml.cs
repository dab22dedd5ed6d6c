/*
 * Scrolling case preferences view that routes two button clicks to the concrete case view model:
 * one resets a case folder path, the other exports the case log to a file.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Windows;
using OblaRo.Extensions;
using OblaRo.Logging;

namespace OblaRo.Views.Preferences;

[ServiceRegistration(CreationPolicy.Instance)]
[SuppressMessage("ReSharper", "RedundantExtendsListEntry")]
public partial class CasePreferencesView : ScrollingViewBase<ViewModels.Preferences.ICasePreferencesViewModel>
{
    public CasePreferencesView()
    {
        InitializeComponent();
    }

    private ViewModels.Preferences.CasePreferencesViewModel? Model => ViewModel as ViewModels.Preferences.CasePreferencesViewModel;

    /// <summary>
    /// When a model is present, the button's Tag must be a string naming a CaseFolder member, or
    /// the cast or Enum.Parse throws before the model is called.
    /// </summary>
    private void HandleResetFolderPathClick(object sender, RoutedEventArgs e) => Model?.ResetFolderPath(Enum.Parse<CaseFolder>((string)((FrameworkElement)sender).Tag));

    private void HandleExportCaseLogToFileClick(object sender, RoutedEventArgs e) => Model?.ExportCaseLogToFile().HandleFaulted(LogAspect.View);
}
