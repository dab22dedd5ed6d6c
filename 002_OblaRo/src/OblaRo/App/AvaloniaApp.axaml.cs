/*
 * The Avalonia application object acts as its own binding source and exposes menu commands that
 * forward to the shared command manager. The lambdas read WpfOblaRoContext.Instance only when a
 * command runs, so that context must exist by then but not during construction. The constructor
 * sets the data context and theme before loading the markup.
 */
using System.Windows.Input;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using Avalonia.Styling;
using CommunityToolkit.Mvvm.Input;
using OblaRo;
using OblaRo.Commands;
using OblaRo.Services;
using OblaRo.ViewModels;
using WinRT;

namespace OblaRo.App;

/// <summary>
/// The referenced details class gives WinRT one interface entry, for INotifyPropertyChanged.
/// </summary>
[WinRTExposedType(typeof(global::WinRT.OblaRoVtableClasses.OblaRo_App_AvaloniaAppWinRTTypeDetails))]
[WinRTRuntimeClassName("Microsoft.UI.Xaml.Data.INotifyPropertyChanged")]
public class AvaloniaApp : Application
{
    /// <summary>
    /// The about view is shown through the generic view-type command, keyed by its view model
    /// interface.
    /// </summary>
    private ICommand ShowAboutViewCommand { get; } = new RelayCommand(() => WpfOblaRoContext.Instance.CommandManager.Commands.ShowViewType.Execute(typeof(IAboutViewModel)));

    private ICommand ShowPreferencesViewCommand { get; } = new RelayCommand(() => WpfOblaRoContext.Instance.CommandManager.Commands.ShowPreferencesView.Execute());

    private ICommand ManageLicensesCommand { get; } = new RelayCommand(() => WpfOblaRoContext.Instance.CommandManager.Commands.ManageLicenses.Execute());

    private ICommand ReleaseLicenseCommand { get; } = new RelayCommand(() => WpfOblaRoContext.Instance.CommandManager.Commands.ReleaseLicense.Execute());

    private ICommand CheckForUpdatesCommand { get; } = new RelayCommand(() => WpfOblaRoContext.Instance.CommandManager.Commands.CheckForUpdates.Execute(new CheckForUpdatesCommandParameter { NotifyIfNoUpdates = true }));

    private ICommand ShowVersionHistoryCommand { get; } = new RelayCommand(() => WpfOblaRoContext.Instance.CommandManager.Commands.ShowHelpTopic.Execute(HelpTopic.VersionHistory));

    public AvaloniaApp()
    {
        // This is set before loading so markup bindings resolve against these command properties.
        DataContext = this;
        RequestedThemeVariant = ThemeVariant.Default;
        AvaloniaXamlLoader.Load(this);
    }
}
