using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using OblaRo.Commands;
using OblaRo.Presentation.Stamps;
using OblaRo.Services;
using OblaRo.Settings;
using OblaRo.Threading;
using OblaRo.ViewModels;
using OblaRo.ViewModels.Preferences;
using OblaRo.ViewModels.Presentation;

namespace OblaRo.Tests.Core;

/// <summary>
/// Manage Stamps and the Preferences' hotkey lists as their views bind them: the boxes set the members they bind, a
/// button or a row's double-click makes the view model's call its Click or double-click handler makes.
/// </summary>
public class PreferencesAndStampsJobsTests
{
    /// <summary>
    /// The paths <paramref name="view"/>'s elements bind their <paramref name="attribute"/> to, each after the DataContext
    /// paths of the elements around it, as WPF resolves them from the model the view shows.
    /// </summary>
    static string[] Bound(string view, string attribute, [CallerFilePath] string source = "") =>
        XDocument.Load(Path.Combine(Path.GetDirectoryName(source)!, "../../../004_OblaRo/src/Views", view)).Descendants()
            .Where(e => e.Attribute(attribute) is not null)
            .Select(e => string.Join('.', e.AncestorsAndSelf().Reverse()
                .Select(a => Regex.Match((string?)a.Attribute(a == e ? attribute : "DataContext") ?? "", @"\{Binding ([\w.]+)").Groups[1].Value)
                .Where(p => p.Length > 0)))
            .ToArray();

    [Fact]
    public async Task ATextStampNamedAndTypedInManageStampsIsSavedWithItsTextAndAnEmptyTextIsRefused()
    {
        Assert.Contains("SelectedName", Bound("Presentation/ManageStampsDialogView.xaml", "Text"));
        Assert.Contains("StampText", Bound("Presentation/ManageStampsDialogView.xaml", "Text"));
        using var app = new CoreApp();
        var settings = app.Get<IAppSettings>();
        await settings.LoadDefaults();
        string? refused = null;
        app.Navigation.Answer = dialog => dialog is ManageStampsDialogViewModel stamps ? RecordEditJobsTests.Accept(stamps, () =>
        {
            // Add Text, then the Name and Text boxes.
            stamps.AddTextStamp();
            stamps.SelectedName = "Received";
            stamps.StampText = " ";
            refused = stamps.EditorError;
            Assert.False(stamps.TryClose(DialogResult.Yes).Result);
            stamps.StampText = "RECEIVED IN EVIDENCE";
            Assert.Null(stamps.EditorError);
        }) : null;

        Assert.True((await new PresentationToolbarJobsTests.ManageStamps(app.Get<Func<IManageStampsDialogViewModel>>(), app.Get<ICommandContext>()).Run()).IsCompleted);

        Assert.Equal("Type the stamp's text.", refused);
        // OK saved the settings: they are read back from their file.
        await settings.LoadDefaults();
        await settings.Load();
        var stamp = settings.Presentation.ToolSettings.StampSettings.Stamps.ReadOnly.Single(s => s.Name == "Received");
        Assert.Equal("RECEIVED IN EVIDENCE", Assert.IsType<StampSource.Text>(stamp.Source).Request.Text);
        Assert.True(stamp.HasShape);
        Assert.Equal(stamp.Id, settings.Presentation.ToolSettings.StampSettings.StampId);
    }

    [Fact]
    public async Task ManageStampsWhoseChangesCannotBeSavedStaysOpenAndItsOkIsNotTakenForAClose()
    {
        using var app = new CoreApp();
        var settings = app.Get<IAppSettings>();
        await settings.LoadDefaults();
        // The shared settings file the user named in Preferences is a folder: saving there fails.
        settings.General.SettingsFilePath = Directory.CreateDirectory(Path.Combine(app.Folder, "Shared settings")).FullName;
        ManageStampsDialogViewModel? shown = null;
        app.Navigation.Answer = dialog => dialog is ManageStampsDialogViewModel stamps ? RecordEditJobsTests.Accept(shown = stamps, stamps.AddTextStamp) : null;

        Assert.True((await new PresentationToolbarJobsTests.ManageStamps(app.Get<Func<IManageStampsDialogViewModel>>(), app.Get<ICommandContext>()).Run()).IsCancelled);
        Assert.False(shown!.IsClosing);
        Assert.False(shown.IsCloseRequested);
        Assert.True(shown.IsViewReady);
    }

    [Fact]
    public async Task AHotkeyRowOpensItsEditorWhichFlagsAKeyInUseAndTheKeyChosenIsSavedWithThePreferences()
    {
        var (app, navigation) = await DialogActionJobsTests.Started();
        using var _ = app;
        var keys = app.Get<ICommandManager>();
        var newCase = app.Get<ICommands>().NewCase;
        var preferences = await DialogActionJobsTests.ShowPreferences(app);
        string? conflicts = null;
        navigation.Answer = dialog => dialog is EditHotkeyViewModel editor ? RecordEditJobsTests.Accept(editor, () =>
        {
            Assert.Equal("Ctrl+N", editor.HotkeyGestureText);
            // The user presses a key another command has, then one no command has.
            editor.Hotkey = keys.CreateHotkey("Shift+1");
            conflicts = editor.Conflicts;
            editor.Hotkey = keys.CreateHotkey("Ctrl+Shift+N");
            Assert.False(editor.HasConflict);
        }) : null;
        // The General list the pane binds, through the Preferences' KeyboardModel; the row's double-click.
        Assert.Contains("KeyboardModel.GeneralHotkeys", Bound("Preferences/HotkeysPreferencesPane.xaml", "ItemsSource"));
        var keyboard = (KeyboardPreferencesViewModel)preferences.KeyboardModel;
        var row = keyboard.GeneralHotkeys.ReadOnly.Single(h => h.Command == newCase);

        await keyboard.EditHotkey(row);
        Assert.True(await preferences.TryClose(DialogResult.Yes));

        Assert.Equal(app.Get<ICommands>().Annotations.ColorPreset1.DisplayName, conflicts);
        Assert.Equal("Ctrl+Shift+N", row.Hotkey.DisplayName);
        Assert.Equal("Ctrl+Shift+N", Assert.Single(app.Get<IOblaRoContext>().AppSettings.UserInterface.CustomHotkeys).Hotkey);
    }

    [Fact]
    public async Task TheHotkeyListsResetButtonPutsItsCategorysDefaultsBackAndThePreferencesSaveThem()
    {
        var (app, _) = await DialogActionJobsTests.Started();
        using var __ = app;
        var commands = app.Get<ICommands>();
        var settings = app.Get<IOblaRoContext>().AppSettings;
        // Keys the user set in an earlier session, one in General, one in Annotation.
        commands.NewCase.TrySetHotkey("Ctrl+Shift+N", false);
        commands.Annotations.ColorPreset1.TrySetHotkey("Alt+1", false);
        var preferences = await DialogActionJobsTests.ShowPreferences(app);
        var keyboard = (KeyboardPreferencesViewModel)preferences.KeyboardModel;

        keyboard.ResetCategory(CommandCategory.General);
        Assert.True(await preferences.TryClose(DialogResult.Yes));

        Assert.Equal("Ctrl+N", keyboard.GeneralHotkeys.ReadOnly.Single(h => h.Command == commands.NewCase).Hotkey.DisplayName);
        Assert.Equal("Alt+1", Assert.Single(settings.UserInterface.CustomHotkeys).Hotkey);
    }
}
