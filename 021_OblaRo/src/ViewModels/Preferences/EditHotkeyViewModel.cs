/*
 * Edits the keyboard shortcut of one command in a dialog. Assigning Command loads that command's
 * current hotkey, and each change to Hotkey reruns conflict detection against AllCommands and
 * raises change notifications for the text and flags derived from it. Clear installs a "none"
 * hotkey from the injected factory, and Reset installs a clone of the command's default. Conflicts
 * are computed only when Hotkey changes, so AllCommands should be assigned before Command.
 */
namespace OblaRo.ViewModels.Preferences;

/// <summary>
///     The view model for editing an individual command's hot key.
/// </summary>
[ServiceRegistration(CreationPolicy.PerDependency, typeof(IEditHotkeyViewModel))]
public class EditHotkeyViewModel : DialogViewModelBase, IEditHotkeyViewModel
{
    private readonly Func<IHotkey> _noneFactory;

    private IHotkey _hotkey;
    private ICommand _command;
    private bool _hasConflict;
    private string _conflicts;


    /// <summary>
    ///     Creates a new instance of <see cref="EditHotkeyViewModel" />.
    /// </summary>
    public EditHotkeyViewModel(Func<IHotkey> noneFactory, IViewModelContext viewModelContext)
        : base(viewModelContext)
    {
        DisplayName = "Edit Keyboard Shortcut";
        _noneFactory = noneFactory;
    }

    public void Clear()
    {
        try
        {
            // The hotkey from the factory reports IsNone, so the conflict state is cleared and
            // IsSet becomes false.
            Hotkey = _noneFactory();
        }
        catch (Exception e)
        {
            Log.Handle(e, LogAspect.Hotkeys, memberName: "Clear");
        }
    }

    public void Reset()
    {
        try
        {
            // Cloning keeps later edits off the command's default; with no Command, Hotkey becomes
            // null.
            Hotkey = Command?.DefaultHotkey.Clone(false);
        }
        catch (Exception e)
        {
            Log.Handle(e, LogAspect.Hotkeys, memberName: "Reset");
        }
    }


    protected void OnHotkeyChanged()
    {
        var all = AllCommands;

        // A null or "none" hotkey, or an empty command map, cannot conflict, so the conflict state
        // is reset.
        if (Hotkey?.IsNone != false || all == null || all.Count == 0)
        {
            HasConflict = false;
            Conflicts = string.Empty;
            return;
        }


        // The edited command is excluded by reference so that its own binding does not count.
        // Example: Ctrl+S is bound to Save and Export, and Save is being edited, so Conflicts
        // becomes "Export".
        var conflicting = all
            .Where(c => !ReferenceEquals(c.Key, Command) && c.Value.IsEquivalent(Hotkey))
            .ToList();

        HasConflict = conflicting.Any();

        if (HasConflict)
        {
            Conflicts = string.Join(", ", conflicting.Select(c => c.Key.DisplayName));
        }
    }
                

    /// <summary>
    ///     Gets or sets the hotkey currently being edited.
    /// </summary>
    public IHotkey Hotkey
    {
        get => _hotkey;
        set
        {
            // When the value is unchanged, nothing is recomputed or notified.
            if (!Notifier.SetProperty(ref _hotkey, value))
                return;

            OnHotkeyChanged();
            OnPropertyChanged(nameof(HotkeyGestureText));
            OnPropertyChanged(nameof(IsOverridden));
            OnPropertyChanged(nameof(IsSet));
        }
    }

    /// <summary>
    ///     Gets the hotkey as a gesture test.
    /// </summary>
    public string HotkeyGestureText
    {
        get => Hotkey?.DisplayName ?? "";
        set { }
    }

    /// <summary>
    ///     Gets the name of the command.
    /// </summary>
    public string CommandName
    {
        get => Command?.DisplayName ?? "";
        set { }
    }

    /// <summary>
    ///     Gets or sets the command being edited.
    /// </summary>
    public ICommand Command
    {
        get => _command;
        set
        {
            if (!Notifier.SetProperty(ref _command, value))
                return;

            // This loads the command's own hotkey object rather than a copy, and the Hotkey setter
            // then checks it for conflicts.
            Hotkey = _command?.Hotkey;
            OnPropertyChanged(nameof(CommandName));
        }
    }

    public IReadOnlyDictionary<ICommand, IHotkey> AllCommands { get; set; }

    public bool HasConflict
    {
        get => _hasConflict;
        set => Notifier.SetProperty(ref _hasConflict, value);
    }

    public string Conflicts
    {
        get => _conflicts;
        set => Notifier.SetProperty(ref _conflicts, value);
    }

    public bool IsOverridden
    {
        get
        {
            if (Command == null)
                return false;

            // True when the edited hotkey differs from the command's default binding.
            return !Command.DefaultHotkey.IsEquivalent(Hotkey);
        }
    }

    /// <summary>
    /// A null hotkey counts as not set, the same as a "none" hotkey.
    /// </summary>
    public bool IsSet => Hotkey?.IsNone == false;
}
