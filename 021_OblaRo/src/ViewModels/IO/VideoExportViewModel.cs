/*
 * Drives the dialog that gathers video export choices: the encoding profile, whether and how to
 * include closed captions, designation text and links, the presentation background, and whether to
 * split the output into separate files. When the view appears, stored settings fill in the
 * toggles. The records being exported are then checked for designations and scripts, which sets
 * the help topic, trims the split choices and filters the profile list before UpdateOptions(true)
 * rebuilds the pickers. Changing the selected profile runs UpdateOptions(false), which recomputes
 * the aspect warning and notifies the flags that depend on it. On confirmation, OnYesResult writes
 * the choices back to the settings.
 */
using System.ComponentModel;
using CommunityToolkit.Mvvm.ComponentModel;
using OblaRo.Collections;
using OblaRo.Commands;
using OblaRo.Devices;
using OblaRo.Extensions;
using OblaRo.Media;
using OblaRo.Media.Timelines;
using OblaRo.Models;
using OblaRo.Services;
using OblaRo.Settings;
using OblaRo.Spatial;
using OblaRo.ViewModels.IO;

namespace OblaRo.ViewModels.IO;

[ServiceRegistration(CreationPolicy.PerDependency, new[] { typeof(IVideoExportViewModel) })]
public class VideoExportViewModel : ExportViewModelBase, IVideoExportViewModel
{
    private bool _useHighlighterColors;
    private bool _includeClosedCaptions;
    private bool _includeScrollingText;
    private bool _includeLinkedDocs;
    private bool _includePresentationBackground;
    private bool _hasDesignations;
    private bool _hasScripts;
    private bool _saveAsSeparateFiles;
    private Option<EncodingProfile>? _selectedProfile;
    private Option<ClosedCaptionFormat>? _selectedClosedCaptionFormat;
    private Option<VideoSeparationMethod>? _selectedExportSplitMethod;
    private readonly Func<IEncodingProfilesViewModel> _profilesDialogFactory;

    public Options<EncodingProfile> Profiles { get; } = new();

    public Options<ClosedCaptionFormat> ClosedCaptionFormats { get; } = new();

    public Options<VideoSeparationMethod> VideoSeparationMethods { get; } = new();

    public VideoExportViewModel(ICaseContext caseContext,
        IMediaContext mediaContext,
        Func<IEncodingProfilesViewModel> profilesDialogFactory,
        IViewModelContext viewModelContext)
        : base(caseContext, viewModelContext)
    {
        DisplayName = "Export Video";
        _profilesDialogFactory = profilesDialogFactory;
        // The second entry is removed in OnViewAppearing when no record is a designation script or
        // media script, which leaves index 0 as the only choice.
        VideoSeparationMethods.SetItems(
        [
            Option.Create("By individual clip", VideoSeparationMethod.ByRecord, isSelected: true),
            Option.Create("By auto-advance group", VideoSeparationMethod.ByAutoAdvanceGroup),
        ]);
    }

    // Only OnViewAppearing passes true. The SelectedProfile setter passes false, so the false path
    // must not call RefreshProfiles, which sets SelectedProfile again.
    protected override void UpdateOptions(bool resetFormats)
    {
        YesOkCaption = "Begin Export";

        if (resetFormats)
        {
            // The selected profile survives a refresh when it is still in the list;
            // otherwise the list falls back to its first entry.
            RefreshProfiles(ViewModelContext.AppSettings.Audiovisuals.Encoder.SelectedProfile.Name);

            ClosedCaptionFormats.SetItems(
            [
                Option.Create("WebVTT", ClosedCaptionFormat.WebVTT),
                Option.Create("SubRip (SRT)", ClosedCaptionFormat.SRT),
                Option.Create("SMI", ClosedCaptionFormat.SAMI),
            ]);

            // If the stored format is not in the list, this yields null, and the setter accepts
            // null.
            SelectedClosedCaptionFormat = ClosedCaptionFormats
                .FirstOrDefault(f => f?.Value == Settings.ClosedCaptionFormat);
        }

        // Computed after the rebuild, so the warning describes the profile that RefreshProfiles
        // just picked.
        AspectWarning = DescribeAspectMismatch(SelectedProfile?.Value,
            ViewModelContext.AppSettings.Presentation.Aspect);
        // These are computed properties with no setters, so the view hears about changes only
        // through these notifications.
        OnPropertyChanged(nameof(AspectWarning));
        OnPropertyChanged(nameof(HasAspectWarning));
        OnPropertyChanged(nameof(IsAudioOnly));
        OnPropertyChanged(nameof(CanIncludePresentationBackground));
        OnPropertyChanged(nameof(CanIncludeClosedCaptions));
    }

