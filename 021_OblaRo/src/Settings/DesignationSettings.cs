using System;
using System.Collections.Generic;
using CommunityToolkit.Mvvm.ComponentModel;
using JetBrains.Annotations;
using OblaRo.Collections;
using OblaRo.Drawing;
using OblaRo.Extensions;
using OblaRo.Models;
using OblaRo.Properties;
using OblaRo.Spatial;
using OblaRo.ViewModels.Designations;
using Color = OblaRo.Drawing.Color;

namespace OblaRo.Settings;

/// <summary>
/// Holds the designation preferences. The constructor applies the defaults, so a new instance is
/// never left with the empty priority list or zeroed time spans.
/// </summary>
[UsedImplicitly]
public class DesignationSettings : Settings<DesignationSettings>
{
    /// <summary>
    /// Each read builds a new instance, so callers can change it without touching the copy in
    /// DefaultHighlighters. Its Id 9 matches the OverlapHighlighterId default and the last entry of
    /// the default priority list.
    /// </summary>
    public static HighlighterSettings DefaultOverlapHighlighter => new()
    {
        Id = 9,
        Color = new Color("#393"),
        Group = HighlighterGroup.Overlap,
        Description = "Overlaps"
    };

    /// <summary>
    /// Ids 1 to 9 cover the eight default designation highlighters plus the overlap highlighter, in
    /// that order. One shared read-only array is reused on every reset.
    /// </summary>
    private static readonly IReadOnlyArray<int> DefaultRemoveOverlapsHighlighterPriority = ReadOnlyArray.AsReadOnlyArray(1, 2, 3, 4, 5, 6, 7, 8, 9);
    /// <summary>
    /// Empty only until SetDefaults runs from the constructor.
    /// </summary>
    private IReadOnlyArray<int> _removeOverlapsHighlighterPriority = ReadOnlyArray<int>.Empty;

    private TimeSpan _pauseIndicatorThreshold;
    private bool _showTranscriptSearch;
    private TimeSpan _tuningPrerollTime;
    private VideoPositionPreset _videoPosition;
    private VideoSizePreset _videoSize;
    private ScriptSplitMethod _splitMethod;
    private string _splitNameFormat;
    private TimeSpan _cueStep;
    private bool _resumePlaybackAfterCueStep;
    private TimeSpan _linkPadding;
    private bool _isWizardAutoUpdateEnabled;
    private bool _isWizardBackupExistingEnabled;
    private bool _useSplitScreenForDynamicLinks;
    private bool _isDesignationEditorWaveformHidden;
    private bool _isTranscriptSyncherWaveformHidden;
    private bool _prefetchDesignationMedia;
    private TimeSpan _prefetchDelay;
    private bool _autoOpenDashboardWhenPresenting;
    private bool _blankScreenWhenPresentedDesignationCompletes;
    private bool _isLinkDefaultSplitScreen;
    private bool _removeOverlapsBackupBeforeSaving;
    private int _overlapHighlighterId;
    private RemoveDesignationOverlapsMethod _removeOverlapsMethod;
    private bool _isTranscriptViewerTimecodeColumnVisible;
    private bool _isTranscriptViewerPageLineColumnVisible;
    private bool _beginPlaybackWhenPresenting;
    private int _maxSyncBackupCount;
    private bool _enableDocumentLinks;
    private TimeSpan _transcriptSyncherAutoSaveInterval;
    private bool _allowOnTheFlyLinksWithShowMedia;

    public ObservableList<HighlighterSettings> DefaultHighlighters { get; } = [];

    public ObservableList<float> TranscriptTextSizes { get; } = [];

    public TextStyle TranscriptTextStyle { get; } = new();

    public Options<string> DesignationScriptSplitNameFormats { get; } = new();

    /// <summary>
    /// Gets or sets the <see cref="TimeSpan"/> value used for setting the padding of designation links
    /// </summary>
    public TimeSpan LinkPadding
    {
        get => _linkPadding;
        set => Notifier.SetProperty(ref _linkPadding, value);
    }

