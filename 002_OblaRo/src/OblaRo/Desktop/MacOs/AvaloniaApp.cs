/*
 * Avalonia application object that exposes its own commands to its markup. Each command forwards
 * to the shared `WpfOblaRoContext` command manager, so that context must exist before any command
 * runs. The commands are created once, when the instance is constructed.
 */
using ICommand = System.Windows.Input.ICommand;
using Avalonia;
using Avalonia.Themes.Simple;
using Avalonia.Markup.Xaml;
using CommunityToolkit.Mvvm.Input;
using OblaRo.Commands;
  using OblaRo.IO;
using OblaRo.Services;

namespace OblaRo.Desktop.MacOs;

public class AvaloniaApp : Avalonia.Application
{
    public AvaloniaApp() : base()
    {
        // Set before `Load` so bindings in the loaded markup resolve against this object's command
        // properties.
        DataContext = this;
        RequestedThemeVariant = Avalonia.Styling.ThemeVariant.Default;
        AvaloniaXamlLoader.Load(this);
    }

    ICommand ShowAboutViewCommand { get; } = new RelayCommand(() =>
      WpfOblaRoContext.Instance.CommandManager.Commands.ShowViewType.Execute(typeof(OblaRo.ViewModels.IAboutViewModel)));

    ICommand ShowPreferencesViewCommand { get; } = new RelayCommand(() =>
      WpfOblaRoContext.Instance.CommandManager.Commands.ShowPreferencesView.Execute());

    ICommand ManageLicensesCommand { get; } = new RelayCommand(() =>
      WpfOblaRoContext.Instance.CommandManager.Commands.ManageLicenses.Execute());

    ICommand ReleaseLicenseCommand { get; } = new RelayCommand(() =>
      WpfOblaRoContext.Instance.CommandManager.Commands.ReleaseLicense.Execute());

    /// <summary>
    /// Asks to be notified even when no update is found, unlike a silent background check.
    /// </summary>
    ICommand CheckForUpdatesCommand { get; } = new RelayCommand(() =>
      WpfOblaRoContext.Instance.CommandManager.Commands.CheckForUpdates.Execute(
        new CheckForUpdatesCommandParameter { NotifyIfNoUpdates = true }));

    ICommand ShowVersionHistoryCommand { get; } = new RelayCommand(() =>
      WpfOblaRoContext.Instance.CommandManager.Commands.ShowHelpTopic.Execute(HelpTopic.VersionHistory));
}
