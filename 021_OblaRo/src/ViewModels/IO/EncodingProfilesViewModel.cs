using OblaRo.Collections;
using OblaRo.Devices;
using OblaRo.Media;
using OblaRo.Media.Timelines;
using OblaRo.Services;
using OblaRo.Settings;
using OblaRo.Spatial;

namespace OblaRo.ViewModels.IO;

/// <summary>
/// A list of named <see cref="EncodingProfile"/>s with a selected one, commands to add, duplicate, remove and move
/// them, and an editor for the selected profile underneath. Saving writes the list to the encoder settings and saves
/// the settings.
/// </summary>
[ServiceRegistration(CreationPolicy.PerDependency, typeof(IEncodingProfilesViewModel))]
public partial class EncodingProfilesViewModel : DialogViewModelBase, IEncodingProfilesViewModel, IHasDisplay
{
    private EncodingProfileDraft? _selected;
    private string _name = string.Empty;
    private Option<VideoCodec?>? _selectedVideoCodec;
    private Option<SizeI>? _selectedResolutionPreset;
    private string _widthText = string.Empty;
    private string _heightText = string.Empty;
    private string _inputError;
    private bool _fromText;
    private Option<FractionI>? _selectedFrameRate;
    private string _videoKbpsText = string.Empty;
    private Option<AudioCodec>? _selectedAudioCodec;
    private string _audioKbpsText = string.Empty;
    private Option<int>? _selectedSampleRate;
    private Option<int>? _selectedChannels;
    private Option<string>? _selectedFileExtension;
    private bool _reflecting;

    // The draft selected when the dialog opened and its name at that time, and the draft matching the encoder's
    // selected profile name when the dialog opened.
    private EncodingProfileDraft _initial;
    private string _initialName;
    private EncodingProfileDraft _lastUsed;
    private string _editorError;
    private bool _moving;

    /// <summary>The working copies of the profiles, in order.</summary>
    public ObservableList<EncodingProfileDraft> Profiles { get; } = new ObservableList<EncodingProfileDraft>();

    /// <summary>The video codecs the editor offers.</summary>
    public Options<VideoCodec?> VideoCodecs { get; } = new Options<VideoCodec?>();

    /// <summary>The audio codecs the editor offers for the selected video codec.</summary>
    public Options<AudioCodec> AudioCodecs { get; } = new Options<AudioCodec>();

    /// <summary>The frame rates the editor offers (<see cref="EncodingProfileDraft.FrameRateChoices"/>).</summary>
    public Options<FractionI> FrameRates { get; } = new Options<FractionI>();

    /// <summary>
    /// The resolutions the editor offers (<see cref="EncodingProfileDraft.ResolutionChoices"/>); choosing one fills
    /// the <see cref="Width"/> and <see cref="Height"/> fields, and editing either clears the selection if it no
    /// longer matches one.
    /// </summary>
    public Options<SizeI> ResolutionPresets { get; } = new Options<SizeI>();

    /// <summary>The audio sample rates the editor offers (<see cref="EncodingProfileDraft.SampleRateChoices"/>).</summary>
    public Options<int> SampleRates { get; } = new Options<int>();

    /// <summary>The audio channel layouts the editor offers (<see cref="EncodingProfileDraft.ChannelChoices"/>).</summary>
    public Options<int> Channels { get; } = new Options<int>();

    /// <summary>The file extensions the editor offers for the selected codecs.</summary>
    public Options<string> FileExtensions { get; } = new Options<string>();

    public EncodingProfilesViewModel(IViewModelContext viewModelContext) : base(viewModelContext)
    {
        DisplayName    = "Encoding Profiles";
        YesOkCaption   = "Save Changes";
        VideoCodecs.SetItems(EncodingProfileDraft.VideoCodecs
                                                 .Select(c => Option.Create(EncodingProfileDraft.VideoCodecName(c), c))
                                                 .ToReadOnly());
        FrameRates.SetItems(EncodingProfileDraft.FrameRateChoices
                                                .Select(f => Option.Create(f.Name, f.Rate))
                                                .ToReadOnly());
        ResolutionPresets.SetItems(EncodingProfileDraft.ResolutionChoices
                                                       .Select(r => Option.Create(r.Name, r.Size))
                                                       .ToReadOnly());
        SampleRates.SetItems(EncodingProfileDraft.SampleRateChoices
                                                 .Select(r => Option.Create($"{r / 1000d:0.#} kHz", r))
                                                 .ToReadOnly());
        Channels.SetItems(EncodingProfileDraft.ChannelChoices
                                              .Select(c => Option.Create(c == 1 ? "Mono" : "Stereo", c))
                                              .ToReadOnly());
    }

