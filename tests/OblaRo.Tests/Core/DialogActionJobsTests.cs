using Autofac;
using OblaRo.Collections;
using OblaRo.Commands;
using OblaRo.Data;
using OblaRo.Extensions;
using OblaRo.IO;
using OblaRo.IO.Export;
using OblaRo.Media;
using OblaRo.Media.Timelines;
using OblaRo.Messaging;
using OblaRo.Models;
using OblaRo.Services;
using OblaRo.Settings;
using OblaRo.Threading;
using OblaRo.Transcripts;
using OblaRo.ViewModels;
using OblaRo.ViewModels.IO;
using OblaRo.ViewModels.MediaRegistration;
using OblaRo.ViewModels.Preferences;
using SkiaSharp;

namespace OblaRo.Tests.Core;

/// <summary>
/// What the dialogs' buttons start, through the view model's own call as the button's Click handler makes it: the ID
/// conflict's Keep Both and Replace, an export notice's folder, the encoding profiles, preferences, hotkeys and the
/// Properties pane's popup editor.
/// </summary>
public class DialogActionJobsTests
{
    /// <summary>A media folder holding a one-page PDF, Contract.pdf.</summary>
    internal static string Contract(CoreApp app)
    {
        var media = Directory.CreateDirectory(Path.Combine(app.Folder, "media")).FullName;
        using var stream = File.Create(Path.Combine(media, "Contract.pdf"));
        using var pdf = SKDocument.CreatePdf(stream);
        pdf.BeginPage(612, 792).DrawRect(72, 72, 100, 50, new SKPaint());
        pdf.EndPage();
        return media;
    }

    [Fact]
    public async Task MediaAddedUnderATakenIdIsKeptBesideItWithKeepBothAndReplacesItWithReplace()
    {
        using var app = await RecordLoadingTests.MediaApp(b =>
        {
            b.RegisterType<MediaTreeMenuJobsTests.GatedDelete>().As<IDeleteRecordsCommand>().AsSelf().SingleInstance();
            b.RegisterType<RecordLoadingTests.AddMedia>();
        });
        using var held = await app.OpenNewCase("Smith v Jones");
        var media = Contract(app);
        var asked = new List<string>();
        Func<IdConflictDialogViewModel, Task> choice = dialog => dialog.HandleKeepBothClick();
        // The user accepts the Add Media dialog with its Yes button, and answers the ID conflict it raises.
        app.Navigation.Answer = dialog => dialog switch
        {
            IMediaRegistrationViewModel add => RecordEditJobsTests.Accept(add, () => { }),
            IdConflictDialogViewModel conflict => RecordEditJobsTests.Accept(conflict, () =>
            {
                asked.Add(conflict.Barcode);
                choice(conflict).Wait();
            }),
            _ => null,
        };
        var command = app.Get<RecordLoadingTests.AddMedia>();
        Task<CommandResult> Add() => command.Run(new RegisterMediaParameter(Directory.GetFiles(media).AsReadOnlyArray()), held);
        async Task<Document[]> Documents() => (await held.Repository.Read(r => r.Select<Document>())).OrderBy(d => d.AutoId).ToArray();

        Assert.True((await Add()).IsCompleted);
        var first = Assert.Single(await Documents());
        Assert.True((await Add()).IsCompleted);
        var both = await Documents();
        choice = dialog => dialog.HandleReplaceClick();
        Assert.True((await Add()).IsCompleted);
        Assert.True((await app.Get<MediaTreeMenuJobsTests.GatedDelete>().Run(held)).IsCompleted);

        Assert.Equal(["Contract", "Contract"], asked);
        // Keep Both: a second record under the next free ID.
        Assert.Equal([first.AutoId, both[1].AutoId], both.Select(d => d.AutoId));
        Assert.NotEqual(first.Id, both[1].Id);
        // Replace: the first is gone, a new record holds its ID, the kept one stays.
        var after = await Documents();
        Assert.Equal([both[1].AutoId, after[1].AutoId], after.Select(d => d.AutoId));
        Assert.True(after[1].AutoId > both[1].AutoId);
        Assert.Equal(first.Id, after[1].Id);
    }

