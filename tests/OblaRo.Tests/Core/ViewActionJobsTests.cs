/*
 * Runs the actions behind the views' buttons against a full CoreApp whose navigation service is a
 * DispatchProxy that answers dialogs as a user would. App builds the core with UserNavigation
 * registered. It then supplies the message-box factory and a default answer that accepts every
 * message box. Each test may replace Picks or Answer to script what the user chooses. Until polls
 * a condition, because most actions finish on background work after the call returns. Import and
 * OpenForEditing bring in a five-line transcript page, so the designation and find-and-replace
 * tests have lines to work on.
 */
using System.Reflection;
using Autofac;
using OblaRo.Collections;
using OblaRo.Commands;
using OblaRo.Data;
using OblaRo.IO.Import;
using OblaRo.Messaging;
using OblaRo.Models;
using OblaRo.Plugins;
using OblaRo.Services;
using OblaRo.Settings;
using OblaRo.Threading;
using OblaRo.Transcripts;
using OblaRo.ViewModels;
using OblaRo.ViewModels.Designations;
using OblaRo.ViewModels.Plugins;
using OblaRo.ViewModels.Preferences;

namespace OblaRo.Tests.Core;

/// <summary>
/// The actions the views' buttons start, each through the view model's own call as the button's Click handler makes it:
/// the extension studio, Preferences' Default buttons, the start screen, the status bar, exports and transcript text.
/// </summary>
public class ViewActionJobsTests
{
    /// <summary>The shell's navigation with its message boxes (configured or not) and the file and folder dialogs, answered as the user would;
    /// it is not presenting.</summary>
    public class UserNavigation : UpdateJobsTests.MessageNavigation
    {
        /// <summary>The user's pick in a file or folder dialog, by the dialog's title; null cancels it.</summary>
        public Func<string?, string?> Picks = _ => null;

        /// <summary>
        /// Calls on the proxy are routed by method name. The three file and folder dialogs return
        /// an already completed FileDialogResult built from Picks, keyed on the title argument:
        /// args[1] for ShowOpenFolderDialog and args[2] for the two file dialogs.
        /// CreateMessageDialog with a null first argument returns a new box from Messages. The
        /// Presentation getter returns a CoreApp.Quiet proxy. Every other call goes to the base
        /// MessageNavigation.
        /// </summary>
        protected override object? Invoke(MethodInfo? method, object?[]? args) => method!.Name is nameof(INavigationService.ShowOpenFolderDialog)
            or nameof(INavigationService.ShowOpenFileDialog) or nameof(INavigationService.ShowSaveFileDialog)
            ? Task.FromResult(Picks((string?)args![method.Name == nameof(INavigationService.ShowOpenFolderDialog) ? 1 : 2]) is { } pick
                ? new FileDialogResult(true, [pick]) : new FileDialogResult(false))
            : method.Name == nameof(INavigationService.CreateMessageDialog) && args![0] is null ? Messages!()
            : method.Name == "get_Presentation" ? DispatchProxy.Create(method.ReturnType, typeof(CoreApp.Quiet))
            : base.Invoke(method, args);
    }

    /// <summary>The job tests' core with the user answering its dialogs.</summary>
    internal static (CoreApp, UserNavigation) App(Action<ContainerBuilder>? more = null)
    {
        // The object DispatchProxy.Create returns both implements INavigationService and is a
        // UserNavigation, so the cast lets the test reach Picks, Messages and Answer while the app
        // sees only the interface.
        var navigation = (UserNavigation)DispatchProxy.Create(typeof(INavigationService), typeof(UserNavigation));
        var app = new CoreApp(shell =>
        {
            // ExternallyOwned keeps the container from disposing the proxy when the app is
            // disposed.
            shell.RegisterInstance((INavigationService)navigation).ExternallyOwned();
            more?.Invoke(shell);
        });
        // Messages can only be set once the container exists, because the factory comes from it. A
        // message box requested before this point would call a null Messages.
        navigation.Messages = app.Get<Func<IMessageBoxViewModel>>();
        // By default every message box is answered Yes, and every other dialog gets null from this
        // answer.
        navigation.Answer = dialog => dialog is IMessageBoxViewModel ? DialogResult.Yes : null;
        return (app, navigation);
    }