    /// <summary>
    /// Rebuilds the profile picker from the saved list, leaving audio-only profiles out when the
    /// export holds designations or scripts. The selection survives the rebuild
    /// when one of <paramref name="preferredNames"/> is still in the list; they are tried in
    /// order, before falling back to the first entry.
    /// </summary>
    private void RefreshProfiles(params string[] preferredNames)
    {
        var profiles = ViewModelContext.AppSettings.Audiovisuals.Encoder.Profiles.AsEnumerable();
        // AllowsAudioOnly reads HasDesignations and HasScripts, which OnViewAppearing sets before
        // calling UpdateOptions(true).
        if (!AllowsAudioOnly)
        {
            profiles = profiles.Where(p => p.HasVideo);
        }

        Profiles.SetItems(profiles
            .Select(p => Option.Create(p.Name, p))
            .ToReadOnly());

        Option<EncodingProfile>? selection = null;

        // Example: with RefreshProfiles(null, "HD"), the null is skipped and "HD" is picked if it
        // survived the filter; otherwise the first entry is used.
        foreach (var name in preferredNames)
        {
            if (name == null) continue;
            selection = Profiles.FirstOrDefault(o => o?.Value?.Name == name);
            if (selection != null) break;
        }

        // An empty list gives null here, which the setter accepts only because Profiles.Count is
        // 0.
        SelectedProfile = selection ?? Profiles.FirstOrDefault();
    }

    /// <summary>
    /// A warning worth reading when a video profile's frame cannot hold the presentation whole,
    /// or <c>null</c> when the two agree. Naming the shapes tells the reader where the space
    /// beyond the profile's own border goes, which otherwise looks like a bug.
    /// </summary>
    internal static string? DescribeAspectMismatch(EncodingProfile? profile, Aspect presentation)
    {
        // Missing profiles and audio-only profiles never produce a warning.
        if (profile is not { HasVideo: true }) return null;
        if (!ExportStage.Fit(profile.Resolution, presentation).IsInset) return null;

        return $"The '{profile.Name}' profile is {Reduced(profile.Resolution.Width, profile.Resolution.Height)}; " +
               $"the presentation is {Reduced(presentation)}. " +
               "The exported video keeps the profile's shape and letterboxes the presentation inside it.";
    }

    private static string Reduced(int width, int height)
    {
        // Euclid's algorithm: 1920x1080 gives Gcd 120, so the result is "16:9". For 0x0 the Gcd is
        // 0, and Math.Max makes the divisor 1 to avoid dividing by zero.
        int Gcd(int a, int b) => b == 0 ? a : Gcd(b, a % b);
        var divisor = Math.Max(1, Gcd(width, height));
        return $"{width / divisor}:{height / divisor}";
    }