    /// <summary>The encoder settings the dialog edits.</summary>
    private AudiovisualEncoderSettings Encoder => AppSettings.Audiovisuals.Encoder;

    protected override void OnViewAppearing()
    {
        base.OnViewAppearing();

        // A fresh list every opening, so abandoning the dialog leaves it exactly as loaded.
        Profiles.SetItems(Encoder.Profiles.Select(p => new EncodingProfileDraft(p)).ToReadOnly());

        // A preselected name that does not match a profile falls back to the first one.
        string wanted = InitialProfileName ?? Encoder.SelectedProfile.Name;
        // When the wanted name matches nothing, the first draft is selected. An empty list leaves
        // the selection null.
        SelectedProfile = Profiles.ReadOnly.FirstOrDefault(d => d.Name == wanted) ?? Profiles.ReadOnly.FirstOrDefault();
        // This is captured after the assignment so it records the draft the editor actually shows,
        // which may be the fallback.
        _initial        = _selected;
        _initialName    = _selected?.Name;

        string lastUsed = Encoder.SelectedProfileName;
        // This is matched by exact name among the fresh drafts. It stays null when the stored name
        // is not in the list.
        _lastUsed = Profiles.ReadOnly.FirstOrDefault(d => d.Name == lastUsed);
    }

    /// <summary>
    /// The name of the profile to select when the dialog opens; <c>null</c> selects whatever
    /// <see cref="AudiovisualEncoderSettings.SelectedProfile"/> currently selects.
    /// </summary>
    public string InitialProfileName { get; set; }

    /// <summary>The trimmed name of the profile selected when the dialog was saved; <c>null</c> when none was.</summary>
    public string SelectedProfileName { get; private set; }

    /// <summary>
    /// The saved name of the profile selected when the dialog opened, or its name at that time; <c>null</c> when
    /// neither is among the saved profiles.
    /// </summary>
    public string InitialProfileSavedName { get; private set; }

    /// <summary>Whether there is a profile to edit. Raised whenever it changes.</summary>
    public bool HasSelection => _selected != null;

    /// <summary>Whether a profile is selected and it is not the only one.</summary>
    public bool CanRemove => _selected != null && Profiles.Count > 1;

    /// <summary>Whether the selected profile sits below the one above it. Raised whenever it changes.</summary>
    public bool CanMoveSelectedUp => _selected != null && Profiles.IndexOf(_selected) is > 0;

    /// <summary>Whether the selected profile sits above the one below it. Raised whenever it changes.</summary>
    public bool CanMoveSelectedDown => _selected is { } d && Profiles.IndexOf(d) is >= 0 and var i && i < Profiles.Count - 1;

    /// <summary>
    /// The profile the editor below is for. Ignored while the list itself is being changed.
    /// </summary>
    public EncodingProfileDraft? SelectedProfile
    {
        get => _selected;
        set
        {
            // _moving is set while Profiles itself is being changed. A bound list can report a
            // null or passing selection during the change, and ignoring it keeps the editor on the
            // draft that is really selected.
            if (_moving || !Notifier.SetProperty(ref _selected, value))
            {
                return;
            }
            Reflect();
            OnPropertyChanged(nameof(SelectedProfile));
            RaiseSelectionState();
        }
    }

    private void RaiseSelectionState()
    {
        OnPropertyChanged(nameof(HasSelection));
        OnPropertyChanged(nameof(CanRemove));
        OnPropertyChanged(nameof(CanMoveSelectedUp));
        OnPropertyChanged(nameof(CanMoveSelectedDown));
    }

    // ── Add, duplicate, remove, move, reset ───────────────────────────────────────────────