    [Fact]
    public async Task ReplaceOfARecordFiledInANotebookPointsItsEntryAtTheNewRecord()
    {
        using var app = await RecordLoadingTests.MediaApp(b =>
        {
            b.RegisterType<MediaTreeMenuJobsTests.GatedDelete>().As<IDeleteRecordsCommand>().AsSelf().SingleInstance();
            b.RegisterType<RecordLoadingTests.AddMedia>();
        });
        using var held = await app.OpenNewCase("Smith v Jones");
        var files = Directory.GetFiles(Contract(app)).AsReadOnlyArray();
        app.Navigation.Answer = dialog => dialog switch
        {
            IMediaRegistrationViewModel add => RecordEditJobsTests.Accept(add, () => { }),
            IdConflictDialogViewModel conflict => RecordEditJobsTests.Accept(conflict, () => conflict.HandleReplaceClick().Wait()),
            _ => null,
        };
        var command = app.Get<RecordLoadingTests.AddMedia>();
        // Added into a notebook, then added again and the ID conflict answered Replace.
        Assert.True((await command.Run(new RegisterMediaParameter(files) { CreateNotebooks = true }, held)).IsCompleted);
        var first = Assert.Single(await held.Repository.Read(r => r.Select<Document>()));
        var result = await command.Run(new RegisterMediaParameter(files), held);
        Assert.True(result.IsCompleted, result.HandledException?.ToString());
        Assert.True((await app.Get<MediaTreeMenuJobsTests.GatedDelete>().Run(held)).IsCompleted);

        var document = Assert.Single(await held.Repository.Read(r => r.Select<Document>()));
        Assert.True(document.AutoId > first.AutoId);
        var notebooks = await held.Repository.Read(async r => { var n = await r.FindNotebooks(null!); await r.LoadChildren(n); return n; });
        var entry = Assert.Single(notebooks.SelectMany(n => n.Children.ReadOnly.OfType<Notebook>()));
        Assert.Equal(document.DatabaseId, entry.Attachment?.DatabaseId);
    }

    [Fact]
    public async Task TheAddMediaListsMenuOpensOnTheSelectedCandidates()
    {
        using var app = await RecordLoadingTests.MediaApp(b => b.RegisterType<RecordLoadingTests.AddMedia>());
        using var held = await app.OpenNewCase("Smith v Jones");
        var media = Contract(app);
        MediaRegistrationContextualMenuViewModel? menu = null;
        // The user selects the listed candidate and right-clicks it; the list's menu prepares itself as it opens.
        app.Navigation.Answer = dialog => dialog is IMediaRegistrationViewModel add ? RecordEditJobsTests.Accept(add, () =>
        {
            add.SelectedRegistrationCandidates.SetItems(add.RegistrationCandidates.ToList());
            menu = (MediaRegistrationContextualMenuViewModel)add.ContextualMenuModel;
            Assert.True(menu.PrepareForShow());
        }) : null;

        Assert.True((await app.Get<RecordLoadingTests.AddMedia>().Run(new RegisterMediaParameter(Directory.GetFiles(media).AsReadOnlyArray()), held)).IsCompleted);

        // The candidate is included, so Exclude is on and Include off.
        Assert.True(menu!.AnyChecked);
        Assert.False(menu.AnyUnchecked);
    }

    /// <summary>The platform's file manager; its shell opens nothing here, it keeps what it is asked to show.</summary>
    sealed class ShellFiles(IWorkList work, Lazy<INavigationService> navigation, Lazy<IMediaContext> media, Lazy<IOblaRoContext> context)
        : FileManager(work, navigation, media, context)
    {
        public readonly List<string> Shown = [];

        public override bool OpenInShell(string path, bool openParentFolderIfMissing = false)
        {
            Shown.Add(path);
            return true;
        }
    }

    /// <summary>A hotkey as its text ("Ctrl+N"), which the user edits as the program's keys are edited.</summary>
    sealed class ShellHotkey(string text = "") : Hotkey
    {
        string _text = text;
        public override bool IsNone => _text.Length == 0;
        public override string DisplayName => _text;
        public override bool TryGetDigit(out int digit) => int.TryParse(_text, out digit);
        public override void CopyTo(IHotkey destination, bool deepCopy = false) => ((ShellHotkey)destination)._text = _text;
        public override IHotkey Clone(bool deepCopy) => new ShellHotkey(_text);
        public override bool IsEquivalent(object other, Tolerance tolerance) => other is ShellHotkey h && h._text == _text;
    }