    /// <summary>
    /// A presentation shape is arbitrary in pixels, so it is named as the ratio it comes to
    /// when that ratio is one a person would recognise.
    /// </summary>
    private static string Reduced(Aspect aspect)
    {
        // A relative tolerance of 1%, and the first match wins. Example: a ratio of 1.78 differs
        // from 16/9 ≈ 1.7778 by about 0.13%, so it returns "16:9".
        foreach (var (a, b) in new[] { (16, 9), (4, 3), (16, 10), (21, 9), (3, 2), (1, 1), (5, 4) })
        {
            if (Math.Abs(aspect.Ratio - a / (float)b) / (a / (float)b) <= 0.01f)
            {
                return $"{a}:{b}";
            }
        }

        // No common ratio lies within 1%, so the Aspect's own text is used.
        return aspect.ToString();
    }

    /// <summary>
    /// Why the chosen profile's frame is not the presentation's shape, phrased so that the
    /// letterboxing in the output reads as asked for, or <c>null</c> when the two agree.
    /// </summary>
    public string? AspectWarning { get; private set; }

    public bool HasAspectWarning => AspectWarning != null;

    protected override async Task OnYesResult()
    {
        // Runs first, before any of this view model's own settings are written.
        await base.OnYesResult();

        Settings.UseHighlighterColorForClosedCaptions = UseHighlighterColors;
        // Saved as true only when captions are also allowed, so audio-only exports and exports
        // without designations store false.
        Settings.IncludeClosedCaptionsInVideo = IncludeClosedCaptions && CanIncludeClosedCaptions;
        // With no format selected, the previously stored format is kept.
        Settings.ClosedCaptionFormat = SelectedClosedCaptionFormat?.Value ?? Settings.ClosedCaptionFormat;
        // Turning separate files off stores None; turning it on stores the chosen method, or the
        // previous one if none is selected.
        Settings.VideoSeparationMethod = SaveAsSeparateFiles
            ? SelectedVideoSeparationMethod?.Value ?? Settings.VideoSeparationMethod
            : VideoSeparationMethod.None;

        // Written only when designations are present, so other exports leave the stored values
        // unchanged.
        if (HasDesignations)
        {
            Settings.IncludeDesignationTextInVideoExport = IncludeScrollingText;
            Settings.IncludeDesignationLinksInVideoExport = IncludeLinkedDocs;
        }

        // Left unchanged when the option is not offered, such as audio-only output or a plain
        // black backdrop.
        if (CanIncludePresentationBackground)
        {
            Settings.IncludePresentationBackgroundInVideoExport = IncludePresentationBackground;
        }

        // Remembered for the next export.
        var audiovisuals = ViewModelContext.AppSettings.Audiovisuals.Encoder;
        var profile = SelectedProfile?.Value;
        if (profile != null)
        {
            // The name is stored only when a profile is selected.
            audiovisuals.SelectedProfileName = profile.Name;
        }
    }