    /// <summary>
    /// Gets or sets the <see cref="TimeSpan"/> value above which the pause indicator will display, reducing legibility
    /// </summary>
    public TimeSpan PauseIndicatorThreshold
    {
        get => _pauseIndicatorThreshold;
        set => Notifier.SetProperty(ref _pauseIndicatorThreshold, value);
    }

    /// <summary>
    ///     Gets or sets the boolean value indicating whether the transcript edit search bar is visible by default
    /// </summary>
    public bool ShowTranscriptSearch
    {
        get => _showTranscriptSearch;
        set => Notifier.SetProperty(ref _showTranscriptSearch, value);
    }

    /// <summary>
    ///     Gets or sets the boolean value indicating whether the transcript viewer should have the timecode column visible
    /// </summary>
    public bool IsTranscriptViewerTimecodeColumnVisible
    {
        get => _isTranscriptViewerTimecodeColumnVisible;
        set => Notifier.SetProperty(ref _isTranscriptViewerTimecodeColumnVisible, value);
    }

    /// <summary>
    ///     Gets or sets the boolean value indicating whether the transcript viewer should have the video page and line
    ///     columns visible
    /// </summary>
    public bool IsTranscriptViewerPageLineColumnVisible
    {
        get => _isTranscriptViewerPageLineColumnVisible;
        set => Notifier.SetProperty(ref _isTranscriptViewerPageLineColumnVisible, value);
    }

    /// <summary>
    ///     Gets or sets a value indicating whether dynamic transcript links should be created as split-screen links by
    ///     default
    /// </summary>
    public bool IsLinkDefaultSplitScreen
    {
        get => _isLinkDefaultSplitScreen;
        set => Notifier.SetProperty(ref _isLinkDefaultSplitScreen, value);
    }

    /// <summary>
    /// Gets or sets the <see cref="TimeSpan"/> value indicating the length of the pre-roll video that plays before a designation
    /// </summary>
    public TimeSpan TuningPrerollTime
    {
        get => _tuningPrerollTime;
        set
        {
            // Continues only when the value actually changed. The seconds view derives from this
            // field, so its change is raised here as well.
            if (!Notifier.SetProperty(ref _tuningPrerollTime, value, out var oldValue, true)) return;

            OnPropertyChanged(nameof(TuningPrerollSeconds));
            OnPropertyChanged(nameof(TuningPrerollTime));
        }
    }

    /// <summary>
    /// Gets or sets the designation video tuning pre-roll length in seconds.
    /// </summary>
    public double TuningPrerollSeconds
    {
        // Setting TuningPrerollTime directly does not apply the floor below, so the floor holds
        // only for values written through this property.
        get => TuningPrerollTime.TotalSeconds;
        set
        {
            // Any value below Constants.DesignationPrerollThresholdLimit is raised to that limit.
            // NaN is not less than the limit, so it goes to TimeSpan.FromSeconds, which throws.
            if (value < Constants.DesignationPrerollThresholdLimit)
            {
                TuningPrerollTime = TimeSpan.FromSeconds(Constants.DesignationPrerollThresholdLimit);
            }
            else
            {
                TuningPrerollTime = TimeSpan.FromSeconds(value);
            }
        }
    }

    /// <summary>
    /// Gets or sets the transcript video position for playing back designation video files, using names and corresponding values of the <see cref="VideoPositionPreset"/> enumeration
    /// </summary>
    public VideoPositionPreset VideoPosition
    {
        get => _videoPosition;
        set
        {
            // Position and size together decide where the video is drawn, so an actual change
            // raises PresentationSettingsChanged before the property notification.
            if (!Notifier.SetProperty(ref _videoPosition, value, out var oldValue, true)) return;

            OnPresentationSettingsChanged();
            OnPropertyChanged(nameof(VideoPosition));
        }
    }

    /// <summary>
    /// Gets or sets the transcript video size for playing back designation video files, using names and corresponding values of the <see cref="VideoSizePreset"/> enumeration
    /// </summary>
    public VideoSizePreset VideoSize
    {
        get => _videoSize;
        set
        {
            // Raises the same presentation event as VideoPosition, because ToNormalizedOffset
            // depends on both values.
            if (!Notifier.SetProperty(ref _videoSize, value, out var oldValue, true)) return;

            OnPresentationSettingsChanged();
            OnPropertyChanged(nameof(VideoSize));
        }
    }