    /// <summary>Adds a default profile (<see cref="EncodingProfile.Default"/>) under a fresh, unused name.</summary>
    public void AddProfile()
        => InsertAndSelect(EncodingProfile.Default with { Name = EncodingProfileDraft.UniqueName("New Profile", Names) });

    /// <summary>
    /// Adds a copy of the selected profile under an unused name. When the draft does not build, its original is
    /// copied.
    /// </summary>
    public void DuplicateSelected()
    {
        EncodingProfileDraft d = _selected;
        if (d == null)
        {
            return;
        }
        // A draft that does not build yet cannot be copied as it stands, so the last saved state
        // of that profile is copied instead.
        EncodingProfile source = d.TryBuild(out EncodingProfile built, out _) ? built : d.Original;
        InsertAndSelect(source with { Name = EncodingProfileDraft.UniqueName(d.Name + " (copy)", Names) });
    }

    private IEnumerable<string> Names => Profiles.ReadOnly.Select(d => d.Name);

    private void InsertAndSelect(EncodingProfile profile)
    {
        EncodingProfileDraft draft = new EncodingProfileDraft(profile);
        // The new draft goes right after the selection. With no selection, or a selection not in
        // the list, it goes at the end.
        int index = _selected == null ? -1 : Profiles.IndexOf(_selected);
        if (index < 0)
        {
            Profiles.Add(draft);
        }
        else
        {
            Profiles.Insert(index + 1, draft);
        }
        SelectedProfile = draft;
    }

    public async Task Remove()
    {
        EncodingProfileDraft draft = _selected;
        // CanRemove keeps at least one profile in the list.
        if (draft == null || !CanRemove)
        {
            return;
        }

        MessageBoxConfig confirm = MessageBox.QuestionWithCancel(
            $"Remove the profile \"{draft.Name}\"?\n\nReset Profiles to Default brings the built-in profiles back.",
            "Remove Profile",
            "Remove",
            "Cancel",
            MessageBoxButtonOrder.Destructive);
        if (await NavigationService.ShowMessageDialog(confirm) != DialogResult.Yes)
        {
            return;
        }

        int index = Profiles.IndexOf(draft);
        _moving = true;
        try
        {
            Profiles.Remove(draft);
        }
        finally
        {
            _moving = false;
        }
        // Clearing the field first makes the assignment below always count as a change, so Reflect
        // runs and the editor reloads for the new selection.
        _selected = null;
        IReadOnlyArray<EncodingProfileDraft> rest = Profiles.ReadOnly;
        // The same index now holds the next profile, or the last one when the removed profile was
        // last. For example, removing index 3 of 4 leaves 3 items and selects Math.Min(3, 2) = 2.
        SelectedProfile = rest.Count == 0 ? null : rest[Math.Min(index, rest.Count - 1)];
    }

    /// <summary>Moves the selected profile up.</summary>
    public void MoveSelectedUp()
        => Move(-1);

    /// <summary>Moves the selected profile down.</summary>
    public void MoveSelectedDown()
        => Move(1);

    private void Move(int delta)
    {
        EncodingProfileDraft draft = _selected;
        if (draft == null)
        {
            return;
        }
        int from = Profiles.IndexOf(draft);
        int to   = from + delta;
        // Moving past either end, or moving a draft no longer in the list, does nothing.
        if (from < 0 || to < 0 || to >= Profiles.Count)
        {
            return;
        }

        _moving = true;
        try
        {
            Profiles.RemoveAt(from);
            Profiles.Insert(to, draft);
        }
        finally
        {
            _moving = false;
        }

        // The selected instance is unchanged, so SetProperty would see no change. Raising it
        // explicitly lets the list re-highlight the item at its new position.
        OnPropertyChanged(nameof(SelectedProfile));   // now at a new index
        RaiseSelectionState();
    }