    internal static async Task Until(Func<bool> done)
    {
        // Polls at most 200 times, 50 ms apart (about ten seconds). It then asserts once more, so
        // a condition that never comes true fails the test instead of passing silently.
        for (var i = 0; i < 200 && !done(); i++) await Task.Delay(50);
        Assert.True(done());
    }

    [Fact]
    public async Task ADraftSavedInTheStudioIsInstalledRunsIsExportedAndDeleted()
    {
        var (app, navigation) = App();
        using var _ = app;
        var studio = (ExtensionComposerViewModel)app.Get<IExtensionComposerViewModel>();
        studio.PluginName = "Witness List";
        // The script calls greet, which is defined only in the library added below, so Run has to
        // come after AddLibrary.
        studio.Script = "function generateReport(settings, context) { console.log('listing'); return greet('Doe'); }";
        var library = Path.Combine(app.Folder, "greet.js");
        File.WriteAllText(library, "function greet(name) { return 'Witness: ' + name; }");
        var package = Path.Combine(app.Folder, "witness-list.ocpx");
        // The chosen file depends on the dialog's title: the library for "Add Library", the
        // package path for "Export Extension". Any other dialog is cancelled.
        navigation.Picks = title => title == "Add Library" ? library : title == "Export Extension" ? package : null;

        // Save, AddLibrary and Run each complete asynchronously, so each one is followed by a wait
        // on its visible result before the next step.
        studio.Save();
        await Until(() => studio.InstalledPlugins.Any(p => p.Name == "Witness List"));
        studio.AddLibrary();
        await Until(() => studio.Libraries.Any(l => l.Name == "greet.js"));
        studio.Run();
        await Until(() => !studio.IsBusy);

        Assert.Contains(studio.Output, e => e.Kind == ConsoleEntryKind.Console && e.Text == "listing");
        // The last output entry is the script's return value written as a quoted string:
        // greet('Doe') gives 'Witness: ' + 'Doe', which is shown as "Witness: Doe" with its
        // quotes.
        Assert.Equal((ConsoleEntryKind.Result, "\"Witness: Doe\""), (studio.Output[^1].Kind, studio.Output[^1].Text));
        // ExportSelected and DeleteSelected both act on SelectedPlugin, so it is set before either
        // is called.
        studio.SelectedPlugin = studio.InstalledPlugins.Single(p => p.Name == "Witness List");
        studio.ExportSelected();
        await Until(() => File.Exists(package));
        studio.RemoveLibrary(studio.Libraries.Single());
        await Until(() => studio.Libraries.Count == 0);
        studio.DeleteSelected();
        await Until(() => studio.InstalledPlugins.Count == 0);
        // Deleting the plugin also removes its folder, which is named by PluginId under the
        // plugins folder.
        Assert.False(Directory.Exists(Path.Combine(app.Get<OblaRo.IO.IPaths>().PluginsFolder, studio.PluginId)));
    }

    [Fact]
    public async Task ADefaultButtonPutsItsSettingBackAndSaveKeepsIt()
    {
        var (app, _) = App();
        using var _ = app;
        var settings = app.Get<IAppSettings>();
        // Defaults are loaded first so the reset values are known. The next two lines then move
        // two settings in the Navigation and Search group away from them.
        await settings.LoadDefaults();
        settings.MediaBar.SearchMaxResultCount = 7;
        settings.MediaBar.IsTypeToSelectEnabled = false;
        var page = (MediaBarPreferencesViewModel)app.Get<IMediaBarPreferencesViewModel>();
        // Reload makes the page pick up the changed values (7 and false) before its Default button
        // is pressed.
        await page.Reload(false);

        await page.HandleNavigationAndSearchDefaultClick();
        await page.SaveChanges();

        // The Default button puts both settings back to 100 and true, and SaveChanges writes the
        // page's values into the shared settings.
        Assert.Equal((100, true), (settings.MediaBar.SearchMaxResultCount, settings.MediaBar.IsTypeToSelectEnabled));
    }