    /// <summary>
    ///     Gets or sets a value indicating whether a secondary video (and six-axis) playback device will be used for dynamic
    ///     links
    ///     (split-screen links) if one is available
    /// </summary>
    public bool UseSplitScreenForDynamicLinks
    {
        get => _useSplitScreenForDynamicLinks;
        set => Notifier.SetProperty(ref _useSplitScreenForDynamicLinks, value);
    }

    public bool IsDesignationEditorWaveformHidden
    {
        get => _isDesignationEditorWaveformHidden;
        set => Notifier.SetProperty(ref _isDesignationEditorWaveformHidden, value);
    }

    public bool IsTranscriptSyncherWaveformHidden
    {
        get => _isTranscriptSyncherWaveformHidden;
        set => Notifier.SetProperty(ref _isTranscriptSyncherWaveformHidden, value);
    }

    /// <summary>
    ///     Gets or sets the boolean value indicating whether the wizard should automatically restart itself when the app
    ///     updates
    /// </summary>
    public bool IsWizardAutoUpdateEnabled
    {
        get => _isWizardAutoUpdateEnabled;
        set => Notifier.SetProperty(ref _isWizardAutoUpdateEnabled, value);
    }

    /// <summary>
    ///     Gets or sets a value indicating whether the wizard should automatically back-up existing designation files when
    ///     starting the wizard.
    /// </summary>
    public bool IsWizardBackupExistingEnabled
    {
        get => _isWizardBackupExistingEnabled;
        set => Notifier.SetProperty(ref _isWizardBackupExistingEnabled, value);
    }

    /// <summary>
    ///     Gets or sets the boolean value indicating whether to prefetch designation media for upcoming designations after a
    ///     specified duration
    /// </summary>
    public bool PrefetchDesignationMedia
    {
        get => _prefetchDesignationMedia;
        set => Notifier.SetProperty(ref _prefetchDesignationMedia, value);
    }

    /// <summary>
    ///     Gets or sets the delay after designation playback starts before prefetching upcoming designation media
    /// </summary>
    public TimeSpan PrefetchDelay
    {
        get => _prefetchDelay;
        set => Notifier.SetProperty(ref _prefetchDelay, value);
    }

    public TimeSpan CueStep
    {
        get => _cueStep;
        set => Notifier.SetProperty(ref _cueStep, value);
    }

    public bool ResumePlaybackAfterCueStep
    {
        get => _resumePlaybackAfterCueStep;
        set => Notifier.SetProperty(ref _resumePlaybackAfterCueStep, value);
    }

    public ScriptSplitMethod DesignationScriptSplitMethod
    {
        get => _splitMethod;
        set => Notifier.SetProperty(ref _splitMethod, value);
    }

    public string DesignationScriptSplitNameFormat
    {
        get => _splitNameFormat;
        set => Notifier.SetProperty(ref _splitNameFormat, value);
    }

    public bool AutoOpenDashboardWhenPresenting
    {
        get => _autoOpenDashboardWhenPresenting;
        set => Notifier.SetProperty(ref _autoOpenDashboardWhenPresenting, value);
    }

    public bool BlankScreenWhenPresentedDesignationCompletes
    {
        get => _blankScreenWhenPresentedDesignationCompletes;
        set => Notifier.SetProperty(ref _blankScreenWhenPresentedDesignationCompletes, value);
    }

    /// <summary>
    ///     Gets or sets the id of the <see cref="HighlighterSettings" /> object that controls the style of overlaps when
    ///     highlighted
    /// </summary>
    public int OverlapHighlighterId
    {
        get => _overlapHighlighterId;
        set => Notifier.SetProperty(ref _overlapHighlighterId, value);
    }

    /// <summary>
    ///     Gets or sets an array of integers representing prioritized highlighter ids to consider when removing overlapping
    ///     words from transcripts
    /// </summary>
    public IReadOnlyArray<int> RemoveOverlapsHighlighterPriority
    {
        get => _removeOverlapsHighlighterPriority;
        set => Notifier.SetProperty(ref _removeOverlapsHighlighterPriority, value);
    }