    /// <summary>
    /// Replaces this session's list with the built-in profiles on their own, throwing away every rename, edit and own
    /// profile. The selection is the first of them.
    /// </summary>
    public async Task ResetToDefaultProfiles()
    {
        MessageBoxConfig confirm = MessageBox.QuestionWithCancel(
            "Reset the profile list to the built-in profiles?\n\nYour own profiles and any edits to the built-in ones will be removed.",
            "Reset Profiles",
            "Reset",
            "Cancel",
            MessageBoxButtonOrder.Destructive);
        if (await NavigationService.ShowMessageDialog(confirm) != DialogResult.Yes)
        {
            return;
        }

        _moving = true;
        try
        {
            Profiles.SetItems(EncodingProfile.BuiltIn.Select(p => new EncodingProfileDraft(p)).ToReadOnly());
        }
        finally
        {
            _moving = false;
        }
        // Every draft is new here, but clearing the field still ensures the assignment below
        // reloads the editor.
        _selected = null;
        // An empty built-in list leaves nothing selected and an empty editor.
        SelectedProfile = Profiles.ReadOnly.FirstOrDefault();
    }

    // ── The editor for the selected profile ───────────────────────────────────────────────
    //
    // Every field below writes to the selected draft through <see cref="Edited"/>, which also re-validates.
    // <see cref="Reflect"/> re-reads them all when the selection changes. The number fields keep their raw text
    // beside the parsed value.

    /// <summary>The selected profile's name.</summary>
    public string Name
    {
        get => _name;
        set
        {
            // A null name is stored as empty so later trimming never meets null.
            if (Notifier.SetProperty(ref _name, value ?? string.Empty))
            {
                Edited(d => d.Name = _name);
            }
        }
    }

    /// <summary>Whether the chosen video codec makes video; "Audio only" does not.</summary>
    public bool HasVideo => _selectedVideoCodec?.Value is not null;

    /// <summary>The video codec.</summary>
    public Option<VideoCodec?>? SelectedVideoCodec
    {
        get => _selectedVideoCodec;
        set
        {
            if (Notifier.SetProperty(ref _selectedVideoCodec, value))
            {
                Edited(d => d.VideoCodec = value?.Value);
                // While reflecting, Reflect refills both lists itself in its own order, so the
                // refill here is skipped.
                if (!_reflecting)
                {
                    // The audio codec and the container only apply to what the codec now is.
                    RefillAudioCodecs();
                    RefillFileExtensions();
                    Revalidate();
                }
                OnPropertyChanged(nameof(HasVideo));
            }
        }
    }

    /// <summary>
    /// The resolution preset the <see cref="Width"/> and <see cref="Height"/> fields currently match; choosing one
    /// writes it to those fields.
    /// </summary>
    public Option<SizeI>? SelectedResolutionPreset
    {
        get => _selectedResolutionPreset;
        set
        {
            // A null preset, meaning no match, never clears Width or Height.
            if (Notifier.SetProperty(ref _selectedResolutionPreset, value) && value is { Value: var r })
            {
                if (!_reflecting)
                {
                    Width = r.Width;
                    Height = r.Height;
                }
            }
        }
    }

    public int? Width
    {
        get => _width;
        set
        {
            if (Notifier.SetProperty(ref _width, value))
            {
                MirrorText(ref _widthText, value, nameof(WidthText));
                Edited(d => d.Width = value);
                SyncResolutionPreset();
            }
        }
    }
    private int? _width;

    public string WidthText
    {
        get => _widthText;
        set => SetNumberText(ref _widthText, value, n => Width = n, "width");
    }

    public int? Height
    {
        get => _height;
        set
        {
            if (Notifier.SetProperty(ref _height, value))
            {
                MirrorText(ref _heightText, value, nameof(HeightText));
                Edited(d => d.Height = value);
                SyncResolutionPreset();
            }
        }
    }
    private int? _height;

    public string HeightText
    {
        get => _heightText;
        set => SetNumberText(ref _heightText, value, n => Height = n, "height");
    }

    /// <summary>The frame rate; defaults to NTSC when none is chosen.</summary>
    public Option<FractionI>? SelectedFrameRate
    {
        get => _selectedFrameRate;
        set
        {
            if (Notifier.SetProperty(ref _selectedFrameRate, value))
            {
                // With no frame rate chosen, the draft gets NTSC instead of null.
                Edited(d => d.FrameRate = value?.Value ?? OblaRo.Media.FrameRates.Ntsc);
            }
        }
    }

    public int? VideoKbps
    {
        get => _videoKbps;
        set
        {
            if (Notifier.SetProperty(ref _videoKbps, value))
            {
                MirrorText(ref _videoKbpsText, value, nameof(VideoKbpsText));
                Edited(d => d.VideoKbps = value);
            }
        }
    }
    private int? _videoKbps;