    /// <summary>The program's command manager as far as these jobs go: at its start it gives the colour presets and New Case their default hotkeys.</summary>
    sealed class ShellCommandManager(Lazy<ICommands> commands, Func<IHotkey> hotkeyFactory, Func<string, IHotkey> stringHotkeyFactory,
        Lazy<ICommandContext> commandContext, Lazy<IOblaRoContext> oblaRoContext)
        : CommandManager(commands, hotkeyFactory, stringHotkeyFactory, commandContext, oblaRoContext)
    {
        public override Task Initialize()
        {
            var a = Commands.Annotations;
            ICommand[] presets = [a.ColorPreset0, a.ColorPreset1, a.ColorPreset2, a.ColorPreset3, a.ColorPreset4, a.ColorPreset5, a.ColorPreset6, a.ColorPreset7, a.ColorPreset8, a.ColorPreset9];
            for (var i = 0; i < presets.Length; i++)
                presets[i].TrySetHotkey("Shift+" + i);
            Commands.NewCase.TrySetHotkey("Ctrl+N");
            return base.Initialize();
        }
    }

    /// <summary>The program after its start, the user answering its dialogs; its commands run and its hotkeys are the user's to edit.</summary>
    internal static async Task<(CoreApp, ViewActionJobsTests.UserNavigation)> Started()
    {
        Globals.Init(new AppJobsTests.ShellSku(), true);
        var (app, navigation) = ViewActionJobsTests.App(b =>
        {
            b.RegisterType<AppJobsTests.UnsignedShell>().As<ISignatureValidator>();
            b.RegisterType<ShellHotkey>().As<IHotkey>();
            b.RegisterType<ShellCommandManager>().As<ICommandManager>().SingleInstance();
            // As the program has them: the app's settings are its context's, and each other instance is new (defaults, copies).
            b.RegisterType<CaseDatabaseTests.ShellAppSettings>().As<IAppSettings>();
        });
        await app.Get<IOblaRoContext>().Startup();
        return (app, navigation);
    }

    static async Task Until(Func<bool> done)
    {
        for (var i = 0; i < 200 && !done(); i++) await Task.Delay(50);
        Assert.True(done());
    }

    [Fact]
    public async Task AnExportsNoticeInTheStatusBarOpensItsFolder()
    {
        Globals.Init(new AppJobsTests.ShellSku(), true);
        using var app = new CoreApp(b =>
        {
            b.RegisterType<ShellFiles>().As<IFileManager>().As<IFileOperations>().As<IPathResolver>().AsSelf().SingleInstance();
            b.RegisterType<AppJobsTests.UnsignedShell>().As<ISignatureValidator>();
        });
        // The program's own start, after which its commands run.
        await app.Get<IOblaRoContext>().Startup();
        using var held = await app.OpenNewCase("Smith v Jones");
        var (depo, lines) = await CaseJobsTests.ImportTranscript(app, held);
        var script = await CaseJobsTests.Designate(app, held, depo, lines, new PageLine(7, 3), new PageLine(7, 5));
        var export = app.Get<Func<ExportSettings, ICaseContext, IExportContext>>()(app.Get<IAppSettings>().Export.Clone(true), held);
        // The export runs as a command's work does: in the work list, which the status bar lists.
        using (var token = new WorkOperation("Export Designation Lists", app.Get<IWorkList>()).CreateToken())
            await token.Run(async status => await export.Export(await export.CreateExports(ExportFormat.DesignationScriptsAsText, script.AsReadOnlyArrayOf()), status));
        var bar = (StatusBarViewModel)app.Get<IStatusBarViewModel>();
        bar.UpdateTaskStatus();

        var notice = (NotificationViewModel)Assert.Single(bar.WorkWithResults);
        Assert.True(notice.HasOutputFolder);
        notice.OpenOutputFolder();

        var files = app.Get<ShellFiles>();
        await Until(() => files.Shown.Count > 0);
        Assert.Equal([held.CasePaths.ExportsFolder], files.Shown);
    }

