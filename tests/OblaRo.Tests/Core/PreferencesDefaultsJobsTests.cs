using System.Text.RegularExpressions;
using OblaRo.Drawing;
using OblaRo.IO;
using OblaRo.Services;
using OblaRo.ViewModels;
using OblaRo.ViewModels.Preferences;

namespace OblaRo.Tests.Core;

/// <summary>
/// The Preferences panes' section Default buttons: what they put back, saved with OK, is what the next start reads.
/// </summary>
public class PreferencesDefaultsJobsTests
{
    /// <summary>
    /// Presses a pane section's Default buttons as the panes' handlers do: the buttons in the section's GroupBox (its
    /// <c>PreferencesSearch.SectionKey</c>) in the <c>*Pane.xaml</c> files, and the page-model reset that each one's Click
    /// handler in the pane's code-behind starts, on the page model the pane binds.
    /// </summary>
    internal static async Task PressDefaults(object model, string section)
    {
        var pane = PreferencesPanesJobsTests.Panes().Single(f => File.ReadAllText(f).Contains($@"SectionKey=""{section}"""));
        var box = Regex.Match(File.ReadAllText(pane), $@"SectionKey=""{Regex.Escape(section)}"".*?</GroupBox>", RegexOptions.Singleline).Value;
        var handlers = Regex.Matches(box, @"<Button Content=""[^""]*Default[^""]*""[^>]*Click=""(\w+)""").Select(m => m.Groups[1].Value).ToArray();
        Assert.NotEmpty(handlers);
        foreach (var handler in handlers)
        {
            var reset = Regex.Match(File.ReadAllText(pane + ".cs"), $@"void {handler}\(object sender, RoutedEventArgs e\)\s*=>[^;]*?\?\.(\w+)\(\)").Groups[1].Value;
            if (model.GetType().GetMethod(reset)!.Invoke(model, null) is Task task)
                await task;
        }
    }

    [Fact]
    public async Task TheToolbarBackgroundAndSearchSectionsDefaultsSavedWithOkAreWhatTheNextStartReads()
    {
        var (app, _) = await DialogActionJobsTests.Started();
        using var __ = app;
        var settings = app.Get<IOblaRoContext>().AppSettings;
        var preferences = await DialogActionJobsTests.ShowPreferences(app);
        // The user changes a toolbar, a background and a media bar setting and keeps them with OK.
        var presentation = (PresentationPreferencesViewModel)preferences.PresentationModel;
        presentation.ShowToolbarOnLaunch = true;
        presentation.BackgroundColor = Colors.Blue;
        ((MediaBarPreferencesViewModel)preferences.MediaBarModel).SearchMaxResultCount = 7;
        Assert.True(await preferences.TryClose(DialogResult.Yes));
        Assert.True(settings.Presentation.PresentationToolbarSettings.IsVisible);
        Assert.Equal(Colors.Blue, settings.Presentation.Background.Color);

        // Later the Toolbar, Background and Search & Navigation sections' Default buttons, as the panes' handlers start
        // them through the page models the panes bind, then OK.
        preferences = await DialogActionJobsTests.ShowPreferences(app);
        await PressDefaults(preferences.PresentationModel, "presentation.toolbar");
        await PressDefaults(preferences.PresentationModel, "presentation.background");
        await PressDefaults(preferences.MediaBarModel, "media-bar.search-and-navigation");
        Assert.True(await preferences.TryClose(DialogResult.Yes));

        // The next start reads the settings file this one saved.
        var (next, _) = await DialogActionJobsTests.Started();
        using var ___ = next;
        File.Copy(app.Get<IPaths>().LocalSettings, next.Get<IPaths>().LocalSettings, true);
        settings = next.Get<IOblaRoContext>().AppSettings;
        await settings.LoadDefaults();
        await settings.Load();

        Assert.False(settings.Presentation.PresentationToolbarSettings.IsVisible);
        Assert.Equal(Colors.Black, settings.Presentation.Background.Color);
        Assert.Equal(100, settings.MediaBar.SearchMaxResultCount);
    }
}