    public string VideoKbpsText
    {
        get => _videoKbpsText;
        set => SetNumberText(ref _videoKbpsText, value, n => VideoKbps = n, "video bit rate");
    }

    public Option<AudioCodec>? SelectedAudioCodec
    {
        get => _selectedAudioCodec;
        set
        {
            if (Notifier.SetProperty(ref _selectedAudioCodec, value))
            {
                // With no audio codec chosen, the draft gets WmaV2. RefillFileExtensions uses the
                // same fallback so the two stay consistent.
                Edited(d => d.AudioCodec = value?.Value ?? AudioCodec.WmaV2);
                if (!_reflecting)
                {
                    RefillFileExtensions();
                    Revalidate();
                }
            }
        }
    }

    public int? AudioKbps
    {
        get => _audioKbps;
        set
        {
            if (Notifier.SetProperty(ref _audioKbps, value))
            {
                MirrorText(ref _audioKbpsText, value, nameof(AudioKbpsText));
                Edited(d => d.AudioKbps = value);
            }
        }
    }
    private int? _audioKbps;

    public string AudioKbpsText
    {
        get => _audioKbpsText;
        set => SetNumberText(ref _audioKbpsText, value, n => AudioKbps = n, "audio bit rate");
    }

    public Option<int>? SelectedSampleRate
    {
        get => _selectedSampleRate;
        set
        {
            if (Notifier.SetProperty(ref _selectedSampleRate, value))
            {
                Edited(d => d.SampleRate = value?.Value);
            }
        }
    }

    public Option<int>? SelectedChannels
    {
        get => _selectedChannels;
        set
        {
            if (Notifier.SetProperty(ref _selectedChannels, value))
            {
                Edited(d => d.Channels = value?.Value);
            }
        }
    }

    public Option<string>? SelectedFileExtension
    {
        get => _selectedFileExtension;
        set
        {
            if (Notifier.SetProperty(ref _selectedFileExtension, value))
            {
                Edited(d => d.FileExtension = value?.Value ?? string.Empty);
            }
        }
    }

    /// <summary>
    /// Why the selected profile cannot be saved; the window shows it instead of closing, so the fields above are
    /// where the fix happens.
    /// </summary>
    public string EditorError
    {
        get => _editorError;
        private set
        {
            if (Notifier.SetProperty(ref _editorError, value))
            {
                OnPropertyChanged(nameof(HasEditorError));
            }
        }
    }

    /// <summary>Whether <see cref="EditorError"/> has anything to show.</summary>
    public bool HasEditorError => _editorError != null;

    /// <summary>
    /// Rewrites a drafted text field from its value when that value changed by other means, keeping what the user
    /// is typing.
    /// </summary>
    private void MirrorText(ref string text, int? value, string propertyName)
    {
        if (_fromText)
        {
            return;
        }
        // Invariant formatting matches the invariant parsing in SetNumberText, so the text reads
        // back as the same number.
        text = value?.ToString(System.Globalization.CultureInfo.InvariantCulture) ?? string.Empty;
        OnPropertyChanged(propertyName);
    }

    /// <summary>
    /// Parses a nullable-integer editor's text; text that is not an integer marks the pane instead, and nothing
    /// replaces the value until there is one to write.
    /// </summary>
    private void SetNumberText(ref string field, string text, Action<int?> apply, string what, [System.Runtime.CompilerServices.CallerMemberName] string propertyName = null!)
    {
        field = text ?? string.Empty;
        // While this flag is set, MirrorText leaves the typed text alone. Text like " 12" or "012"
        // therefore stays as typed instead of being rewritten to "12".
        _fromText = true;
        try
        {
            if (string.IsNullOrWhiteSpace(field))
            {
                _inputError = null;
                apply(null);
            }
            else if (int.TryParse(field.Trim(), System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out int n))
            {
                _inputError = null;
                apply(n);
            }
            else
            {
                // Text that does not parse leaves the last parsed value in the draft. Only this
                // error marks the pane until the text parses or is cleared.
                _inputError = $"Enter a whole number for the {what}.";
            }
        }
        finally
        {
            _fromText = false;
        }
        // This runs even when the parsed value did not change, so a typing error set or cleared
        // above always reaches EditorError.
        Revalidate();
        OnPropertyChanged(propertyName);
    }