    /// <summary>
    ///     Gets or sets a value indicating whether to save a back-up of script files (dcs, sgm, txt) before using Remove
    ///     Overlaps in the Designation Editor or Transcript Syncher
    /// </summary>
    public bool RemoveOverlapsBackupBeforeSaving
    {
        get => _removeOverlapsBackupBeforeSaving;
        set => Notifier.SetProperty(ref _removeOverlapsBackupBeforeSaving, value);
    }

    public RemoveDesignationOverlapsMethod RemoveOverlapsMethod
    {
        get => _removeOverlapsMethod;
        set => Notifier.SetProperty(ref _removeOverlapsMethod, value);
    }

    /// <summary>
    ///     Gets or sets the boolean value indicating whether playback should start immediately in the Transcript Viewer or
    ///     Presenter when a designation begins presentation
    /// </summary>
    public bool BeginPlaybackWhenPresenting
    {
        get => _beginPlaybackWhenPresenting;
        set => Notifier.SetProperty(ref _beginPlaybackWhenPresenting, value);
    }

    /// <summary>
    ///     Gets or sets the boolean value indicating whether video links to documents are enabled
    /// </summary>
    public bool EnableDocumentLinks
    {
        get => _enableDocumentLinks;
        set => Notifier.SetProperty(ref _enableDocumentLinks, value);
    }

    /// <summary>
    ///     Gets or sets the maximum number of sync backups (from undo operations) that can be saved before being culled
    /// </summary>
    public int MaxSyncBackupCount
    {
        get => _maxSyncBackupCount;
        set => Notifier.SetProperty(ref _maxSyncBackupCount, value);
    }

    /// <summary>
    ///     Gets or sets a <see cref="TimeSpan" /> value indicating the interval at which transcript syncher will auto-save
    ///     files to protect against data loss
    /// </summary>
    public TimeSpan TranscriptSyncherAutoSaveInterval
    {
        get => _transcriptSyncherAutoSaveInterval;
        set => Notifier.SetProperty(ref _transcriptSyncherAutoSaveInterval, value);
    }

    /// <summary>
    ///     Gets or sets a value indicating whether to allow playback of designation videos as split screen with media on
    ///     library shows
    /// </summary>
    public bool AllowOnTheFlyLinksWithShowMedia
    {
        get => _allowOnTheFlyLinksWithShowMedia;
        set => Notifier.SetProperty(ref _allowOnTheFlyLinksWithShowMedia, value);
    }

    public OblaRo.Drawing.TextStyle TranscriptUnsynchedTextStyle { get; } = new();

    public ScrollingTextSettings ScrollingTextSettings { get; } = new();

    public TranscriptToolbarSettings TranscriptToolbarSettings { get; } = new();

    /// <summary>
    ///     Initializes a new instance of the <see cref="DesignationSettings"/> class.
    ///     Event handlers are established to notify listeners of <see cref="PresentationSettingsChanged"/> events.
    /// </summary>
    public DesignationSettings()
    {
        // SetDefaults is sealed, so this call from the constructor always runs the implementation
        // in this class.
        SetDefaults();

        // Removing the handler before adding it keeps it attached at most once.
        // ScrollingTextSettings is get-only, so the instance it is attached to never changes.
        ScrollingTextSettings.PresentationSettingsChanged -= HandleScrollingTextPresentationSettingsChanged;
        ScrollingTextSettings.PresentationSettingsChanged += HandleScrollingTextPresentationSettingsChanged;
    }

