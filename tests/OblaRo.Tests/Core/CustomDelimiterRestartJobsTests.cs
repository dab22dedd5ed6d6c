/*
 * Checks that settings saved by one start of the app are read back by a later start. ReadBy copies
 * the earlier start's local settings file over the next start's and loads it there. The first test
 * imports media names with a Custom "#" delimiter, saves the settings, and expects the next
 * start's import dialog to open on Custom "#" and split a new line with it. The second types two
 * storage folders in Preferences and confirms with OK. A second start then presses that section's
 * Defaults and OK, and a third start must read no folder paths.
 */
using OblaRo.Data;
using OblaRo.IO;
using OblaRo.IO.Import;
using OblaRo.Models;
using OblaRo.Services;
using OblaRo.Settings;
using OblaRo.ViewModels.IO;
using OblaRo.ViewModels.Preferences;

namespace OblaRo.Tests.Core;

/// <summary>
/// What a new start reads from the settings file: the Custom delimiter of Import Media Names, and the Storage Locations'
/// Default buttons.
/// </summary>
[Collection(nameof(RecordLoading))]
public class CustomDelimiterRestartJobsTests
{
    /// <summary>The settings of a new start, read from the settings file the earlier start saved.</summary>
    static async Task<IAppSettings> ReadBy(CoreApp earlier, CoreApp next)
    {
        // The overwrite flag replaces any settings file the next start already holds.
        File.Copy(earlier.Get<IPaths>().LocalSettings, next.Get<IPaths>().LocalSettings, true);
        var settings = next.Get<IOblaRoContext>().AppSettings;
        // Defaults are loaded first and the copied file read over them, so the file's values win.
        await settings.LoadDefaults();
        await settings.Load();
        return settings;
    }

    [Fact]
    public async Task NamesImportedWithCustomHashOpenTheDialogOfTheNextStartOnCustomHashAndImportAgain()
    {
        using var first = await ScriptImportJobsTests.Case.Open("Smith v Jones");
        Assert.Empty(await first.ImportFile(ImportFormat.MediaNames, "names.txt", ["Contract#Purchase contract"], dialog =>
            dialog is ImportMediaNameBatesViewModel names ? RecordEditJobsTests.Accept(names, () =>
            {
                // Single throws unless exactly one delimiter option is named Custom.
                names.SelectedDelimiter = names.Settings.DelimiterOptions.Single(o => o.Name == "Custom");
                names.CustomDelimiter = "#";
            }) : null));
        // Saved as the program saves them when it shuts down.
        await first.App.Get<IOblaRoContext>().AppSettings.Save();

        using var next = await ScriptImportJobsTests.Case.Open("Smith v Jones");
        await ReadBy(first.App, next.App);
        string? shown = null;
        // The callback records what the dialog shows on opening, before it is accepted.
        Assert.Empty(await next.ImportFile(ImportFormat.MediaNames, "names.txt", ["Photo#Site photo"], dialog =>
            dialog is ImportMediaNameBatesViewModel names
                ? RecordEditJobsTests.Accept(names, () => shown = $"{names.SelectedDelimiter?.Name} {names.CustomDelimiter}") : null));

        // The option's name and the custom delimiter, joined by a space.
        Assert.Equal("Custom #", shown);
        // "Site photo" appears only if "Photo#Site photo" was split at "#".
        Assert.Contains("Site photo", (await next.Held.Repository.Read(r => r.Select<Document>())).Select(d => d.Name));
    }

    [Fact]
    public async Task TheStorageLocationsDefaultsSavedWithOkLeaveTheNextStartNoFolderOfTheUsers()
    {
        var (app, _) = await DialogActionJobsTests.Started();
        using var __ = app;
        var preferences = await DialogActionJobsTests.ShowPreferences(app);
        var files = (RegistrationPreferencesViewModel)preferences.RegistrationModel;
        files.TempFolderPath = Directory.CreateDirectory(Path.Combine(app.Folder, "temp")).FullName;
        files.SettingsFilePath = Directory.CreateDirectory(Path.Combine(app.Folder, "shared")).FullName;
        Assert.True(await preferences.TryClose(DialogResult.Yes));

        // A new start shows the typed folders; the Temp folder's and the Settings file's Default and the Section Default, OK.
        var (next, _) = await DialogActionJobsTests.Started();
        using var ___ = next;
        await ReadBy(app, next);
        preferences = await DialogActionJobsTests.ShowPreferences(next);
        Assert.Equal(Path.Combine(app.Folder, "temp"), ((RegistrationPreferencesViewModel)preferences.RegistrationModel).TempFolderPath);
        // Presses the Default buttons of the storage-locations section.
        await PreferencesDefaultsJobsTests.PressDefaults(preferences.RegistrationModel, "files.storage-locations");
        Assert.True(await preferences.TryClose(DialogResult.Yes));

        var (last, _) = await DialogActionJobsTests.Started();
        using var ____ = last;
        var settings = await ReadBy(next, last);
        // Null paths mean the settings hold none of the typed folders.
        Assert.Null(settings.General.TempFolderPath);
        Assert.Null(settings.General.SettingsFilePath);
    }
}