    /// <summary>Applies one field change to the selected draft, then re-validates it. No-op while the pane reloads itself.</summary>
    private void Edited(Action<EncodingProfileDraft> apply)
    {
        // With no selection, edits go nowhere, and the pane's fields just hold what was typed.
        if (_reflecting || _selected is not { } d)
        {
            return;
        }
        apply(d);
        Revalidate();
    }

    private void Revalidate()
    {
        if (_reflecting)
        {
            return;
        }
        EncodingProfileDraft d = _selected;
        if (d == null)
        {
            _inputError = null;
            EditorError = null;
            return;
        }
        // A text field that does not parse outranks whatever the draft's own build reports.
        EditorError = _inputError ?? (d.TryBuild(out _, out string reason) ? null : reason);
    }

    /// <summary>Puts the selected draft into the editor, suppressing the handlers each field change would otherwise write back to it.</summary>
    private void Reflect()
    {
        _reflecting = true;
        _inputError = null;
        try
        {
            EncodingProfileDraft d = _selected;
            Name = d?.Name ?? string.Empty;
            SelectedVideoCodec = VideoCodecs.FirstOrDefault(o => o?.Value == d?.VideoCodec);
            RefillAudioCodecs();
            // RefillAudioCodecs does not choose a selection while reflecting, so it is chosen
            // here. A codec the video codec no longer offers falls back to the first one offered.
            SelectedAudioCodec = AudioCodecs.FirstOrDefault(o => o?.Value == d?.AudioCodec) ?? AudioCodecs.FirstOrDefault();
            RefillFileExtensions();
            SelectedFileExtension = FileExtensions.FirstOrDefault(o => string.Equals(o?.Value, d?.FileExtension, StringComparison.OrdinalIgnoreCase))
                                 ?? FileExtensions.FirstOrDefault();

            Width  = d?.Width;
            Height = d?.Height;
            // The Width and Height setters only sync the preset when their value changes. When the
            // new draft has the same size as the previous one, only this call re-points the
            // preset.
            SyncResolutionPreset();
            SelectedFrameRate = FrameRates.FirstOrDefault(o => Nullable.Equals(o?.Value, d?.FrameRate)) ?? FrameRates.FirstOrDefault();
            VideoKbps = d?.VideoKbps;
            AudioKbps = d?.AudioKbps;
            SelectedSampleRate = SampleRates.FirstOrDefault(o => o?.Value == d?.SampleRate) ?? SampleRates.FirstOrDefault();
            SelectedChannels   = Channels.FirstOrDefault(o => o?.Value == d?.Channels) ?? Channels.FirstOrDefault();
            OnPropertyChanged(nameof(HasVideo));
        }
        finally
        {
            _reflecting = false;
        }
        // Revalidate returns early while _reflecting is set, so it must run after the flag is
        // cleared.
        Revalidate();
    }

    /// <summary>The audio codecs the video codec chosen above allows; keeps the selection when it is offered still.</summary>
    private void RefillAudioCodecs()
    {
        AudioCodec? current = _selectedAudioCodec?.Value;
        AudioCodecs.SetItems(EncodingProfileDraft.AudioCodecsFor(_selectedVideoCodec?.Value)
                                                 .Select(c => Option.Create(EncodingProfileDraft.AudioCodecName(c), c))
                                                 .ToReadOnly());
        if (!_reflecting)
        {
            // A codec that is still offered stays selected. Otherwise the first one offered is
            // chosen, or null when none is.
            SelectedAudioCodec = AudioCodecs.FirstOrDefault(o => o?.Value == current) ?? AudioCodecs.FirstOrDefault();
        }
    }