    /// <summary>
    /// Resets only the members assigned here. ShowTranscriptSearch, UseSplitScreenForDynamicLinks,
    /// both waveform flags and BlankScreenWhenPresentedDesignationCompletes keep their current
    /// values.
    /// </summary>
    public sealed override void SetDefaults()
    {
        AutoOpenDashboardWhenPresenting = true;
        MaxSyncBackupCount = 3;
        TranscriptSyncherAutoSaveInterval = Constants.TranscriptSyncherAutoSaveIntervalDefault;
        PauseIndicatorThreshold = Constants.PauseIndicatorThresholdDefault;
        // Goes through the seconds setter, so if the threshold limit is above 2 the stored default
        // becomes the limit.
        TuningPrerollSeconds = 2;

        LinkPadding = TimeSpan.FromMilliseconds(100);
        IsLinkDefaultSplitScreen = false;

        // Must match the Id of DefaultOverlapHighlighter, which this method adds as the last
        // default highlighter.
        OverlapHighlighterId = 9;
        RemoveOverlapsHighlighterPriority = DefaultRemoveOverlapsHighlighterPriority;
        RemoveOverlapsBackupBeforeSaving = false;
        RemoveOverlapsMethod = RemoveDesignationOverlapsMethod.ByHighlighterPriority;

        BeginPlaybackWhenPresenting = true;
        AllowOnTheFlyLinksWithShowMedia = true;

        IsTranscriptViewerPageLineColumnVisible = true;
        IsTranscriptViewerTimecodeColumnVisible = false;

        TranscriptToolbarSettings.SetDefaults();

        CueStep = TimeSpan.FromSeconds(10);
        ResumePlaybackAfterCueStep = true;

        IsWizardAutoUpdateEnabled = true;
        IsWizardBackupExistingEnabled = true;

        VideoPosition = VideoPositionPreset.TopLeft;
        VideoSize = VideoSizePreset.EighthScreen;

        PrefetchDesignationMedia = true;
        PrefetchDelay = TimeSpan.FromSeconds(1);

        TranscriptTextStyle.Format.FontSize = 12f;
        // Includes 12, the default font size set just above, so the default appears in the size
        // choices.
        TranscriptTextSizes.SetItems(ReadOnlyArray.AsReadOnlyArray(8f, 9f, 10f, 11f, 12f, 14f, 16f, 18f, 20f, 22f, 24f, 28f, 36f));

        TranscriptUnsynchedTextStyle.Fill = new SolidColorBrush("#000000");
        TranscriptUnsynchedTextStyle.Format.IsItalic = true;
        TranscriptUnsynchedTextStyle.Opacity = 0.5f;

        ScrollingTextSettings.SetDefaults();

        // Creates new highlighter instances on every reset. Odd ids are Defendant and even ids are
        // Plaintiff, and the overlap highlighter comes last as id 9.
        DefaultHighlighters.SetItems([
            new HighlighterSettings
            {
                Id = 1,
                Color = Colors.Blue,
                Group = HighlighterGroup.Defendant,
                Description = Resources.Highlighter_OurDesignations
            },

            new HighlighterSettings
            {
                Id = 2,
                Color = Colors.Red,
                Group = HighlighterGroup.Plaintiff,
                Description = Resources.Highlighter_TheirDesignations
            },

            new HighlighterSettings
            {
                Id = 3,
                Color = Colors.DarkGreen,
                Group = HighlighterGroup.Defendant,
                Description = Resources.Highlighter_OurCounters
            },

            new HighlighterSettings
            {
                Id = 4,
                Color = Colors.Orange,
                Group = HighlighterGroup.Plaintiff,
                Description = Resources.Highlighter_TheirCounters
            },

            new HighlighterSettings
            {
                Id = 5,
                Color = Colors.LightGreen,
                Group = HighlighterGroup.Defendant,
                Description = Resources.Highlighter_OurCounterCounters
            },

            new HighlighterSettings
            {
                Id = 6,
                Color = Colors.LightMagenta,
                Group = HighlighterGroup.Plaintiff,
                Description = Resources.Highlighter_TheirCounterCounters
            },

            new HighlighterSettings
            {
                Id = 7,
                Color = Colors.DarkMagenta,
                Group = HighlighterGroup.Defendant,
                Description = Resources.Highlighter_OurConditionals
            },

            new HighlighterSettings
            {
                Id = 8,
                Color = Colors.Yellow,
                Group = HighlighterGroup.Plaintiff,
                Description = Resources.Highlighter_TheirConditionals
            },

            DefaultOverlapHighlighter
        ]);

        EnableDocumentLinks = true;

        // Designation script splitting options
        DesignationScriptSplitMethod = ScriptSplitMethod.SplitAll;

        // The bracketed tokens are placeholders that the split naming fills in. Name and
        // description are null for all three.
        var options = ReadOnlyArray.AsReadOnlyArray(
            Option.Create<string>("[LN], [FI] [BPG]:[BLN] - [EPG]:[ELN]", null, null),
            Option.Create<string>("[LN][FI]-[BPG]:[BLN]", null, null),
            Option.Create<string>("[FI][LI] [BPG]:[BLN]-[EPG]:[ELN]", null, null));

        DesignationScriptSplitNameFormats.SetItems(options);
        // The first format is the default selection. The literal above gives it a non-null value,
        // which the null-forgiving operator relies on.
        DesignationScriptSplitNameFormat = options[0].Value!;
    }