    [Fact]
    public async Task AProfileAddedDuplicatedAndRemovedIsSavedAndTheDefaultsComeBack()
    {
        var (app, navigation) = ViewActionJobsTests.App();
        using var _ = app;
        var encoder = app.Get<IAppSettings>().Audiovisuals.Encoder;
        await app.Get<IAppSettings>().LoadDefaults();
        var builtIn = EncodingProfile.BuiltIn.Select(p => p.Name).ToArray();
        Action<EncodingProfilesViewModel> user = profiles =>
        {
            profiles.AddProfile();
            profiles.DuplicateSelected();
            profiles.SelectedProfile = profiles.Profiles.Single(p => p.Name == "New Profile");
            profiles.Remove().Wait();
        };
        navigation.Answer = dialog => dialog switch
        {
            IMessageBoxViewModel => DialogResult.Yes,
            EncodingProfilesViewModel profiles => RecordEditJobsTests.Accept(profiles, () => user(profiles)),
            _ => null,
        };

        Assert.Equal(DialogResult.Yes, await app.Get<IEncodingProfilesViewModel>().ShowDialog());
        Assert.Equal(builtIn.Append("New Profile (copy)").Order(), encoder.Profiles.Select(p => p.Name).Order());
        user = profiles => profiles.ResetToDefaultProfiles().Wait();
        await app.Get<IEncodingProfilesViewModel>().ShowDialog();

        Assert.Equal(builtIn, encoder.Profiles.Select(p => p.Name));
    }

    /// <summary>Preferences as the user opens them: the dialog appears, its pages loaded from the settings.</summary>
    internal static async Task<PreferencesViewModel> ShowPreferences(CoreApp app)
    {
        var preferences = (PreferencesViewModel)app.Get<IPreferencesViewModel>();
        preferences.ViewAttached(new object());
        preferences.ViewAppearing();
        preferences.ViewAppeared();
        await preferences.Reload(false);
        return preferences;
    }

    [Fact]
    public async Task PreferencesExportedToAFileResetAndImportedComeBackAsExported()
    {
        var (app, navigation) = await Started();
        using var _ = app;
        var settings = app.Get<IOblaRoContext>().AppSettings;
        var package = Path.Combine(app.Folder, "Smith preferences.ocp");
        navigation.Picks = title => title is "Export Settings to Package" or "Select Package to Import" ? package : null;
        var reset = false;
        navigation.Answer = dialog =>
        {
            // The reset's wait notice appears, as its view shows it, and the reset closes it itself.
            if (dialog is IMessageBoxViewModel { ProgressBarVisible: true } wait)
            {
                wait.ViewAttached(new object());
                wait.ViewAppearing();
                wait.ViewAppeared();
            }
            reset |= dialog is IMessageBoxViewModel { Message: "All settings have been reset." };
            return dialog is IDialogViewModel ? DialogResult.Yes : null;
        };
        var preferences = await ShowPreferences(app);
        // The user changes a value on a page, then exports: Export saves it first.
        ((MediaBarPreferencesViewModel)app.Get<IMediaBarPreferencesViewModel>()).SearchMaxResultCount = 7;

        await preferences.Export();
        preferences.Reset();
        // The reset saves its defaults before it tells the user so; the import waits for that, as the user does.
        await Until(() => reset);
        Assert.Equal(100, settings.MediaBar.SearchMaxResultCount);
        await preferences.Import();

        Assert.Equal(7, settings.MediaBar.SearchMaxResultCount);
        // A file that is no settings package is refused (the view's handler logs why) and changes nothing.
        File.WriteAllText(package, "Deposition of John Doe, page 7.");
        await Assert.ThrowsAsync<InvalidDataException>(preferences.Import);
        Assert.Equal(7, app.Get<IOblaRoContext>().AppSettings.MediaBar.SearchMaxResultCount);
    }

    [Fact]
    public async Task PreferencesLeftAsTheyAreShowNoUnsavedDesignationChangesWhenAWaveformIsHidden()
    {
        var (app, _) = await Started();
        using var __ = app;
        // The user hid the Designation Editor's waveform; Preferences are opened and nothing is changed there.
        app.Get<IOblaRoContext>().AppSettings.Designations.IsDesignationEditorWaveformHidden = true;
        var preferences = await ShowPreferences(app);

        // Export asks to save "Some settings have changed" only when a page is dirty.
        Assert.False(await preferences.DesignationsModel.IsDirty());
    }