    protected override void OnViewAppearing()
    {
        UseHighlighterColors = Settings.UseHighlighterColorForClosedCaptions;
        IncludeClosedCaptions = Settings.IncludeClosedCaptionsInVideo;
        IncludePresentationBackground = Settings.IncludePresentationBackgroundInVideoExport;
        // Notified by hand because it reads app settings and has no setter.
        OnPropertyChanged(nameof(CanIncludePresentationBackground));

        // A stored None means splitting is off, but the picker still selects the first method so
        // that ticking the box shows a choice.
        if (Settings.VideoSeparationMethod == VideoSeparationMethod.None)
        {
            SelectedVideoSeparationMethod = VideoSeparationMethods[0];
            SaveAsSeparateFiles = false;
        }
        else
        {
            SaveAsSeparateFiles = true;

            // Falls back to the first method when the stored one is not among the current entries.
            SelectedVideoSeparationMethod = VideoSeparationMethods
                .FirstOrDefault(m => m?.Value == Settings.VideoSeparationMethod)
                ?? VideoSeparationMethods[0];
        }

        var resolvedRecords = Records;

        // Each of these flags is true when at least one non-null record, or its attachment as
        // resolved by GetAttachmentOrSelf, is of the tested type.
        var allRecordsAreDesignations = resolvedRecords.Any(
            r => r != null && Record.GetAttachmentOrSelf(r) is Designation);

        var allRecordsAreScripts = resolvedRecords.Any(
            r => r != null && Record.GetAttachmentOrSelf(r) is DesignationScript);

        var allRecordsAreMedia = resolvedRecords.Any(
            r => r != null && Record.GetAttachmentOrSelf(r) is MediaScript);

        var allRecordsAreMediaScripts = resolvedRecords.Any(
            r => r != null && Record.GetAttachmentOrSelf(r) is IScriptRecord);

        // Also true when any media script has a Designation child. Example: a single MediaScript
        // with one Designation child counts even though no top-level record is a Designation.
        var hasDesignations = allRecordsAreScripts || allRecordsAreDesignations ||
                              resolvedRecords.Where(r => r != null)
                                  .Select(r => Record.GetAttachmentOrSelf(r!)).OfType<MediaScript>().Any(
                                  m => m.Children.Any(c =>
                                      c != null && Record.GetAttachmentOrSelf(c) is Designation));

        // Set before UpdateOptions(true) so that the profile filter and the caption flags see the
        // current records.
        HasDesignations = hasDesignations;
        HasScripts = allRecordsAreMediaScripts;

        if (hasDesignations)
        {
            IncludeScrollingText = Settings.IncludeDesignationTextInVideoExport;
            IncludeLinkedDocs = Settings.IncludeDesignationLinksInVideoExport;
        }
        else
        {
            // Without designations, captions cannot be included, so the toggle is cleared.
            IncludeClosedCaptions = false;
        }

        // Designation scripts take precedence over media scripts; anything else is treated as a
        // clip export.
        if (allRecordsAreScripts)
        {
            HelpTopicParameter.Topic = HelpTopic.ExportDesignationScripts;
        }
        else if (allRecordsAreMedia)
        {
            HelpTopicParameter.Topic = HelpTopic.ExportMediaScripts;
        }
        else
        {
            HelpTopicParameter.Topic = HelpTopic.ExportClips;
            // Clip exports drop the auto-advance group option, leaving only "By individual clip".
            // The selection is reset because the removed option may have been the selected one.
            VideoSeparationMethods.RemoveAt(1);
            SelectedVideoSeparationMethod = VideoSeparationMethods[0];
        }

        base.OnViewAppearing();
        UpdateOptions(true);
        // The help topic changed above, so the help command is re-evaluated.
        Commands.ShowHelpTopic.Invalidate();
    }

    public async Task ManageProfiles()
    {
        // Each call asks the factory for a dialog.
        var dialog = _profilesDialogFactory();
        dialog.InitialProfileName = SelectedProfile?.Value?.Name;

        // Any result other than Yes leaves the list and the selection as they were.
        if (await dialog.ShowDialog() != DialogResult.Yes)
        {
            return;
        }

        // What the dialog kept must still be picked when this list is rebuilt, or the selection
        // shown afterwards stops being the profile the export runs with.
        var kept = dialog.InitialProfileSavedName;
        var closedOn = dialog.SelectedProfileName;

        // Rebuilt through Notifier.InvokeOnMainThread. The name saved by the dialog is tried
        // before the one it closed on.
        await OblaRo.Notifier.InvokeOnMainThread(
            () => RefreshProfiles(kept, closedOn), true);
    }

    public Option<EncodingProfile>? SelectedProfile
    {
        get => _selectedProfile;
        set
        {
            // A null value is ignored while the list has entries, so the picker cannot clear the
            // selection; null is accepted only for an empty list.
            if (value == null && Profiles.Count > 0) return;
            if (!Notifier.SetProperty(ref _selectedProfile, value)) return;

            // The options' IsSelected flags follow the selection by comparing profile values.
            foreach (var option in Profiles.WhereNotNull())
            {
                option.IsSelected = option.Value == value?.Value;
            }

            // Refreshes the aspect warning, IsAudioOnly and the dependent capability flags for the
            // new profile.
            UpdateOptions(false);
            Notifier.OnPropertyChanged();
        }
    }