    /// <summary>
    /// Copies only the members assigned here. TranscriptTextSizes is not copied.
    /// </summary>
    public override void CopyTo(DesignationSettings destination, bool deepCopy = false)
    {
        destination.AutoOpenDashboardWhenPresenting = AutoOpenDashboardWhenPresenting;
        destination.PauseIndicatorThreshold = PauseIndicatorThreshold;
        destination.IsLinkDefaultSplitScreen = IsLinkDefaultSplitScreen;
        destination.ShowTranscriptSearch = ShowTranscriptSearch;
        // Assigned as a TimeSpan, so the value is copied as is without the seconds floor.
        destination.TuningPrerollTime = TuningPrerollTime;
        // Each of these two assignments can raise PresentationSettingsChanged on the destination,
        // so copying can fire that event twice.
        destination.VideoPosition = VideoPosition;
        destination.VideoSize = VideoSize;
        destination.IsTranscriptViewerTimecodeColumnVisible = IsTranscriptViewerTimecodeColumnVisible;
        destination.IsTranscriptViewerPageLineColumnVisible = IsTranscriptViewerPageLineColumnVisible;

        destination.IsWizardAutoUpdateEnabled = IsWizardAutoUpdateEnabled;
        destination.IsWizardBackupExistingEnabled = IsWizardBackupExistingEnabled;
        destination.LinkPadding = LinkPadding;
        destination.CueStep = CueStep;
        destination.ResumePlaybackAfterCueStep = ResumePlaybackAfterCueStep;

        destination.DesignationScriptSplitMethod = DesignationScriptSplitMethod;
        destination.DesignationScriptSplitNameFormat = DesignationScriptSplitNameFormat;
        destination.BlankScreenWhenPresentedDesignationCompletes = BlankScreenWhenPresentedDesignationCompletes;

        destination.PrefetchDelay = PrefetchDelay;
        destination.PrefetchDesignationMedia = PrefetchDesignationMedia;

        destination.OverlapHighlighterId = OverlapHighlighterId;
        // Assigns the same read-only array reference whatever deepCopy is.
        destination.RemoveOverlapsHighlighterPriority = RemoveOverlapsHighlighterPriority;
        destination.RemoveOverlapsBackupBeforeSaving = RemoveOverlapsBackupBeforeSaving;
        destination.RemoveOverlapsMethod = RemoveOverlapsMethod;
        destination.UseSplitScreenForDynamicLinks = UseSplitScreenForDynamicLinks;
        destination.IsDesignationEditorWaveformHidden = IsDesignationEditorWaveformHidden;
        destination.IsTranscriptSyncherWaveformHidden = IsTranscriptSyncherWaveformHidden;
        destination.BeginPlaybackWhenPresenting = BeginPlaybackWhenPresenting;
        destination.MaxSyncBackupCount = MaxSyncBackupCount;

        destination.TranscriptSyncherAutoSaveInterval = TranscriptSyncherAutoSaveInterval;

        ScrollingTextSettings.CopyTo(destination.ScrollingTextSettings, deepCopy);

        TranscriptTextStyle.CopyTo(destination.TranscriptTextStyle, deepCopy);
        TranscriptUnsynchedTextStyle.CopyTo(destination.TranscriptUnsynchedTextStyle, deepCopy);

        // Builds new Option objects from each name and value, so the destination never holds this
        // instance's option objects.
        var transferredOptions = DesignationScriptSplitNameFormats.GetOptions().SelectToReadOnly(o => Option.Create(o.Name, o.Value, false));
        destination.DesignationScriptSplitNameFormats.SetItems(transferredOptions);

        // Without deepCopy both settings share the same HighlighterSettings instances, so editing
        // one highlighter changes both.
        var colors = deepCopy ? DefaultHighlighters.SelectClonesToReadOnly() : DefaultHighlighters.ReadOnly;
        destination.DefaultHighlighters.SetItems(colors);

        // Called without deepCopy, so the toolbar settings use that method's default copy mode.
        TranscriptToolbarSettings.CopyTo(destination.TranscriptToolbarSettings);

        destination.EnableDocumentLinks = EnableDocumentLinks;
        destination.AllowOnTheFlyLinksWithShowMedia = AllowOnTheFlyLinksWithShowMedia;
    }