    /// <summary>NewCaseCommand behind its licence gate.</summary>
    sealed class NewCaseBehindLicenceGate(Func<INewCaseViewModel> factory, IDataContext data, ICommandContext context) : NewCaseCommand(factory, data, context)
    {
        /// <summary>
        /// Calling the protected ExecuteOverride directly with a fresh ExecutionStatus reaches the
        /// command's own work.
        /// </summary>
        public Task<CommandResult> Run(NewCaseCommandParameter p) => ExecuteOverride(p, new ExecutionStatus());
    }

    [Fact]
    public async Task ANewCaseFromTheStartScreenIsRefusedByTheLicenceGateAndMadeBehindIt()
    {
        var (app, navigation) = App();
        using var _ = app;
        string? warned = null;
        // Each message box's text is recorded in warned, and the box is still answered Yes. The
        // tuple assigns warned and then yields its second item as the result.
        navigation.Answer = dialog => dialog is IMessageBoxViewModel box ? (warned = box.Message, DialogResult.Yes).Item2 : null;
        var start = (SplashScreenViewModelBase)app.Get<ISplashScreenViewModel>();
        var cases = Path.Combine(app.Folder, "Cases");
        start.CaseName = "Smith v Jones";
        // This location does not exist, so the first CreateCase stops with the location warning.
        start.Path = Path.Combine(app.Folder, "Missing");

        await start.CreateCase();
        Assert.Equal("Please choose an existing location for the new case.", warned);
        Directory.CreateDirectory(cases);
        navigation.Picks = title => title == "Select Location for Case Folder" ? cases : null;
        // BrowseForCaseFolder sets Path from the folder picked in the dialog titled "Select
        // Location for Case Folder".
        await start.BrowseForCaseFolder();
        await start.CreateCase();
        // Even with an existing location, creating from the start screen leaves the folder empty.
        Assert.Empty(Directory.GetFileSystemEntries(cases));

        // The same name and path run through the command create the case folder "Smith v Jones"
        // under cases, which OpenCase then opens.
        var made = await new NewCaseBehindLicenceGate(app.Get<Func<INewCaseViewModel>>(), app.Get<IDataContext>(), app.Get<ICommandContext>())
            .Run(new NewCaseCommandParameter(start.CaseName, start.Path));
        Assert.True(made.IsCompleted, made.HandledException?.ToString());
        Assert.True(await app.Get<ICaseProvider>().OpenCase(Path.Combine(cases, "Smith v Jones"), ExecutionStatus.None));
    }

    [Fact]
    public void NotificationsClearFromTheStatusBar()
    {
        var (app, _) = App();
        using var _ = app;
        var bar = app.Get<IStatusBarViewModel>();
        // A notification sent through the app messenger shows up in the status bar's list.
        app.Get<IOblaRoContext>().AppMessenger.Notify("Exported 2 files.");
        Assert.Single(bar.Notifications);

        bar.ClearNotifications();

        Assert.Empty(bar.Notifications);
    }

    [Fact]
    public async Task AnExportsFolderIsChosenThroughItsBrowseDialog()
    {
        var (app, navigation) = App();
        using var _ = app;
        // The export view model is created for an open case, so a new case is opened and held
        // until the test ends.
        using var held = await app.OpenNewCase("Smith v Jones");
        var export = (ViewModels.IO.MediaFileExportViewModel)app.Get<Func<ICaseContext, ViewModels.IO.IMediaFileExportViewModel>>()(held);
        var chosen = Directory.CreateDirectory(Path.Combine(app.Folder, "For opposing counsel")).FullName;
        // Only the dialog titled "Choose Export Folder" answers with the new folder.
        navigation.Picks = title => title == "Choose Export Folder" ? chosen : null;

        await export.BrowseForFolder();
        Assert.Equal(chosen, export.OutputFolderPath);
        // The user cancels the dialog the second time: the folder stays.
        navigation.Picks = _ => null;
        await export.BrowseForFolder();

        Assert.Equal(chosen, export.OutputFolderPath);
    }

