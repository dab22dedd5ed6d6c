using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using OblaRo.IO;
using OblaRo.Services;
using OblaRo.Settings;
using OblaRo.ViewModels;
using OblaRo.ViewModels.Preferences;

namespace OblaRo.Tests.Core;

/// <summary>
/// The Preferences dialog's panes as they bind it: a setting changed on a pane and saved with OK is what the dialog
/// shows the next time the preferences are loaded, and the dialog's search lists settings whose rows the panes have.
/// </summary>
public class PreferencesPanesJobsTests
{
    /// <summary>The keys of the panes' rows, <c>PreferencesSearch.Key="..."</c> in the <c>*Pane.xaml</c> files.</summary>
    static HashSet<string> RowKeys() =>
        Panes().SelectMany(f => Regex.Matches(File.ReadAllText(f), @"PreferencesSearch\.Key=""([^""]+)""").Select(m => m.Groups[1].Value))
            .ToHashSet();

    /// <summary>The panes' XAML files, <c>*Pane.xaml</c> (each with its code-behind beside it).</summary>
    internal static string[] Panes([CallerFilePath] string source = "") =>
        Directory.GetFiles(Path.Combine(Path.GetDirectoryName(source)!, "../../../004_OblaRo/src/Views/Preferences"), "*Pane.xaml");

    [Fact]
    public async Task ATransitionAndAScrollingTextFontSizeSavedWithOkAreWhatThePreferencesShowWhenLoadedAgain()
    {
        var (app, _) = await DialogActionJobsTests.Started();
        using var __ = app;
        var preferences = await DialogActionJobsTests.ShowPreferences(app);
        var presentation = (PresentationPreferencesViewModel)preferences.PresentationModel;
        var designations = (DesignationsPreferencesViewModel)preferences.DesignationsModel;
        // Behavior's transition boxes and Scrolling Text Style's font size box, as the panes bind them; cross-fade is the
        // only transition kind the model offers, so the duration is what changes.
        presentation.SelectedTransitionKind = presentation.TransitionKindOptions.Single(o => o.Value == PresentationTransitionKind.CrossFade);
        presentation.TransitionDurationSeconds = 0.75m;
        designations.ScrollingTextFontSize = 28;
        Assert.True(await preferences.TryClose(DialogResult.Yes));

        // The next time the program starts, with the settings file this one saved: the dialog opens anew.
        var (next, _) = await DialogActionJobsTests.Started();
        using var ___ = next;
        File.Copy(app.Get<IPaths>().LocalSettings, next.Get<IPaths>().LocalSettings, true);
        var settings = next.Get<IOblaRoContext>().AppSettings;
        await settings.LoadDefaults();
        await settings.Load();
        preferences = await DialogActionJobsTests.ShowPreferences(next);

        presentation = (PresentationPreferencesViewModel)preferences.PresentationModel;
        Assert.Equal(PresentationTransitionKind.CrossFade, presentation.SelectedTransitionKind.Value);
        Assert.Equal(0.75m, presentation.TransitionDurationSeconds);
        Assert.Equal(28, ((DesignationsPreferencesViewModel)preferences.DesignationsModel).ScrollingTextFontSize);
    }

    [Fact]
    public async Task ACopyOfThePresentationSettingsCarriesThePublishedTranscriptTextStyleSavedWithOk()
    {
        var (app, _) = await DialogActionJobsTests.Started();
        using var __ = app;
        var preferences = await DialogActionJobsTests.ShowPreferences(app);
        var designations = (DesignationsPreferencesViewModel)preferences.DesignationsModel;
        designations.TranscriptTextFontSize = 28;
        designations.TranscriptTextLineSpacing = 1.5f;
        Assert.True(await preferences.TryClose(DialogResult.Yes));

        // The copy the Presentation pane makes when it asks whether anything is unsaved.
        var copy = app.Get<IOblaRoContext>().AppSettings.Presentation.Clone(true);

        Assert.Equal(28, copy.TranscriptTextSettings.TextStyle.Format.FontSize);
        Assert.Equal(1.5f, copy.TranscriptTextSettings.LineSpacing);
    }

    [Fact]
    public async Task AColourPresetChangedButNotSavedCountsAsUnsavedAndLeavesTheStoredColourAsItWas()
    {
        var (app, _) = await DialogActionJobsTests.Started();
        using var __ = app;
        var preferences = await DialogActionJobsTests.ShowPreferences(app);
        var presentation = (PresentationPreferencesViewModel)preferences.PresentationModel;
        var stored = app.Get<IOblaRoContext>().AppSettings.Presentation.ColorPresets;
        var before = stored[0];
        // The user picks another colour for the first preset; the dialog asks whether anything is unsaved, as on Cancel.
        presentation.ColorPresets[0].Color = before == OblaRo.Drawing.Colors.Red ? OblaRo.Drawing.Colors.Blue : OblaRo.Drawing.Colors.Red;

        Assert.True(await presentation.IsDirty());
        Assert.Equal(before, stored[0]);
    }

    [Fact]
    public async Task TheSearchForToolbarListsSettingsThePanesHaveRowsForAndAWordNoSettingHasListsNone()
    {
        var (app, _) = await DialogActionJobsTests.Started();
        using var __ = app;
        var preferences = await DialogActionJobsTests.ShowPreferences(app);

        // The search box, and the results tree the dialog lists: panes, their sections, the settings under them.
        preferences.SearchText = "toolbar";
        static IEnumerable<PreferencesSearchResultNode> Rows(IEnumerable<PreferencesSearchResultNode> nodes) => nodes.SelectMany(n => Rows(n.Children).Prepend(n));
        var listed = Rows(preferences.SearchResults).Select(n => n.Target).OfType<PreferencesSearchEntry>().Select(e => e.Key).ToArray();

        Assert.NotEmpty(listed);
        Assert.Empty(listed.Except(RowKeys()));
        preferences.SearchText = "zeppelin";
        Assert.Empty(preferences.SearchResults);
        Assert.Equal("No matching settings", preferences.SearchStatus);
    }
}