    // With no profile selected this is false, so the export is not treated as audio-only.
    public bool IsAudioOnly => SelectedProfile?.Value?.HasVideo is false;

    /// <summary>
    /// Designations and scripts cannot be exported audio-only.
    /// </summary>
    public bool AllowsAudioOnly => !HasDesignations && !HasScripts;

    // Captions need designations and a profile that has video.
    public bool CanIncludeClosedCaptions => HasDesignations && !IsAudioOnly;

    public Option<ClosedCaptionFormat>? SelectedClosedCaptionFormat
    {
        get => _selectedClosedCaptionFormat;
        set
        {
            if (!Notifier.SetProperty(ref _selectedClosedCaptionFormat, value)) return;

            foreach (var option in ClosedCaptionFormats.WhereNotNull())
            {
                option.IsSelected = option.Value == value?.Value;
            }

            Notifier.OnPropertyChanged();
        }
    }

    public Option<VideoSeparationMethod>? SelectedVideoSeparationMethod
    {
        get => _selectedExportSplitMethod;
        set
        {
            if (!Notifier.SetProperty(ref _selectedExportSplitMethod, value)) return;

            foreach (var option in VideoSeparationMethods.WhereNotNull())
            {
                option.IsSelected = option.Value == value?.Value;
            }

            Notifier.OnPropertyChanged();
        }
    }

    public bool SaveAsSeparateFiles
    {
        get => _saveAsSeparateFiles;
        set => Notifier.SetProperty(ref _saveAsSeparateFiles, value);
    }

    public bool UseHighlighterColors
    {
        get => _useHighlighterColors;
        set => Notifier.SetProperty(ref _useHighlighterColors, value);
    }

    public bool IncludeClosedCaptions
    {
        get => _includeClosedCaptions;
        set => Notifier.SetProperty(ref _includeClosedCaptions, value);
    }

    public bool IncludeScrollingText
    {
        get => _includeScrollingText;
        set => Notifier.SetProperty(ref _includeScrollingText, value);
    }

    public bool IncludeLinkedDocs
    {
        get => _includeLinkedDocs;
        set => Notifier.SetProperty(ref _includeLinkedDocs, value);
    }

    public bool IncludePresentationBackground
    {
        get => _includePresentationBackground;
        set => Notifier.SetProperty(ref _includePresentationBackground, value);
    }

    /// <summary>
    /// Whether the export carries the presentation's backdrop at all. Audio-only output
    /// has no frame for it, and a plain black backdrop adds nothing, so the choice is
    /// offered only where it would change the file.
    /// </summary>
    public bool CanIncludePresentationBackground => !IsAudioOnly
        && !ViewModelContext.AppSettings.Presentation.Background.IsPlainBlack;

    public bool HasDesignations
    {
        get => _hasDesignations;
        set
        {
            if (!Notifier.SetProperty(ref _hasDesignations, value)) return;
            // Notifies the dependents too, because AllowsAudioOnly and CanIncludeClosedCaptions
            // have no setters of their own.
            Notifier.OnPropertyChanged();
            Notifier.OnPropertyChanged(nameof(AllowsAudioOnly));
            Notifier.OnPropertyChanged(nameof(CanIncludeClosedCaptions));
        }
    }

    public bool HasScripts
    {
        get => _hasScripts;
        set
        {
            if (!Notifier.SetProperty(ref _hasScripts, value)) return;
            Notifier.OnPropertyChanged();
            // HasScripts affects only AllowsAudioOnly, not the caption flag.
            Notifier.OnPropertyChanged(nameof(AllowsAudioOnly));
        }
    }

    // Linked documents are offered only when the export has designations and document links are
    // enabled in the app settings.
    public bool HasDesignationsAndLinkedDocsAreAllowed => HasDesignations &&
                                                          ViewModelContext.AppSettings.Designations
                                                              .EnableDocumentLinks;
}
