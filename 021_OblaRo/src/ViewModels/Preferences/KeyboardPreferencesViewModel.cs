/*
 * Drives the hotkey preferences page, with one observable row list for each of six command
 * categories. Reload splits the context's hotkeys into those lists. The user edits rows through
 * EditHotkey or ResetCategory. IsDirty compares each row with the command's active hotkey.
 * SaveChanges writes back only rows that differ from their defaults. The static key helpers build
 * the section and row identifiers used for search and navigation.
 */
using OblaRo.Collections;
using OblaRo.Commands;
using OblaRo.Extensions;
using OblaRo.Logging;
using OblaRo.Settings;
using OblaRo.Threading;

namespace OblaRo.ViewModels.Preferences;

[ServiceRegistration(CreationPolicy.Singleton, new[] { typeof(IKeyboardPreferencesViewModel) })]
public sealed class KeyboardPreferencesViewModel : PreferencesSettingsViewModelBase, IKeyboardPreferencesViewModel
{
    // Each list holds the rows for one category, filled by Reload; the constructor turns on view
    // synchronization for all six.
    public ObservableList<CommandHotkeyViewModel> GeneralHotkeys { get; } = new();
    public ObservableList<CommandHotkeyViewModel> AnnotationHotkeys { get; } = new();
    public ObservableList<CommandHotkeyViewModel> PresentationHotkeys { get; } = new();
    public ObservableList<CommandHotkeyViewModel> MediaHotkeys { get; } = new();
    public ObservableList<CommandHotkeyViewModel> DesignationHotkeys { get; } = new();
    public ObservableList<CommandHotkeyViewModel> PlaybackHotkeys { get; } = new();

    public KeyboardPreferencesViewModel(
        Func<IEditHotkeyViewModel> editHotkeyModelFactory,
        IPreferencesViewModelContext viewModelContext)
        : base(viewModelContext)
    {
        _editHotkeyModelFactory = editHotkeyModelFactory;
        DisplayName = "Hotkeys";
        this.SetViewSynchronizationEnabled(GeneralHotkeys, true);
        this.SetViewSynchronizationEnabled(AnnotationHotkeys, true);
        this.SetViewSynchronizationEnabled(PresentationHotkeys, true);
        this.SetViewSynchronizationEnabled(MediaHotkeys, true);
        this.SetViewSynchronizationEnabled(DesignationHotkeys, true);
        this.SetViewSynchronizationEnabled(PlaybackHotkeys, true);
    }

    // Categories outside these six get an empty title instead of an exception.
    public static string GetSectionTitle(CommandCategory category) =>
        category switch
        {
            CommandCategory.General => "General Commands",
            CommandCategory.Annotation => "Annotation Commands",
            CommandCategory.Media => "Media Commands",
            CommandCategory.Designations => "Designation Commands",
            CommandCategory.Playback => "Playback Commands",
            CommandCategory.Presentation => "Presentation Commands",
            _ => string.Empty,
        };

    // The category name is lowercased and wrapped, so Designations gives
    // "hotkeys.designations-commands".
    public static string GetSectionKey(CommandCategory category) =>
        $"hotkeys.{category.ToString().ToLowerInvariant()}-commands";

    // CommandName is used when it is non-null and non-empty; otherwise DisplayName is used. The
    // row key is the section key, a slash, then the slug.
    public static string GetRowKey(ICommand command)
    {
        var commandName = command.CommandName is { Length: > 0 } name ? name : command.DisplayName;
        return $"{GetSectionKey(command.Category)}/{Slug(commandName)}";
    }

    // Lowercases the text, turns every non-letter, non-digit character into a dash, collapses dash
    // runs and trims dashes from the ends. "Zoom In (Page)" becomes "zoom-in--page-", then
    // "zoom-in-page-", then "zoom-in-page". Text made only of punctuation yields an empty slug.
    private static string Slug(string text)
    {
        var dashed = new string(text.ToLowerInvariant().Select(c => char.IsLetterOrDigit(c) ? c : '-').ToArray());
        while (dashed.Contains("--")) dashed = dashed.Replace("--", "-");
        return dashed.Trim('-');
    }

    // Lists the six categories in this fixed order, which differs from the order of the list
    // properties (Designations comes before Media here).
    public static readonly CommandCategory[] SectionOrder =
    [
        CommandCategory.General,
        CommandCategory.Annotation,
        CommandCategory.Designations,
        CommandCategory.Media,
        CommandCategory.Playback,
        CommandCategory.Presentation,
    ];

    // Builds one entry for each hotkey in the context. For commands with no hotkey assigned,
    // description and keywords stay null, so only the title and key are searchable.
    public override IEnumerable<PreferencesSearchEntry> GetSearchEntries()
    {
        var entries = new List<PreferencesSearchEntry>();
        foreach (var hotkey in ViewModelContext.Hotkeys)
        {
            var key = hotkey.SearchKey;
            var title = hotkey.Command.DisplayName;
            var section = GetSectionKey(hotkey.Command.Category);
            var description = hotkey.Command.Hotkey.IsNone ? null : "Hotkey: " + hotkey.Command.Hotkey.DisplayName;
            var keywords = hotkey.Command.Hotkey.IsNone ? null : "hotkey shortcut " + hotkey.Command.Hotkey.DisplayName;
            entries.Add(CreateSearchEntry(key, title, section, description, keywords));
        }
        return entries;
    }


