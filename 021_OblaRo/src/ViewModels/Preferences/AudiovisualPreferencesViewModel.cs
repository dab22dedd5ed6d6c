/*
 * Backs the audio and video preferences page. Reload copies the stored audiovisual settings and
 * the hardware encoder options into bindable properties. The view edits those properties through
 * setters that raise change notifications, and SaveChanges writes them back. IsDirty and
 * SaveChanges share one path, SaveChangesInternal: IsDirty runs it against clones of the stored
 * settings and compares the result with the originals. HandlePlaybackDefaultClick overwrites only
 * the playback properties with values from GetDefaults. Until Reload runs, the properties hold
 * their type defaults rather than stored settings.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using OblaRo.Collections;
using OblaRo.Extensions;
using OblaRo.Services;
using OblaRo.Settings;

namespace OblaRo.ViewModels.Preferences
{
    /// <summary>
    /// An MVVM view model class for the <see cref="IAudiovisualPreferencesViewModel"/> type.
    /// </summary>
    [ServiceRegistration(CreationPolicy.Singleton, typeof(IAudiovisualPreferencesViewModel))]
    public sealed class AudiovisualPreferencesViewModel
        : PreferencesSettingsViewModelBase, IAudiovisualPreferencesViewModel
    {
        /// <summary>
        /// Backing fields for the bindable properties; every setter routes through
        /// Notifier.SetProperty so bindings observe the change.
        /// </summary>
        private Option<string>? _selectedHardwareEncoder;
        private bool _isTranscodeSettingsValid;
        private bool _isPlaybackSettingsValid;
        private bool _isProbeSettingsValid;
        private double _cueStep;
        private bool _resumePlaybackAfterCueStep;
        private bool _beginPlaybackWhenPresenting;
        private bool _clearScreenWhenPlaybackCompletes;

        /// <summary>
        /// Initializes a new instance of the <see cref="AudiovisualPreferencesViewModel"/> type.
        /// </summary>
        /// <param name="viewModelContext">A <see cref="IPreferencesViewModelContext"/> containing information about the view model's execution context.</param>
        public AudiovisualPreferencesViewModel(
            IPreferencesViewModelContext viewModelContext) :
            base(viewModelContext)
        {
            // Name shown for this page among the preferences pages.
            DisplayName = "Audio & Video";

            // Synchronize ItemViewModels in read-only collections so that SelectedFoo is properly synchronized.
            this.SetViewSynchronizationEnabled(HardwareEncoders, true);
        }

        //
        // Public Properties
        //
        public Option<string>? SelectedHardwareEncoder
        {
            get { return _selectedHardwareEncoder; }
            set { Notifier.SetProperty(ref _selectedHardwareEncoder, value, nameof(SelectedHardwareEncoder)); }
        }

        public bool IsPlaybackSettingsValid
        {
            get => _isPlaybackSettingsValid;
            set => Notifier.SetProperty(ref _isPlaybackSettingsValid, value, nameof(IsPlaybackSettingsValid));
        }

        public bool IsTranscodeSettingsValid
        {
            get => _isTranscodeSettingsValid;
            set => Notifier.SetProperty(ref _isTranscodeSettingsValid, value, nameof(IsTranscodeSettingsValid));
        }

        public bool IsProbeSettingsValid
        {
            get => _isProbeSettingsValid;
            set => Notifier.SetProperty(ref _isProbeSettingsValid, value, nameof(IsProbeSettingsValid));
        }

        public double CueStep
        {
            get => _cueStep;
            // The incoming value passes through ConstrainNonNegative with 3600 before it is
            // stored, so the stored seconds can differ from what the view assigned;
            // SaveChangesInternal later turns this value into a TimeSpan.
            set => Notifier.SetProperty(ref _cueStep, value.ConstrainNonNegative(3600), nameof(CueStep));
        }

        public bool ResumePlaybackAfterCueStep
        {
            get => _resumePlaybackAfterCueStep;
            set => Notifier.SetProperty(ref _resumePlaybackAfterCueStep, value, nameof(ResumePlaybackAfterCueStep));
        }

        public bool BeginPlaybackWhenPresenting
        {
            get => _beginPlaybackWhenPresenting;
            set => Notifier.SetProperty(ref _beginPlaybackWhenPresenting, value, nameof(BeginPlaybackWhenPresenting));
        }

        public bool ClearScreenWhenPlaybackCompletes
        {
            get => _clearScreenWhenPlaybackCompletes;
            set => Notifier.SetProperty(ref _clearScreenWhenPlaybackCompletes, value, nameof(ClearScreenWhenPlaybackCompletes));
        }

        //
        // Public Read-only Properties
        //

        public Options<string> HardwareEncoders { get; } = new Options<string>();

        //
        // Public Methods
        //

        /// <inheritdoc />
        public async Task HandlePlaybackDefaultClick()
        {
            // Only the four playback properties are reset here. SelectedHardwareEncoder keeps its
            // current value, and nothing reaches the stored settings until SaveChanges runs.
            var defaults = await GetDefaults();
            var defaultSettings = defaults.Audiovisuals;
            // The default TimeSpan is flattened to seconds, for example 5 seconds becomes 5.0,
            // matching the TimeSpan.FromSeconds conversion back in SaveChangesInternal.
            CueStep = defaultSettings.CueStep.TotalSeconds;
            ResumePlaybackAfterCueStep = defaultSettings.ResumePlaybackAfterCueStep;
            BeginPlaybackWhenPresenting = defaultSettings.BeginPlaybackWhenPresenting;
            ClearScreenWhenPlaybackCompletes = defaultSettings.BlankScreenWhenPresentedDesignationCompletes;
        }

        /// <inheritdoc />
        public override async Task Reload(bool reloadCaseSettings)
        {
            // Values are read from the stored settings rather than the defaults, so any unsaved
            // edits in this view are overwritten.
            var settings = ViewModelContext.AppSettings.Audiovisuals;
            var defaults = await GetDefaults();
            _ = defaults.Audiovisuals;
            CueStep = settings.CueStep.TotalSeconds;
            ResumePlaybackAfterCueStep = settings.ResumePlaybackAfterCueStep;
            BeginPlaybackWhenPresenting = settings.BeginPlaybackWhenPresenting;
            ClearScreenWhenPlaybackCompletes = settings.BlankScreenWhenPresentedDesignationCompletes;

            // Push all of our data into the option lists.
            var hwEncoders = settings.Encoder.HardwareDeviceOptions
                .ReadOnly
                .WhereNotNull()
                .Select(o => Option.Create(o.Name, o.Value, false))
                .ToReadOnly();
            // The option list is replaced before the selection is set, so the selected item is one
            // of the listed items.
            HardwareEncoders.SetItems(hwEncoders);
            // Selection prefers the option whose Value equals the stored HardwareDevice and
            // otherwise falls back to the first option. For example, with options A and B and
            // stored device B, B is selected; with an unknown device, A is selected; with an empty
            // list, the selection is null.
            SelectedHardwareEncoder = hwEncoders.FirstOrDefault(v => settings.Encoder.HardwareDevice == v.Value) ?? hwEncoders.FirstOrDefault();
        }

        /// <inheritdoc />
        public override bool Validate()
        {
            var playbackValid = true;
            var transcodeValid = true;
            var probeValid = true;

            // Each flag is published separately so the view can mark the matching section; the
            // returned value is true only when all three are true.
            IsPlaybackSettingsValid = playbackValid;
            IsTranscodeSettingsValid = transcodeValid;
            IsProbeSettingsValid = probeValid;
            return playbackValid && transcodeValid && probeValid;
        }

        /// <inheritdoc />
        public override Task SaveChanges()
            => SaveChangesInternal(AppSettings.Audiovisuals, AppSettings.MediaRegistration);

        /// <inheritdoc />
        public override async Task<bool> IsDirty()
        {
            // Dirty state comes from replaying SaveChangesInternal onto clones and comparing them
            // with the originals. Any property that SaveChangesInternal writes is covered
            // automatically, and the stored settings themselves are left untouched.
            var originalSettings = ViewModelContext.AppSettings.Audiovisuals;
            var currentSettings = originalSettings.Clone(true);
            var originalRegSettings = ViewModelContext.AppSettings.MediaRegistration;
            var currentRegSettings = originalRegSettings.Clone(true);
            await SaveChangesInternal(currentSettings, currentRegSettings);

            // A difference in either settings group marks the page dirty.
            return !originalSettings.IsEquivalent(currentSettings)
                || !originalRegSettings.IsEquivalent(currentRegSettings);
        }

        /// <inheritdoc />
        public override IEnumerable<PreferencesSearchEntry> GetSearchEntries()
            => new List<PreferencesSearchEntry>
            {
                CreateSearchEntry("av.begin-playback-on-present", "Begin playback automatically", "playback.audio-and-video",
                    null, "autoplay play audiovisual video audio present publish"),
                CreateSearchEntry("av.clear-screen-on-playback-end", "Clear screen when playback completes", "playback.audio-and-video",
                    null, "clear screen end finish video"),
                CreateSearchEntry("av.cue-step-seconds", "Cue step", "playback.audio-and-video",
                    "How far to jump forward or backward on a cue step",
                    "cue step skip jump seconds"),
                CreateSearchEntry("av.resume-playback-after-cue-step", "Resume playback after cue step", "playback.audio-and-video",
                    null, null),
                CreateSearchEntry("av.hw-accelerated-encoding", "Audio/video encoding hardware acceleration", "advanced.hardware-acceleration",
                    "The device used for hardware-accelerated video encoding",
                    "gpu graphics video card nvenc quicksync amf media foundation hardware acceleration encoder encoding export ffmpeg"),
            };

        /// <summary>
        /// Copies the view model's current values onto the given settings objects; SaveChanges
        /// passes the live AppSettings objects, while IsDirty passes clones.
        /// </summary>
        private Task SaveChangesInternal(AudiovisualSettings settings, RegistrationSettings regSettings)
        {
            settings.CueStep = TimeSpan.FromSeconds(CueStep);
            settings.ResumePlaybackAfterCueStep = ResumePlaybackAfterCueStep;
            // A null selection sets HardwareDevice to null rather than keeping the previous
            // device.
            settings.Encoder.HardwareDevice = SelectedHardwareEncoder?.Value;
            settings.BeginPlaybackWhenPresenting = BeginPlaybackWhenPresenting;
            settings.BlankScreenWhenPresentedDesignationCompletes = ClearScreenWhenPlaybackCompletes;

            // The work is synchronous; returning a Task lets the asynchronous SaveChanges and
            // IsDirty callers await it.
            return Task.CompletedTask;
        }
    }
}