    /// <summary>The file extensions the codecs chosen above allow; keeps the selection when it is offered still.</summary>
    private void RefillFileExtensions()
    {
        string current = _selectedFileExtension?.Value;
        AudioCodec audio = _selectedAudioCodec?.Value ?? AudioCodec.WmaV2;
        FileExtensions.SetItems(EncodingProfileDraft.FileExtensionsFor(_selectedVideoCodec?.Value, audio).Select(e => Option.Create(e, e))
                                                    .ToReadOnly());
        if (!_reflecting)
        {
            // Extensions are matched ignoring case, so "MP4" keeps "mp4" selected.
            SelectedFileExtension = FileExtensions.FirstOrDefault(o => string.Equals(o?.Value, current, StringComparison.OrdinalIgnoreCase))
                                 ?? FileExtensions.FirstOrDefault();
        }
    }

    /// <summary>
    /// Points the preset list at the preset the current <see cref="Width"/> and <see cref="Height"/> match, or at
    /// none; without suppressing, choosing a preset would write the field back and re-select what was just chosen.
    /// </summary>
    private void SyncResolutionPreset()
    {
        // The previous value of the flag is saved and restored rather than simply cleared. This
        // call can happen inside Reflect, and Reflect's suppression must stay on afterwards.
        bool was = _reflecting;
        _reflecting = true;
        try
        {
            // This yields null when no preset matches or when either size is null. The preset
            // setter only writes fields for a non-null preset, so the typed size survives.
            SelectedResolutionPreset = ResolutionPresets.FirstOrDefault(o => o is { Value: var r } && r.Width == _width && r.Height == _height);
        }
        finally
        {
            _reflecting = was;
        }
    }

    // ── Save/cancel ───────────────────────────────────────────────────────────────────────

    protected override Task<bool> ValidateYesResult()
    {
        if (_inputError != null)
        {
            EditorError = _inputError;
            return Task.FromResult(false);
        }
        HashSet<string> seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (EncodingProfileDraft d in Profiles.ReadOnly)
        {
            // A draft that fails to build is reported before the duplicate check, and its name is
            // never added. Names are trimmed and compared ignoring case, so "HD" and "hd " clash.
            if (!d.TryBuild(out EncodingProfile _, out string reason) || !seen.Add(d.Name.Trim()))
            {
                // Selecting the offending draft reloads the editor, which clears any input error,
                // and the error is set after that so it stays visible.
                SelectedProfile = d;
                // The reason is null only when the build succeeded, which means the duplicate name
                // is the failure.
                EditorError     = reason ?? $"Two profiles are named \"{d.Name.Trim()}\"; give one another name.";
                return Task.FromResult(false);
            }
        }
        return Task.FromResult(true);
    }

    protected override async Task OnYesResult()
    {
        List<EncodingProfile> built = new List<EncodingProfile>(Profiles.Count);
        foreach (EncodingProfileDraft d in Profiles.ReadOnly)
        {
            // ValidateYesResult has already required every draft to build, so this filter is
            // expected to keep them all.
            if (d.TryBuild(out EncodingProfile profile, out _))
            {
                built.Add(profile);
            }
        }
        Encoder.Profiles     = built.AsReadOnlyArray();
        // A null selection saves as null.
        SelectedProfileName  = _selected?.Name.Trim();
        InitialProfileSavedName = SavedNameOf(_initial, _initialName);
        // The settings' last-used name follows a rename of that profile. When the profile was
        // removed, the stored name is left as it was.
        if (_lastUsed is { } lastUsed && SavedNameOf(lastUsed, null) is { } name)
        {
            Encoder.SelectedProfileName = name;
        }
        await AppSettings.Save();
    }

    /// <summary>
    /// The trimmed name of <paramref name="draft"/> when it is still in the list and among the saved
    /// <see cref="AudiovisualEncoderSettings.Profiles"/>; otherwise <paramref name="nameAtOpen"/> when a saved
    /// profile has that name; otherwise <c>null</c>.
    /// </summary>
    private string SavedNameOf(EncodingProfileDraft draft, string nameAtOpen)
    {
        // A draft counts only while it is still in the list. A removed draft's name could
        // otherwise match a different saved profile.
        if (draft != null && Profiles.IndexOf(draft) is >= 0)
        {
            string named = draft.Name.Trim();
            if (Encoder.TryFindProfile(named, out _))
            {
                return named;
            }
        }
        return Encoder.TryFindProfile(nameAtOpen, out _) ? nameAtOpen : null;
    }
}