    public void ResetCategory(CommandCategory cat)
    {
        // Starts empty so that an unlisted category resets nothing.
        IReadOnlyArray<CommandHotkeyViewModel> commands = ReadOnlyArray<CommandHotkeyViewModel>.Empty;
        switch (cat)
        {
            case CommandCategory.General:
                commands = GeneralHotkeys.ReadOnly;
                break;
            case CommandCategory.Annotation:
                commands = AnnotationHotkeys.ReadOnly;
                break;
            case CommandCategory.Presentation:
                commands = PresentationHotkeys.ReadOnly;
                break;
            case CommandCategory.Media:
                commands = MediaHotkeys.ReadOnly;
                break;
            case CommandCategory.Designations:
                commands = DesignationHotkeys.ReadOnly;
                break;
            case CommandCategory.Playback:
                commands = PlaybackHotkeys.ReadOnly;
                break;
        }
        // The copy runs later on the main-thread dispatcher, so this method returns before the
        // rows change. Faults go to HandleFaulted under the settings log aspect instead of
        // reaching the caller.
        OblaRoContext.MainThreadDispatcher.InvokeAsync(() =>
        {
            foreach (var c in commands)
                c.Command.DefaultHotkey.CopyTo(c.Hotkey);
        }).HandleFaulted(LogAspect.Settings);
    }

    public override Task Reload(bool reloadCaseSettings)
    {
        return TaskHelper.InvokeAndReturnAsTask(() =>
        {
            var hotkeys = ViewModelContext.Hotkeys;

            // Hotkeys whose category is not one of the six land in no list and do not appear on
            // the page.
            var general = hotkeys.Where(c => c.Command.Category == CommandCategory.General).ToReadOnly();
            var annotation = hotkeys.Where(c => c.Category == CommandCategory.Annotation).ToReadOnly();
            var pres = hotkeys.Where(c => c.Category == CommandCategory.Presentation).ToReadOnly();
            var media = hotkeys.Where(c => c.Category == CommandCategory.Media).ToReadOnly();
            var desig = hotkeys.Where(c => c.Category == CommandCategory.Designations).ToReadOnly();
            var play = hotkeys.Where(c => c.Category == CommandCategory.Playback).ToReadOnly();

            GeneralHotkeys.SetItems(general);
            AnnotationHotkeys.SetItems(annotation);
            PresentationHotkeys.SetItems(pres);
            MediaHotkeys.SetItems(media);
            DesignationHotkeys.SetItems(desig);
            PlaybackHotkeys.SetItems(play);
        });
    }

    public override bool Validate() => true;

    // Keeps only rows whose hotkey differs from the command default and replaces the whole
    // CustomHotkeys list with them. A row set back to its default drops out of the stored
    // customizations.
    public override Task SaveChanges()
    {
        var all = GeneralHotkeys.ReadOnly
            .Concat(AnnotationHotkeys.ReadOnly, PresentationHotkeys.ReadOnly,
                    MediaHotkeys.ReadOnly, DesignationHotkeys.ReadOnly, PlaybackHotkeys.ReadOnly);

        var settings = all
            .Where(h => !h.Command.DefaultHotkey.IsEquivalent(h.Hotkey))
            .Select(h => new CommandHotkey(h.Command, h.Hotkey));

        OblaRoContext.AppSettings.UserInterface.CustomHotkeys.SetItems(settings.ToReadOnly());
        return Task.CompletedTask;
    }

    // Compares against the command's current hotkey, not its default. Any exception comes back as
    // a faulted task instead of being thrown.
    public override Task<bool> IsDirty()
    {
        try
        {
            var all = GeneralHotkeys.ReadOnly
                .Concat(AnnotationHotkeys.ReadOnly, PresentationHotkeys.ReadOnly,
                        MediaHotkeys.ReadOnly, DesignationHotkeys.ReadOnly, PlaybackHotkeys.ReadOnly);

            var dirty = all.Any(h => !h.Hotkey.IsEquivalent(h.Command.Hotkey));
            return Task.FromResult(dirty);
        }
        catch (Exception ex)
        {
            return Task.FromException<bool>(ex);
        }
    }

    public async Task EditHotkey(CommandHotkeyViewModel hotkeyModel)
    {
        // Commands with a read-only hotkey get a message dialog and are never opened in the
        // editor.
        if (hotkeyModel.Command.IsHotkeyReadOnly)
        {
            await NavigationService.ShowMessageDialog("The hotkey for this command can't be changed.");
            return;
        }
        // Gives the editor a map of every command to its current hotkey. ToDictionary throws if
        // the same command appears twice.
        var allHotkeys = ViewModelContext.Hotkeys.ToDictionary(k => k.Command, v => v.Hotkey);

        var editor = _editHotkeyModelFactory();
        editor.AllCommands = allHotkeys;
        editor.Command = hotkeyModel.Command;
        editor.Hotkey = hotkeyModel.Hotkey;

        // Only a Yes result copies the edited hotkey into the row. Any other result leaves the row
        // as it was.
        if (await editor.ShowDialog() == DialogResult.Yes)
            editor.Hotkey.CopyTo(hotkeyModel.Hotkey);
    }

    // Called once per EditHotkey, so each edit gets its own editor instance.
    private readonly Func<IEditHotkeyViewModel> _editHotkeyModelFactory;
}