    /// <summary>
    /// Only the members checked here affect the result. Preroll, split settings, overlap settings,
    /// wizard flags and the highlighter list are not compared.
    /// </summary>
    public override bool IsEquivalent(object other, Tolerance tolerance)
    {
        if (other is not DesignationSettings otherSettings) return false;
        if (!otherSettings.PauseIndicatorThreshold.IsEquivalent(PauseIndicatorThreshold)) return false;
        // Compared exactly, while the other time spans here use IsEquivalent.
        if (otherSettings.TranscriptSyncherAutoSaveInterval != TranscriptSyncherAutoSaveInterval) return false;
        if (otherSettings.BlankScreenWhenPresentedDesignationCompletes != BlankScreenWhenPresentedDesignationCompletes)
            return false;
        if (otherSettings.AllowOnTheFlyLinksWithShowMedia != AllowOnTheFlyLinksWithShowMedia) return false;
        if (otherSettings.MaxSyncBackupCount != MaxSyncBackupCount) return false;
        if (otherSettings.ResumePlaybackAfterCueStep != ResumePlaybackAfterCueStep) return false;
        if (!otherSettings.CueStep.IsEquivalent(CueStep)) return false;
        if (otherSettings.IsLinkDefaultSplitScreen != IsLinkDefaultSplitScreen) return false;
        if (otherSettings.VideoPosition != VideoPosition) return false;
        if (otherSettings.VideoSize != VideoSize) return false;
        if (!otherSettings.LinkPadding.IsEquivalent(LinkPadding)) return false;

        if (!otherSettings.ScrollingTextSettings.IsEquivalent(ScrollingTextSettings)) return false;
        if (!otherSettings.TranscriptTextStyle.IsEquivalent(TranscriptTextStyle)) return false;
        if (otherSettings.UseSplitScreenForDynamicLinks != UseSplitScreenForDynamicLinks) return false;
        if (otherSettings.IsDesignationEditorWaveformHidden != IsDesignationEditorWaveformHidden) return false;
        if (otherSettings.IsTranscriptSyncherWaveformHidden != IsTranscriptSyncherWaveformHidden) return false;
        if (otherSettings.PrefetchDesignationMedia != PrefetchDesignationMedia) return false;
        if (!otherSettings.PrefetchDelay.IsEquivalent(PrefetchDelay)) return false;
        if (!otherSettings.TranscriptToolbarSettings.IsEquivalent(TranscriptToolbarSettings)) return false;
        if (!otherSettings.TranscriptUnsynchedTextStyle.IsEquivalent(TranscriptUnsynchedTextStyle)) return false;
        if (otherSettings.EnableDocumentLinks != EnableDocumentLinks) return false;

        return true;
    }

    /// <summary>
    /// Raised when VideoPosition or VideoSize actually changes, and passed on from
    /// ScrollingTextSettings.
    /// </summary>
    public event EventHandler? PresentationSettingsChanged;

    private void OnPresentationSettingsChanged()
        => Notifier.RaiseEvent(PresentationSettingsChanged);

    private void HandleScrollingTextPresentationSettingsChanged(object? sender, EventArgs e)
        => OnPresentationSettingsChanged();
}