    /// <summary>A transcript of page 7 imported as ImportCommand imports it behind its licence gate, the deponent as the user gives it.</summary>
    /// <summary>Doe's transcript text as the syncher opens it for editing: a copy of its lines.</summary>
    static async Task<EditTranscriptTextViewModel> OpenForEditing(CoreApp app, ICaseContext held)
    {
        // Each line model wraps l.Clone(true) at its index i, not the deposition's own line, so
        // edits in the view model act on the clones.
        var depo = await Import(app, held, "Doe");
        Assert.True(depo.TryGetTranscriptLines(out var lines));
        var toolkit = app.Get<ITranscriptToolkit>();
        var edit = (EditTranscriptTextViewModel)app.Get<Func<ICaseContext, IEditTranscriptTextViewModel>>()(held);
        edit.Lines.SetItems(lines.Select((l, i) => toolkit.CreateLineModel(l.Clone(true), depo, i)).ToReadOnly());
        // Deposition is set only after the lines are in place.
        edit.Deposition = depo;
        return edit;
    }

    static async Task<Deposition> Import(CoreApp app, ICaseContext held, string deponent)
    {
        // The import asks for transcript details through a dialog. This answer marks it a
        // deposition transcript, names the deponent John and the given last name, and accepts. The
        // tuple's fourth item is the Yes result. It also replaces any earlier Answer for the rest
        // of the test.
        app.Navigation.Answer = dialog => dialog is IEditTranscriptInfoViewModel info
            ? (info.IsNonDepoTranscript = false, info.DeponentFirstName = "John", info.DeponentLastName = deponent, DialogResult.Yes).Item4 : null;
        var path = Path.Combine(app.Folder, deponent + ".txt");
        // Writes five lines on page 7, "7:1" to "7:5". Each is a Q. line reading "Question n about
        // the contract?".
        File.WriteAllLines(path, Enumerable.Range(1, 5).Select(line => $"7:{line}      Q.   Question {line} about the contract?"));
        // The import works on a Clone(true) of the app's import settings, together with the held
        // case.
        var import = app.Get<Func<ImportSettings, ICaseContext, IImportContext>>()(app.Get<IAppSettings>().Import.Clone(true), held);
        var status = new ExecutionStatus();
        await import.Import(import.CreateImports(ImportFormat.Transcripts, new[] { path }.AsReadOnlyArray(), null), status);
        // Import failures are collected in the status rather than thrown, so they are checked here
        // and listed in the failure message.
        Assert.False(status.HasErrors, string.Join("; ", status.Exceptions));
        return await held.Repository.Read(async r =>
        {
            // Finds the deposition by deponent in its transcript or by its name. Single makes a
            // second match fail the test.
            var depo = (await r.Select<Deposition>()).Single(d => d.Transcript?.Deponent?.Contains(deponent) == true || d.Name.Contains(deponent));
            // Associated records are loaded so that TryGetTranscriptLines has the transcript's
            // lines to return.
            await r.LoadAssociatedRecords(new[] { depo }.AsReadOnlyArray());
            return depo;
        });
    }