    [Fact]
    public async Task AHotkeyClearedAndThenResetInItsEditorIsSavedAsTheUserLeftIt()
    {
        var (app, navigation) = await Started();
        using var _ = app;
        var settings = app.Get<IOblaRoContext>().AppSettings;
        await ShowPreferences(app);
        var keyboard = (KeyboardPreferencesViewModel)app.Get<IKeyboardPreferencesViewModel>();
        var row = keyboard.GeneralHotkeys.ReadOnly.Single(h => h.Command == app.Get<ICommands>().NewCase);
        Action<EditHotkeyViewModel> press = editor => editor.Clear();
        navigation.Answer = dialog => dialog is EditHotkeyViewModel editor ? RecordEditJobsTests.Accept(editor, () => press(editor)) : null;

        await keyboard.EditHotkey(row);
        await keyboard.SaveChanges();
        Assert.True(row.Hotkey.IsNone);
        Assert.Single(settings.UserInterface.CustomHotkeys);
        press = editor => editor.Reset();
        await keyboard.EditHotkey(row);
        await keyboard.SaveChanges();

        Assert.True(row.Hotkey.IsEquivalent(row.Command.DefaultHotkey));
        Assert.Empty(settings.UserInterface.CustomHotkeys);
    }

    [Fact]
    public async Task ThePropertiesPaneDescribesAPdfDocumentsFileWithItsPageCount()
    {
        using var app = await RecordLoadingTests.MediaApp();
        using var held = await app.OpenNewCase("Smith v Jones");
        Assert.True((await RecordLoadingTests.AddMediaToNotebooks(app, held, Contract(app))).IsCompleted);
        var document = Assert.Single(await held.Repository.Read(r => r.Select<Document>()));
        var pane = (PropertiesViewModel)app.Get<IPropertiesViewModel>();
        pane.ViewAttached(new object());
        pane.ViewAppearing();
        pane.ViewAppeared();
        app.Get<IOblaRoContext>().AppMessenger.Send(new RecordSelectionChangedMessage(document.AsReadOnlyArrayOf<IRecord>()));
        await Until(() => pane.FilePropertyValues.ReadOnly.Any(v => v.Name == "File Type"));

        // The pages share the PDF's file, so the pane reads the PDF rather than describing an image.
        Assert.Equal("PDF Document", pane.FilePropertyValues.ReadOnly.Single(v => v.Name == "File Type").Value);
        Assert.Equal("1", pane.FilePropertyValues.ReadOnly.Single(v => v.Name == "Pages").Value);
    }

    [Fact]
    public async Task AnAdmittedDocumentsDateIsChangedFromThePropertiesPane()
    {
        using var app = await RecordLoadingTests.MediaApp();
        using var held = await app.OpenNewCase("Smith v Jones");
        Assert.True((await RecordLoadingTests.AddMediaToNotebooks(app, held, Contract(app))).IsCompleted);
        var document = Assert.Single(await held.Repository.Read(r => r.Select<Document>()));
        document.AdmittedOn = new DateTime(2026, 3, 2, 15, 0, 0, DateTimeKind.Utc);
        await held.Repository.Write(w => w.Save(document));
        // The user types the new date and time into the prompt.
        app.Navigation.Answer = dialog => dialog is IDateTimePromptDialogViewModel prompt ? (prompt.Value = "2026-03-09 10:30 AM", DialogResult.Yes).Item2 : null;
        // The pane is shown and the user selects the document.
        var pane = (PropertiesViewModel)app.Get<IPropertiesViewModel>();
        pane.ViewAttached(new object());
        pane.ViewAppearing();
        pane.ViewAppeared();
        app.Get<IOblaRoContext>().AppMessenger.Send(new RecordSelectionChangedMessage(document.AsReadOnlyArrayOf<IRecord>()));
        // The pane takes the record as its active one only after its rows are filled.
        await Until(() => pane.ActiveRecord is not null && pane.MediaPropertyValues.ReadOnly.Any(v => v.Name == "Admitted"));

        var row = (WriteablePropertyValue)pane.MediaPropertyValues.ReadOnly.Single(v => v.Name == "Admitted");
        Assert.True(row.HasPopupEditor && !row.CanEditAsText);
        await row.ShowPopupEditor();

        var saved = await held.Repository.Read(r => r.Select<Document>());
        Assert.Equal(new DateTime(2026, 3, 9, 10, 30, 0, DateTimeKind.Local).ToUniversalTime(), saved.Single().AdmittedOn);
    }
}