    [Fact]
    public async Task ADesignationListOfTwoTranscriptsAsksTheirOrderWithBothAdded()
    {
        // A plain CoreApp is used here. These tests set app.Navigation.Answer themselves, through
        // Import and the dialog below.
        using var app = new CoreApp();
        using var held = await app.OpenNewCase("Smith v Jones");
        var doe = await Import(app, held, "Doe");
        var roe = await Import(app, held, "Roe");
        var toolkit = app.Get<ITranscriptToolkit>();
        var script = held.Repository.CreateRecord<DesignationScript>();
        script.Name = script.Id = "DL1";
        using (var repo = await held.Repository.OpenReadWrite())
        {
            await repo.Save(script);
            // Doe's first two lines are designated at position 0 and Roe's at position 1, with the
            // first highlighter. All of it is saved in one read-write session and committed
            // together.
            foreach (var (depo, at) in new[] { (doe, 0), (roe, 1) })
            {
                Assert.True(depo.TryGetTranscriptLines(out var lines));
                await toolkit.InsertDesignationScenes(at, script, depo, toolkit.Highlighters[0], lines.Take(2).ToReadOnly(), repo);
            }
            await repo.CommitChanges();
        }
        IReadOnlyList<Deposition>? listed = null;
        // The user moves the first transcript down and accepts.
        app.Navigation.Answer = dialog =>
        {
            if (dialog is not EditDepositionOrderViewModel order) return null;
            // Records the order the dialog offers, then moves the selection down before accepting.
            listed = order.Depositions.Select(d => d.Item).ToArray();
            order.MoveSelectedDown();
            return DialogResult.Yes;
        };

        var orders = await toolkit.GetDepositionOrder([script], held);

        // The dialog lists the transcripts in the order their scenes were inserted, Doe then Roe.
        Assert.Equal([doe.Id, roe.Id], listed!.Select(d => d.Id));
        // The returned order is the one the user left in the dialog.
        Assert.Equal([roe.Id, doe.Id], orders[script].Select(d => d.Id));
    }

    [Fact]
    public async Task ReplaceAndFindNextReplacesOneMatchAndMovesToTheNext()
    {
        using var app = new CoreApp();
        using var held = await app.OpenNewCase("Smith v Jones");
        var edit = await OpenForEditing(app, held);
        edit.Transcript.SearchText = "contract";
        edit.Transcript.ReplaceText = "agreement";
        // Find fills SearchResults. Each of the five lines contains "contract" once, so there are
        // five matches before the replacement.
        edit.Find();

        edit.ReplaceAndFindNext();

        // Only the first match is replaced. That leaves four results, and the active match moves
        // to the second line.
        Assert.Equal(["Question 1 about the agreement?", "Question 2 about the contract?"], edit.Lines.Take(2).Select(l => l.Item.Text));
        Assert.Same(edit.Lines[1], edit.Transcript.ActiveMatch.Lines[0]);
        Assert.Equal(4, edit.Transcript.SearchResults.Count);
    }

    [Fact]
    public async Task ReplacingAMatchThatRunsOnToTheNextLineWithOneWordEndsTheFirstLineWithIt()
    {
        using var app = new CoreApp();
        using var held = await app.OpenNewCase("Smith v Jones");
        var edit = await OpenForEditing(app, held);
        // The second line carries on the first's question, without a Q.
        edit.Lines[1].Item.Prefix = null;
        edit.Transcript.SearchText = "contract? Question";
        edit.Transcript.ReplaceText = "deal";
        edit.Find();

        edit.ReplaceAndFindNext();

        Assert.Equal(["Question 1 about the deal", "2 about the contract?"], edit.Lines.Take(2).Select(l => l.Item.Text));
    }

    [Fact]
    public async Task AnEmptyDesignationListSortedByTranscriptHasNoTranscriptsToOrder()
    {
        using var app = new CoreApp();
        using var held = await app.OpenNewCase("Smith v Jones");
        var script = held.Repository.CreateRecord<DesignationScript>();
        script.Name = script.Id = "DL1";
        await held.Repository.Write(w => w.Save(script));

        // The list has no scenes, so there is nothing to order. The result still holds an entry
        // for the script, with an empty list.
        var orders = await app.Get<ITranscriptToolkit>().GetDepositionOrder([script], held);

        Assert.Empty(orders[script]);
    }
}
