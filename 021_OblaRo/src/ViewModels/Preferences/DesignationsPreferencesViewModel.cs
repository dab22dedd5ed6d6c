/*
 * Backs the preferences page for designations and transcripts. Reload copies the live designation
 * settings and the presentation transcript-text settings into bindable properties, and fills the
 * option lists for video size, video position, scrolling-text position and font families as it
 * goes. The property setters bound numeric input and keep linked values in step: the emphasized
 * line count is held at or below the line count, and moving the scrolling text to or from a side
 * of the video resets line count and font size. The default-click and reset handlers await
 * GetDefaults and overwrite only the properties of one section, without saving anything.
 * SaveChanges writes every property back into the live settings objects, and IsDirty runs the same
 * write against clones and compares the results, so both share one mapping.
 */
using OblaRo.Collections;
using OblaRo.Drawing;
using OblaRo.Extensions;
using OblaRo.Media;
using OblaRo.Settings;

namespace OblaRo.ViewModels.Preferences;

/// <summary>
/// Registered as a singleton under IDesignationsPreferencesViewModel, so one instance and its field
/// values serve every consumer of that interface.
/// </summary>
[ServiceRegistration(CreationPolicy.Singleton, typeof(IDesignationsPreferencesViewModel))]
public sealed class DesignationsPreferencesViewModel
    : PreferencesSettingsViewModelBase, IDesignationsPreferencesViewModel {

    /// <summary>
    /// Held in seconds, converted to and from the TimeSpan PauseIndicatorThreshold of
    /// DesignationSettings.
    /// </summary>
    private double _pauseIndicatorThreshold;

    private Option<VideoSizePreset> _selectedVideoSizePreset;
    private Option<VideoPositionPreset> _selectedVideoPositionPreset;
    private Option<ScrollingTextPosition> _selectedScrollingTextPosition;
    /// <summary>
    /// True only while SetScrollingTextPositionWithoutCascade runs. While it is set, the
    /// SelectedScrollingTextPosition setter does not reset line count and font size.
    /// </summary>
    private bool _suppressScrollingTextPositionCascade;
    private Option<string> _selectedScrollingTextFontFamily;
    private bool _isDesignationTextEnabled;
    private bool _isSmoothScrollingEnabled;
    /// <summary>
    /// Seconds, mapped to LineTransitionDuration.
    /// </summary>
    private double _smoothScrollingDuration;
    /// <summary>
    /// Seconds, mapped to LineTransitionOffset.
    /// </summary>
    private double _smoothScrollingOffset;
    private bool _scrollingTextShowPageLines;
    /// <summary>
    /// Backs ScrollingTextLineSpacing.
    /// </summary>
    private float _scrollingTextSpacing;
    private int _scrollingTextLineCount;
    private bool _useSplitScreenForDynamicLinks;
    private bool _useHighlighterColorForScrollingText;
    private float _scrollingTextFontSize;
    private bool _isScrollingTextBold;
    private double _cueStep;
    private bool _resumePlaybackAfterCueStep;
    private double _linkPadding;
    private int _scrollingTextEmphasizedLineCount;
    private bool _clearScreenWhenPlaybackCompletes;
    private bool _scrollingTextMergeAdjacent;
    private Color _scrollingTextNormalColor;
    private Color _scrollingTextNormalBackgroundColor;
    /// <summary>
    /// Backs ScrollingTextEmphasizedColor.
    /// </summary>
    private Color _scrolingTextEmphasizedColor;
    private Color _scrollingTextEmphasizedBackgroundColor;
    private float _transcriptPageLineGapWidth;
    private float _pageLineGapWidth;
    private float _scrollingTextStepSize;
    private Option<string> _selectedTranscriptTextFontFamily;
    private float _transcriptTextFontSize;
    private bool _isTranscriptTextBold;
    /// <summary>
    /// Backs TranscriptTextLineSpacing.
    /// </summary>
    private float _transcriptTextSpacing;
    private bool _transcriptTextShowPageLines;
    /// <summary>
    /// Backs TranscriptTextColor.
    /// </summary>
    private Color _transcriptTextNormalColor;
    private Color _transcriptTextBackgroundColor;
    /// <summary>
    /// Outdent for the designation scrolling text. _transcriptTextSpeakerOutdent below is the
    /// matching value for the published transcript text.
    /// </summary>
    private float _speakerOutdent;
    private float _transcriptTextSpeakerOutdent;
    private bool _beginPlaybackWhenPresenting;
    private bool _isFindReplaceTranscriptTextEnabled;
    private bool _allowOnTheFlyLinksWithShowMedia;
    private float _unsynchedTextOpacity;
    private bool _enableDocumentLinks;


    /// <summary>
    /// These option collections are empty until Reload calls SetItems on them. The default-click
    /// handlers search them, so those handlers expect Reload to have run first.
    /// </summary>
    public Options<VideoSizePreset> VideoSizePresets { get; } =
        new();

    public Options<VideoPositionPreset> VideoPositionPresets { get; } =
        new();

    public Options<ScrollingTextPosition> ScrollingTextPositions { get; } =
        new();

    public Options<string> ScrollingTextFontFamilies { get; } =
        new();

    public Options<string> TranscriptTextFontFamilies { get; } =
        new();


    /// <summary>
    /// Only sets the page title. The option lists and property values stay empty or zero until
    /// Reload runs.
    /// </summary>
    public DesignationsPreferencesViewModel(IPreferencesViewModelContext viewModelContext)
        : base(viewModelContext) {

        DisplayName = "Designations & Transcripts";
    }

    /// <summary>
    /// Restores just the normal text and background colors from the default fills' predominant
    /// colors. The `!.Value` throws if a default fill has no predominant color.
    /// </summary>
    public async Task ResetScrollingTextNormalColors() {
        ScrollingTextSettings defaults = (await GetDefaults()).Designations.ScrollingTextSettings;

        ScrollingTextNormalColor = defaults.TextStyle.Fill.PredominantColor!.Value;
        ScrollingTextNormalBackgroundColor = defaults.BackgroundFill.PredominantColor!.Value;
    }

    /// <summary>
    /// Same as the normal-color reset, but for the emphasized text and background fills.
    /// </summary>
    public async Task ResetScrollingTextEmphasizedColors() {
        ScrollingTextSettings defaults = (await GetDefaults()).Designations.ScrollingTextSettings;

        ScrollingTextEmphasizedColor = defaults.EmphasizedTextStyle.Fill.PredominantColor!.Value;
        ScrollingTextEmphasizedBackgroundColor = defaults.EmphasizedBackgroundFill.PredominantColor!.Value;
    }

    /// <summary>
    /// Reads from Presentation.TranscriptTextSettings rather than from Designations. Both use the
    /// ScrollingTextSettings type, so the same member paths apply.
    /// </summary>
    public async Task ResetTranscriptTextNormalColors() {
        ScrollingTextSettings defaults = (await GetDefaults()).Presentation.TranscriptTextSettings;

        TranscriptTextColor = defaults.TextStyle.Fill.PredominantColor!.Value;
        TranscriptTextBackgroundColor = defaults.BackgroundFill.PredominantColor!.Value;
    }

    /// <summary>
    /// Synchronous, unlike the other resets. It builds a fresh PresentationSettings and calls
    /// SetDefaults on it instead of awaiting GetDefaults. HandlePublishedTextDefaultClick calls it
    /// as its last step.
    /// </summary>
    public void ResetTranscriptTextLineSpacing() {
        PresentationSettings defaults = new();
        defaults.SetDefaults();

        TranscriptTextLineSpacing = defaults.TranscriptTextSettings.LineSpacing;
    }

    public async Task ResetScrollingTextLineSpacing() {
        ScrollingTextSettings defaults = (await GetDefaults()).Designations.ScrollingTextSettings;

        ScrollingTextLineSpacing = defaults.LineSpacing;
    }

    /// <summary>
    /// Resetting only the line count can also lower ScrollingTextEmphasizedLineCount through the
    /// line-count setter when the current emphasized count is larger.
    /// </summary>
    public async Task ResetScrollingTextLineCount() {
        ScrollingTextSettings defaults = (await GetDefaults()).Designations.ScrollingTextSettings;

        ScrollingTextLineCount = defaults.LineCount;
    }

    /// <summary>
    /// Can also raise ScrollingTextLineCount when the default emphasized count is larger than the
    /// current line count.
    /// </summary>
    public async Task ResetScrollingTextEmphasizedLineCount() {
        ScrollingTextSettings defaults = (await GetDefaults()).Designations.ScrollingTextSettings;

        ScrollingTextEmphasizedLineCount = defaults.EmphasizedLineCount;
    }

    /// <summary>
    /// The settings hold Opacity as a double, which is narrowed to float for the property.
    /// </summary>
    public async Task ResetUnsynchedTextOpacity() {
        DesignationSettings defaults = (await GetDefaults()).Designations;

        UnsynchedTextOpacity = (float) defaults.TranscriptUnsynchedTextStyle.Opacity;
    }

    /// <summary>
    /// The default TimeSpan is shown in seconds. For example, a threshold of 2.5 seconds becomes
    /// 2.5.
    /// </summary>
    public async Task HandlePauseIndicatorDefaultClick() {
        DesignationSettings defaults = (await GetDefaults()).Designations;

        PauseIndicatorThreshold = defaults.PauseIndicatorThreshold.TotalSeconds;
    }

    /// <summary>
    /// Restores the four playback values from DesignationSettings.
    /// BlankScreenWhenPresentedDesignationCompletes feeds ClearScreenWhenPlaybackCompletes.
    /// </summary>
    public async Task HandleDesignationVideoPlaybackDefaultClick() {
        DesignationSettings defaults = (await GetDefaults()).Designations;

        CueStep = defaults.CueStep.TotalSeconds;
        ResumePlaybackAfterCueStep = defaults.ResumePlaybackAfterCueStep;
        ClearScreenWhenPlaybackCompletes = defaults.BlankScreenWhenPresentedDesignationCompletes;
        BeginPlaybackWhenPresenting = defaults.BeginPlaybackWhenPresenting;
    }

    /// <summary>
    /// Matches the default VideoSize and VideoPosition against the presets that Reload filled in.
    /// With no match it takes index 0, which requires those collections to be non-empty.
    /// </summary>
    public async Task HandleDocumentLinksDefaultClick() {
        IAppSettings defaults = await GetDefaults();
        DesignationSettings ds = defaults.Designations;

        UseSplitScreenForDynamicLinks = ds.UseSplitScreenForDynamicLinks;
        SelectedVideoSizePreset = VideoSizePresets.FirstOrDefault(p => p?.Value == ds.VideoSize)
            ?? VideoSizePresets[0];
        SelectedVideoPositionPreset = VideoPositionPresets.FirstOrDefault(p => p?.Value == ds.VideoPosition)
            ?? VideoPositionPresets[0];
        LinkPadding = ds.LinkPadding.TotalSeconds;
        EnableDocumentLinks = ds.EnableDocumentLinks;
        AllowOnTheFlyLinksWithShowMedia = ds.AllowOnTheFlyLinksWithShowMedia;
    }

    /// <summary>
    /// Runs the three scrolling-text handlers in sequence, and each awaits GetDefaults on its own.
    /// Together they cover visibility and layout, style, and smooth scrolling.
    /// </summary>
    public async Task HandleDesignationTextWithVideoDefaultClick() {
        await HandleScrollingTextDefaultClick();
        await HandleScrollingTextStyleDefaultClick();
        await HandleSmoothScrollingDefaultClick();
    }

    /// <summary>
    /// Restores visibility, position and layout of the scrolling text. Font, size and colors belong
    /// to HandleScrollingTextStyleDefaultClick.
    /// </summary>
    public async Task HandleScrollingTextDefaultClick() {
        IAppSettings defaults = await GetDefaults();
        ScrollingTextSettings sts = defaults.Designations.ScrollingTextSettings;

        IsDesignationTextEnabled = sts.IsVisible;
        // Suppressing the cascade keeps the default position from swapping in its own font size,
        // since font size is not reset by this handler.
        SetScrollingTextPositionWithoutCascade(sts.Position);
        // Line count is set first, then the emphasized count. The mutual clamping gives the same
        // end state in either order; for example, starting at 10 and 8 with defaults 4 and 2, the
        // line count setter first lowers emphasized to 4, and the next line sets it to 2, ending
        // at 4 and 2.
        ScrollingTextLineCount = sts.LineCount;
        ScrollingTextEmphasizedLineCount = sts.EmphasizedLineCount;
        ScrollingTextShowPageLines = sts.IncludePageLines;
        PageLineGapWidth = (float) sts.PageLineGapWidth;
        SpeakerOutdent = (float) sts.SpeakerOutdent;
        ScrollingTextMergeAdjacent = sts.ShowAdjacentDesignationText;
    }

    public async Task HandleScrollingTextStyleDefaultClick() {
        IAppSettings defaults = await GetDefaults();
        ScrollingTextSettings sts = defaults.Designations.ScrollingTextSettings;

        // Looks for the option whose value equals the canonical name of the default family.
        // Without a match it takes the first option, and it gets null when the list is empty.
        SelectedScrollingTextFontFamily = ScrollingTextFontFamilies
            .FirstOrDefault(f => f?.Value == FontFamily.CanonicalName(sts.TextStyle.Format.FontFamily))
            ?? ScrollingTextFontFamilies.FirstOrDefault();
        // Any weight heavier than Normal shows as bold. SaveChangesInternal writes back only Bold
        // or Normal.
        IsScrollingTextBold = sts.TextStyle.Format.Weight > TextWeight.Normal;
        ScrollingTextFontSize = (float) sts.TextStyle.Format.FontSize;
        UseHighlighterColorForScrollingText = sts.UseHighlighterColor;
        ScrollingTextLineSpacing = (float) sts.LineSpacing;
        // Each `!.Value` throws if the corresponding default fill has no predominant color.
        ScrollingTextNormalColor = sts.TextStyle.Fill.PredominantColor!.Value;
        ScrollingTextNormalBackgroundColor = sts.BackgroundFill.PredominantColor!.Value;
        ScrollingTextEmphasizedColor = sts.EmphasizedTextStyle.Fill.PredominantColor!.Value;
        ScrollingTextEmphasizedBackgroundColor = sts.EmphasizedBackgroundFill.PredominantColor!.Value;
    }

    /// <summary>
    /// Durations come back in seconds. For example, a 0.25-second line transition becomes 0.25.
    /// </summary>
    public async Task HandleSmoothScrollingDefaultClick() {
        IAppSettings defaults = await GetDefaults();
        ScrollingTextSettings sts = defaults.Designations.ScrollingTextSettings;

        IsSmoothScrollingEnabled = sts.UseSmoothScrolling;
        SmoothScrollingDuration = sts.LineTransitionDuration.TotalSeconds;
        SmoothScrollingOffset = sts.LineTransitionOffset.TotalSeconds;
    }

    /// <summary>
    /// Runs the published-text reset and then the layout reset, each awaiting its own defaults.
    /// </summary>
    public async Task HandleTranscriptTextPublishedAsTextOnlyDefaultClick() {
        await HandlePublishedTextDefaultClick();
        await HandlePublishedTextLayoutDefaultClick();
    }

    /// <summary>
    /// Resets font, weight, size and colors from GetDefaults. Line spacing is reset last through
    /// ResetTranscriptTextLineSpacing, which builds its own defaults.
    /// </summary>
    public async Task HandlePublishedTextDefaultClick() {
        IAppSettings defaults = await GetDefaults();
        ScrollingTextSettings tts = defaults.Presentation.TranscriptTextSettings;

        SelectedTranscriptTextFontFamily = TranscriptTextFontFamilies
            .FirstOrDefault(f => f?.Value == FontFamily.CanonicalName(tts.TextStyle.Format.FontFamily))
            ?? TranscriptTextFontFamilies.FirstOrDefault();
        IsTranscriptTextBold = tts.TextStyle.Format.Weight > TextWeight.Normal;
        TranscriptTextFontSize = (float) tts.TextStyle.Format.FontSize;
        TranscriptTextColor = tts.TextStyle.Fill.PredominantColor!.Value;
        TranscriptTextBackgroundColor = tts.BackgroundFill.PredominantColor!.Value;
        ResetTranscriptTextLineSpacing();
    }

    /// <summary>
    /// ScrollingTextStepSize is read from and saved to the transcript text settings, so it is reset
    /// here with the published layout.
    /// </summary>
    public async Task HandlePublishedTextLayoutDefaultClick() {
        ScrollingTextSettings publishedLayoutDefaults = (await GetDefaults()).Presentation.TranscriptTextSettings;
        TranscriptTextShowPageLines = publishedLayoutDefaults.IncludePageLines;
        TranscriptPageLineGapWidth = (float) publishedLayoutDefaults.PageLineGapWidth;
        TranscriptTextSpeakerOutdent = (float) publishedLayoutDefaults.SpeakerOutdent;
        ScrollingTextStepSize = (float) publishedLayoutDefaults.ScrollingTextStepSize;
    }

    /// <summary>
    /// Runs the viewer-pane reset and then the pause-indicator reset.
    /// </summary>
    public async Task HandleTranscriptViewerSectionDefaultClick() {
        await HandleTranscriptViewerPaneDefaultClick();
        await HandlePauseIndicatorDefaultClick();
    }

    /// <summary>
    /// Sets the same property from the same default as ResetUnsynchedTextOpacity.
    /// </summary>
    public async Task HandleTranscriptViewerPaneDefaultClick() {
        DesignationSettings defaults = (await GetDefaults()).Designations;

        UnsynchedTextOpacity = (float) defaults.TranscriptUnsynchedTextStyle.Opacity;
    }

    /// <summary>
    /// Rebuilds the option lists and copies every saved value into the properties. Values go
    /// through the property setters, so the bounds and the line-count coupling also apply to saved
    /// values.
    /// </summary>
    public override async Task Reload(bool reloadCaseSettings) {
        // `settings` is the live object. `defaults` only supplies fallbacks for fonts and colors.
        DesignationSettings settings = ViewModelContext.AppSettings.Designations;

        IAppSettings defaults = await GetDefaults();
        DesignationSettings defaultDesignationSettings = defaults.Designations;

        CueStep = (float) settings.CueStep.TotalSeconds;
        ResumePlaybackAfterCueStep = settings.ResumePlaybackAfterCueStep;

        // Each option pairs a display label with its enum value. Index 0 of the size and position
        // arrays is the fallback both here and in HandleDocumentLinksDefaultClick.
        IReadOnlyArray<Option<VideoSizePreset>> videoSizePresets = ReadOnlyArray.AsReadOnlyArray(new[] {
            Option.Create("Quarter Screen", VideoSizePreset.QuarterScreen),
            Option.Create("Sixth Screen", VideoSizePreset.SixthScreen),
            Option.Create("Eighth Screen", VideoSizePreset.EighthScreen) });

        IReadOnlyArray<Option<VideoPositionPreset>> videoPositionPresets = ReadOnlyArray.AsReadOnlyArray(new[] {
            Option.Create("Top Left", VideoPositionPreset.TopLeft),
            Option.Create("Top Right", VideoPositionPreset.TopRight),
            Option.Create("Middle Left", VideoPositionPreset.MiddleLeft),
            Option.Create("Middle Right", VideoPositionPreset.MiddleRight),
            Option.Create("Bottom Left", VideoPositionPreset.BottomLeft),
            Option.Create("Bottom Right", VideoPositionPreset.BottomRight) });

        IReadOnlyArray<Option<ScrollingTextPosition>> scrollingTextPositions = ReadOnlyArray.AsReadOnlyArray(new[] {
            Option.Create("Below video", ScrollingTextPosition.Below),
            Option.Create("Above video", ScrollingTextPosition.Above),
            Option.Create("Left of video", ScrollingTextPosition.Left),
            Option.Create("Right of video", ScrollingTextPosition.Right) });

        // Both font lists come from FontFamily.Selectable, with DisplayName as the label and
        // PersistedName as the value. Building them separately gives each picker its own array of
        // Option instances.
        IReadOnlyArray<Option<string>> fontFamilies = ReadOnlyArray.AsReadOnlyArray(FontFamily.Selectable
            .Select(f => new Option<string>(f.DisplayName, f.PersistedName))
            .ToArray());

        IReadOnlyArray<Option<string>> transcriptFontFamilies = ReadOnlyArray.AsReadOnlyArray(FontFamily.Selectable
            .Select(f => new Option<string>(f.DisplayName, f.PersistedName))
            .ToArray());

        // The selection is picked from the same local array that SetItems then receives. It is the
        // saved family if listed, otherwise the default, otherwise the first entry.
        SelectedScrollingTextFontFamily = FindFontFamilyOption(fontFamilies, settings.ScrollingTextSettings.TextStyle.Format.FontFamily, defaultDesignationSettings.ScrollingTextSettings.TextStyle.Format.FontFamily);
        ScrollingTextFontFamilies.SetItems(fontFamilies);

        ScrollingTextFontSize = (float) settings.ScrollingTextSettings.TextStyle.Format.FontSize;
        IsScrollingTextBold = settings.ScrollingTextSettings.TextStyle.Format.Weight > TextWeight.Normal;
        PageLineGapWidth = (float) settings.ScrollingTextSettings.PageLineGapWidth;
        SpeakerOutdent = (float) settings.ScrollingTextSettings.SpeakerOutdent;
        // `?.` covers a null Fill and `??` covers a missing predominant color. Either case falls
        // back to the default fill's color, which must itself have one or `!.Value` throws.
        ScrollingTextNormalColor = settings.ScrollingTextSettings.TextStyle.Fill?.PredominantColor ?? defaultDesignationSettings.ScrollingTextSettings.TextStyle.Fill.PredominantColor!.Value;
        ScrollingTextNormalBackgroundColor = settings.ScrollingTextSettings.BackgroundFill.PredominantColor ?? defaultDesignationSettings.ScrollingTextSettings.BackgroundFill.PredominantColor!.Value;
        ScrollingTextEmphasizedColor = settings.ScrollingTextSettings.EmphasizedTextStyle.Fill?.PredominantColor ?? defaultDesignationSettings.ScrollingTextSettings.EmphasizedTextStyle.Fill.PredominantColor!.Value;
        ScrollingTextEmphasizedBackgroundColor = settings.ScrollingTextSettings.EmphasizedBackgroundFill.PredominantColor ?? defaultDesignationSettings.ScrollingTextSettings.EmphasizedBackgroundFill.PredominantColor!.Value;

        // A saved size or position not in the list falls back to the first preset, Quarter Screen
        // or Top Left.
        SelectedVideoSizePreset = videoSizePresets
            .FirstOrDefault(p => p.Value == settings.VideoSize)
            ?? videoSizePresets[0];
        SelectedVideoPositionPreset = videoPositionPresets
            .FirstOrDefault(p => p.Value == settings.VideoPosition)
            ?? videoPositionPresets[0];

        VideoSizePresets.SetItems(videoSizePresets);
        VideoPositionPresets.SetItems(videoPositionPresets);
        ScrollingTextPositions.SetItems(scrollingTextPositions);
        // Must come after the SetItems call before it, since it searches ScrollingTextPositions.
        // Suppressing the cascade keeps the saved font size assigned above, and the saved line
        // count assigned below, from being replaced by position defaults.
        SetScrollingTextPositionWithoutCascade(settings.ScrollingTextSettings.Position);
        PauseIndicatorThreshold = settings.PauseIndicatorThreshold.TotalSeconds;
        BeginPlaybackWhenPresenting = settings.BeginPlaybackWhenPresenting;
        ScrollingTextShowPageLines = settings.ScrollingTextSettings.IncludePageLines;
        IsSmoothScrollingEnabled = settings.ScrollingTextSettings.UseSmoothScrolling;
        IsDesignationTextEnabled = settings.ScrollingTextSettings.IsVisible;
        SmoothScrollingDuration = settings.ScrollingTextSettings.LineTransitionDuration.TotalSeconds;
        SmoothScrollingOffset = settings.ScrollingTextSettings.LineTransitionOffset.TotalSeconds;
        LinkPadding = settings.LinkPadding.TotalSeconds;
        ScrollingTextLineSpacing = (float) settings.ScrollingTextSettings.LineSpacing;
        // As in HandleScrollingTextDefaultClick, the line count is set before the emphasized
        // count. The setters' clamping leaves a consistent pair in either order.
        ScrollingTextLineCount = settings.ScrollingTextSettings.LineCount;
        ScrollingTextEmphasizedLineCount = settings.ScrollingTextSettings.EmphasizedLineCount;
        UseHighlighterColorForScrollingText = settings.ScrollingTextSettings.UseHighlighterColor;
        UseSplitScreenForDynamicLinks = settings.UseSplitScreenForDynamicLinks;
        ScrollingTextMergeAdjacent = settings.ScrollingTextSettings.ShowAdjacentDesignationText;
        ClearScreenWhenPlaybackCompletes = settings.BlankScreenWhenPresentedDesignationCompletes;
        UnsynchedTextOpacity = (float) settings.TranscriptUnsynchedTextStyle.Opacity;

        // Transcript text settings live under Presentation, not Designations.
        ScrollingTextSettings transcriptSettings = ViewModelContext.AppSettings.Presentation.TranscriptTextSettings;
        // The transcript color fallbacks come from a freshly constructed PresentationSettings. The
        // transcript font fallback instead comes from the GetDefaults result.
        ScrollingTextSettings transcriptDefaults = new PresentationSettings().TranscriptTextSettings;

        SelectedTranscriptTextFontFamily = FindFontFamilyOption(transcriptFontFamilies, transcriptSettings.TextStyle.Format.FontFamily, defaults.Presentation.TranscriptTextSettings.TextStyle.Format.FontFamily);
        TranscriptTextFontFamilies.SetItems(transcriptFontFamilies);
        TranscriptTextFontSize = (float) transcriptSettings.TextStyle.Format.FontSize;
        IsTranscriptTextBold = transcriptSettings.TextStyle.Format.Weight > TextWeight.Normal;
        TranscriptTextColor = transcriptSettings.TextStyle.Fill?.PredominantColor ?? transcriptDefaults.TextStyle.Fill.PredominantColor!.Value;
        TranscriptTextBackgroundColor = transcriptSettings.BackgroundFill.PredominantColor ?? transcriptDefaults.BackgroundFill.PredominantColor!.Value;
        TranscriptTextShowPageLines = transcriptSettings.IncludePageLines;
        TranscriptTextLineSpacing = (float) transcriptSettings.LineSpacing;
        TranscriptPageLineGapWidth = (float) transcriptSettings.PageLineGapWidth;
        TranscriptTextSpeakerOutdent = (float) transcriptSettings.SpeakerOutdent;
        ScrollingTextStepSize = (float) transcriptSettings.ScrollingTextStepSize;

        EnableDocumentLinks = settings.EnableDocumentLinks;
        AllowOnTheFlyLinksWithShowMedia = settings.AllowOnTheFlyLinksWithShowMedia;
    }

    /// <summary>
    /// Both names are canonicalized before being compared with option values, which hold persisted
    /// names. The search order is the saved family, then the default family, then the first option,
    /// and the result is null only when `options` is empty. For example, a saved family that is no
    /// longer selectable but a default that is listed yields the default's option.
    /// </summary>
    private static Option<string> FindFontFamilyOption(IEnumerable<Option<string>> options, string familyName, string defaultFamilyName) {
        string name = FontFamily.CanonicalName(familyName);
        string defaultName = FontFamily.CanonicalName(defaultFamilyName);

        return options.FirstOrDefault(o => o.Value == name)
            ?? options.FirstOrDefault(o => o.Value == defaultName)
            ?? options.FirstOrDefault();
    }

    /// <summary>
    /// Every state passes here. The numeric ranges are instead enforced by the property setters
    /// through Constrain and ConstrainNonNegative.
    /// </summary>
    public override bool Validate() {
        return true;
    }

    /// <summary>
    /// Mutates the live settings objects from ViewModelContext.AppSettings in place and does
    /// nothing else.
    /// </summary>
    public override Task SaveChanges() {
        DesignationSettings designationSettings = ViewModelContext.AppSettings.Designations;
        ScrollingTextSettings transcriptTextSettings = ViewModelContext.AppSettings.Presentation.TranscriptTextSettings;
        return SaveChangesInternal(designationSettings, transcriptTextSettings);
    }

    /// <summary>
    /// Shared by SaveChanges and IsDirty, so the mapping from properties to settings exists only
    /// once. Seconds become TimeSpans through FromSeconds; for example, a CueStep of 2.5 is stored
    /// as 2.5 seconds.
    /// </summary>
    private Task SaveChangesInternal(DesignationSettings settings, ScrollingTextSettings transcriptTextSettings) {
        settings.PauseIndicatorThreshold = System.TimeSpan.FromSeconds(PauseIndicatorThreshold);
        // A null selection falls back to QuarterScreen, TopLeft and Below respectively.
        settings.VideoSize = SelectedVideoSizePreset?.Value ?? VideoSizePreset.QuarterScreen;
        settings.VideoPosition = SelectedVideoPositionPreset?.Value ?? VideoPositionPreset.TopLeft;
        settings.ScrollingTextSettings.Position = SelectedScrollingTextPosition?.Value ?? ScrollingTextPosition.Below;
        settings.ScrollingTextSettings.IncludePageLines = ScrollingTextShowPageLines;
        settings.ScrollingTextSettings.UseSmoothScrolling = IsSmoothScrollingEnabled;
        settings.ScrollingTextSettings.IsVisible = IsDesignationTextEnabled;
        settings.ScrollingTextSettings.LineTransitionDuration = System.TimeSpan.FromSeconds(SmoothScrollingDuration);
        settings.ScrollingTextSettings.LineTransitionOffset = System.TimeSpan.FromSeconds(SmoothScrollingOffset);
        settings.ScrollingTextSettings.SpeakerOutdent = SpeakerOutdent;
        settings.LinkPadding = System.TimeSpan.FromSeconds(LinkPadding);
        settings.ScrollingTextSettings.EmphasizedLineCount = ScrollingTextEmphasizedLineCount;
        settings.ScrollingTextSettings.LineCount = ScrollingTextLineCount;
        settings.ScrollingTextSettings.LineSpacing = ScrollingTextLineSpacing;
        settings.ScrollingTextSettings.UseHighlighterColor = UseHighlighterColorForScrollingText;
        settings.UseSplitScreenForDynamicLinks = UseSplitScreenForDynamicLinks;
        settings.CueStep = System.TimeSpan.FromSeconds(CueStep);
        settings.ResumePlaybackAfterCueStep = ResumePlaybackAfterCueStep;
        settings.BeginPlaybackWhenPresenting = BeginPlaybackWhenPresenting;

        // With no font selected, the family already in the settings is kept.
        settings.ScrollingTextSettings.TextStyle.Format.FontFamily = SelectedScrollingTextFontFamily?.Value ?? settings.ScrollingTextSettings.TextStyle.Format.FontFamily;
        settings.ScrollingTextSettings.TextStyle.Format.FontSize = ScrollingTextFontSize;
        settings.ScrollingTextSettings.TextStyle.Format.Weight = IsScrollingTextBold ? TextWeight.Bold : TextWeight.Normal;
        // Each fill is replaced by a new SolidColorBrush of the chosen color, so whatever fill the
        // settings held before is now solid.
        settings.ScrollingTextSettings.TextStyle.Fill = new SolidColorBrush(ScrollingTextNormalColor);

        // The emphasized style copies the normal style's family, size and weight, so only its fill
        // differs. The family is read back after the normal family has been resolved, so both
        // share the fallback outcome.
        settings.ScrollingTextSettings.EmphasizedTextStyle.Format.FontFamily = settings.ScrollingTextSettings.TextStyle.Format.FontFamily;
        settings.ScrollingTextSettings.EmphasizedTextStyle.Format.FontSize = ScrollingTextFontSize;
        settings.ScrollingTextSettings.EmphasizedTextStyle.Format.Weight = IsScrollingTextBold ? TextWeight.Bold : TextWeight.Normal;
        settings.ScrollingTextSettings.EmphasizedTextStyle.Fill = new SolidColorBrush(ScrollingTextEmphasizedColor);
        settings.ScrollingTextSettings.BackgroundFill = new SolidColorBrush(ScrollingTextNormalBackgroundColor);
        settings.ScrollingTextSettings.EmphasizedBackgroundFill = new SolidColorBrush(ScrollingTextEmphasizedBackgroundColor);
        settings.ScrollingTextSettings.ShowAdjacentDesignationText = ScrollingTextMergeAdjacent;
        settings.BlankScreenWhenPresentedDesignationCompletes = ClearScreenWhenPlaybackCompletes;
        settings.ScrollingTextSettings.PageLineGapWidth = PageLineGapWidth;
        settings.TranscriptUnsynchedTextStyle.Opacity = UnsynchedTextOpacity;

        // This block writes the transcript text values into the Presentation transcript settings
        // passed in.
        transcriptTextSettings.IncludePageLines = TranscriptTextShowPageLines;
        transcriptTextSettings.LineSpacing = TranscriptTextLineSpacing;
        transcriptTextSettings.TextStyle.Format.FontFamily = SelectedTranscriptTextFontFamily?.Value ?? transcriptTextSettings.TextStyle.Format.FontFamily;
        transcriptTextSettings.TextStyle.Format.FontSize = TranscriptTextFontSize;
        transcriptTextSettings.TextStyle.Format.Weight = IsTranscriptTextBold ? TextWeight.Bold : TextWeight.Normal;
        transcriptTextSettings.TextStyle.Fill = new SolidColorBrush(TranscriptTextColor);
        transcriptTextSettings.BackgroundFill = new SolidColorBrush(TranscriptTextBackgroundColor);
        transcriptTextSettings.PageLineGapWidth = TranscriptPageLineGapWidth;
        transcriptTextSettings.ScrollingTextStepSize = ScrollingTextStepSize;
        transcriptTextSettings.SpeakerOutdent = TranscriptTextSpeakerOutdent;

        settings.EnableDocumentLinks = EnableDocumentLinks;
        settings.AllowOnTheFlyLinksWithShowMedia = AllowOnTheFlyLinksWithShowMedia;

        // Completes synchronously. Returning a Task lets IsDirty await the same routine.
        return Task.CompletedTask;
    }

    /// <summary>
    /// Applies the current property values to clones of the live settings and compares each clone
    /// with its original through IsEquivalent. Any difference in either pair reports dirty. For
    /// example, changing only CueStep from 2 to 3 makes the clone's 3 seconds differ from the
    /// original 2 seconds, so the result is true.
    /// </summary>
    public override async Task<bool> IsDirty() {
        DesignationSettings originalDesignationSettings = ViewModelContext.AppSettings.Designations;
        ScrollingTextSettings originalTranscriptSettings = ViewModelContext.AppSettings.Presentation.TranscriptTextSettings;

        // Cloning first means SaveChangesInternal cannot touch the live settings during the check.
        DesignationSettings currentDesignationSettings = originalDesignationSettings.Clone();
        ScrollingTextSettings currentTranscriptSettings = originalTranscriptSettings.Clone();

        await SaveChangesInternal(currentDesignationSettings, currentTranscriptSettings);

        return !originalDesignationSettings.IsEquivalent(currentDesignationSettings) || !originalTranscriptSettings.IsEquivalent(currentTranscriptSettings);
    }

    /// <summary>
    /// Each entry gives a key, a label, a section key, and an optional description and keywords.
    /// The section keys group the entries under this page's headings.
    /// </summary>
    public override System.Collections.Generic.IEnumerable<PreferencesSearchEntry> GetSearchEntries() {
        return new System.Collections.Generic.List<PreferencesSearchEntry> {
            CreateSearchEntry("designations.pause-indicator-threshold", "Pause indicator threshold", "transcripts.transcript-viewer", keywords: "pause indicator gap silence transcript"),
            CreateSearchEntry("designations.play-on-publish-automatically", "Begin designation playback automatically", "playback.designations", keywords: "designation autoplay play present publish"),
            CreateSearchEntry("designations.clear-screen-on-playback-end", "Clear screen when designation playback completes", "playback.designations", keywords: "designation clear screen end finish"),
            CreateSearchEntry("designations.cue-step-seconds", "Designation cue step", "playback.designations", description: "How far to jump forward or backward on a cue step", keywords: "designation cue step skip jump seconds"),
            CreateSearchEntry("designations.resume-playback-after-cue-step", "Resume designation playback after cue step", "playback.designations"),

            CreateSearchEntry("designations.show-linked-media", "Show linked media in designations", "designations.linked-documents", keywords: "link linked exhibit document"),
            CreateSearchEntry("designations.allow-on-the-fly-links-on-show-media-command", "On-the-fly links with Show Media", "designations.linked-documents", keywords: "link on the fly show media command"),
            CreateSearchEntry("designations.split-screen-on-the-fly-linked-media", "Split-screen for on-the-fly linked media", "designations.linked-documents"),
            CreateSearchEntry("designations.selected-linked-video-position", "Video position with linked media", "designations.linked-documents", keywords: "picture in picture corner"),
            CreateSearchEntry("designations.selected-linked-video-size", "Video size with linked media", "designations.linked-documents", keywords: "picture in picture quarter sixth eighth"),
            CreateSearchEntry("designations.minimum-link-offset-seconds", "Minimum link offset", "designations.linked-documents"),

            CreateSearchEntry("designations.show-scrolling-text", "Show scrolling text in designations", "designations.scrolling-text", keywords: "scrolling text captions transcript show hide"),
            CreateSearchEntry("designations.scrolling-text-position", "Scrolling text position", "designations.scrolling-text", description: "Where the scrolling text sits relative to the designation video", keywords: "scrolling text position above below left right side top bottom placement video"),

            CreateSearchEntry("designations.selected-scrolling-text-font-type", "Scrolling text font", "designations.scrolling-text-style", keywords: "typeface"),
            CreateSearchEntry("designations.scrolling-text-font-weight", "Scrolling text font weight", "designations.scrolling-text-style", keywords: "bold"),
            CreateSearchEntry("designations.scrolling-text-font-size", "Scrolling text font size", "designations.scrolling-text-style"),
            CreateSearchEntry("designations.highlighter-color-scrolling-text", "Use highlighter color for scrolling text", "designations.scrolling-text-style"),
            CreateSearchEntry("designations.scrolling-text-normal-color", "Scrolling text color", "designations.scrolling-text-style"),
            CreateSearchEntry("designations.scrolling-text-background-color", "Scrolling text background color", "designations.scrolling-text-style"),
            CreateSearchEntry("designations.scrolling-text-emphasized-color", "Scrolling text emphasized text color", "designations.scrolling-text-style"),
            CreateSearchEntry("designations.scrolling-text-emphasized-background-color", "Scrolling text emphasized background color", "designations.scrolling-text-style"),
            CreateSearchEntry("designations.scrolling-text-line-spacing", "Scrolling text line spacing", "designations.scrolling-text-style"),

            CreateSearchEntry("designations.scrolling-text-line-numbers", "Number of scrolling text lines", "designations.scrolling-text"),
            CreateSearchEntry("designations.scrolling-text-emphasized-lines", "Emphasized scrolling text lines", "designations.scrolling-text"),
            CreateSearchEntry("designations.scrolling-text-show-page-line-numbers", "Page/line numbers in scrolling text", "designations.scrolling-text"),
            CreateSearchEntry("designations.scrolling-text-page-line-gap-width", "Scrolling text page/line gap", "designations.scrolling-text"),
            CreateSearchEntry("designations.scrolling-text-speaker-outdent", "Indent non-speaker lines in scrolling text", "designations.scrolling-text", keywords: "outdent indent speaker question answer"),
            CreateSearchEntry("designations.scrolling-text-continuous-text", "Continuous scrolling text between designations", "designations.scrolling-text"),

            CreateSearchEntry("designations.scrolling-text-smooth-scrolling", "Smooth scrolling", "designations.smooth-scrolling", keywords: "animate scrolling text"),
            CreateSearchEntry("designations.scrolling-text-smooth-scrolling-speed", "Smooth scrolling speed", "designations.smooth-scrolling"),
            CreateSearchEntry("designations.scrolling-text-smooth-scrolling-time-offset", "Smooth scrolling time offset", "designations.smooth-scrolling"),

            CreateSearchEntry("designations.published-transcript-text-font-type", "Published transcript text font", "transcripts.published-text", keywords: "typeface"),
            CreateSearchEntry("designations.published-transcript-text-font-weight", "Published transcript text font weight", "transcripts.published-text", keywords: "bold"),
            CreateSearchEntry("designations.published-transcript-text-font-size", "Published transcript text font size", "transcripts.published-text"),
            CreateSearchEntry("designations.published-transcript-text-color", "Published transcript text color", "transcripts.published-text"),
            CreateSearchEntry("designations.published-transcript-text-background-color", "Published transcript text background color", "transcripts.published-text"),
            CreateSearchEntry("designations.published-transcript-text-line-spacing", "Published transcript text line spacing", "transcripts.published-text"),

            CreateSearchEntry("designations.published-transcript-text-show-page-line", "Page/line numbers in published transcript text", "transcripts.published-text-layout"),
            CreateSearchEntry("designations.published-transcript-text-page-line-gap-width", "Published transcript text page/line gap", "transcripts.published-text-layout"),
            CreateSearchEntry("designations.published-transcript-text-speaker-outdent", "Indent non-speaker lines in published transcript text", "transcripts.published-text-layout", keywords: "outdent indent speaker question answer"),
            CreateSearchEntry("designations.published-transcript-text-scrolling-step-size", "Published transcript text scrolling step size", "transcripts.published-text-layout"),

            CreateSearchEntry("designations.unsynced-text-opacity", "Unsynced text opacity", "transcripts.transcript-viewer", keywords: "unsynced unsynchronized transcript viewer opacity dim"),
        };
    }


    /// <summary>
    /// Seconds. ConstrainNonNegative bounds the value from below.
    /// </summary>
    public double PauseIndicatorThreshold {

        get { return _pauseIndicatorThreshold; }
        set { SetProperty(ref _pauseIndicatorThreshold, value.ConstrainNonNegative()); }
    }

    public Option<VideoSizePreset> SelectedVideoSizePreset {

        get { return _selectedVideoSizePreset; }
        set { SetProperty(ref _selectedVideoSizePreset, value); }
    }

    public Option<VideoPositionPreset> SelectedVideoPositionPreset {

        get { return _selectedVideoPositionPreset; }
        set { SetProperty(ref _selectedVideoPositionPreset, value); }
    }

    /// <summary>
    /// The getter returns the stored option. The setter is described below.
    /// </summary>
    public Option<ScrollingTextPosition> SelectedScrollingTextPosition {

        get { return _selectedScrollingTextPosition; }
        set {
            // Captures the old position before storing, because SetProperty overwrites the field.
            ScrollingTextPosition? previous = _selectedScrollingTextPosition?.Value;
            // An unchanged value returns here, so neither the cascade nor the extra notification
            // runs.
            if(!SetProperty(ref _selectedScrollingTextPosition, value)) {
                return;
            }

            // Cascades only for a real change between non-null positions whose IsBeside results
            // differ, and only when not suppressed. A change from a null selection never cascades,
            // and neither does a change between two positions with the same IsBeside result.
            if(!_suppressScrollingTextPositionCascade && value?.Value is ScrollingTextPosition newPosition
                && previous is ScrollingTextPosition prevPosition
                && prevPosition.IsBeside() != newPosition.IsBeside()) {

                // Line count goes first, and its setter may lower the emphasized count to match.
                // Both new values pass through their own setters' bounds.
                ScrollingTextLineCount = newPosition.DefaultLineCount();
                ScrollingTextFontSize = newPosition.DefaultFontSize();
            }

            // Raised after any cascade has updated the dependent values.
            OnPropertyChanged(nameof(SelectedScrollingTextPosition));
        }
    }

    /// <summary>
    /// The try/finally clears the flag even if the assignment throws, so later changes by the user
    /// still cascade. An unlisted position falls back to the first option, or to null when the list
    /// is empty.
    /// </summary>
    private void SetScrollingTextPositionWithoutCascade(ScrollingTextPosition position) {
        _suppressScrollingTextPositionCascade = true;
        try {
            SelectedScrollingTextPosition = ScrollingTextPositions.FirstOrDefault(p => p?.Value == position)
                ?? ScrollingTextPositions.FirstOrDefault();

        } finally {
            _suppressScrollingTextPositionCascade = false;
        }
    }

    public bool UseSplitScreenForDynamicLinks {

        get { return _useSplitScreenForDynamicLinks; }
        set { SetProperty(ref _useSplitScreenForDynamicLinks, value); }
    }

    /// <summary>
    /// Seconds between cue steps. ConstrainNonNegative bounds the value from below.
    /// </summary>
    public double CueStep {

        get { return _cueStep; }
        set { SetProperty(ref _cueStep, value.ConstrainNonNegative()); }
    }

    /// <summary>
    /// Seconds, mapped to the TimeSpan LinkPadding.
    /// </summary>
    public double LinkPadding {

        get { return _linkPadding; }
        set { SetProperty(ref _linkPadding, value.ConstrainNonNegative()); }
    }

    public bool ResumePlaybackAfterCueStep {

        get { return _resumePlaybackAfterCueStep; }
        set { SetProperty(ref _resumePlaybackAfterCueStep, value); }
    }

    public bool ClearScreenWhenPlaybackCompletes {

        get { return _clearScreenWhenPlaybackCompletes; }
        set { SetProperty(ref _clearScreenWhenPlaybackCompletes, value); }
    }

    public Option<string> SelectedScrollingTextFontFamily {

        get { return _selectedScrollingTextFontFamily; }
        set { SetProperty(ref _selectedScrollingTextFontFamily, value); }
    }

    /// <summary>
    /// Limited to 8 through 120 by Constrain. The position cascade also sets the value through
    /// here.
    /// </summary>
    public float ScrollingTextFontSize {

        get { return _scrollingTextFontSize; }
        set { SetProperty(ref _scrollingTextFontSize, value.Constrain(8, 120)); }
    }


    public bool IsScrollingTextBold {

        get { return _isScrollingTextBold; }
        set { SetProperty(ref _isScrollingTextBold, value); }
    }

    public bool ScrollingTextMergeAdjacent {

        get { return _scrollingTextMergeAdjacent; }
        set { SetProperty(ref _scrollingTextMergeAdjacent, value); }
    }

    public double SmoothScrollingDuration {

        get { return _smoothScrollingDuration; }
        // Seconds. ConstrainNonNegative bounds the value from below.
        set { SetProperty(ref _smoothScrollingDuration, value.ConstrainNonNegative()); }
    }

    public double SmoothScrollingOffset {

        get { return _smoothScrollingOffset; }
        // Seconds, limited to 0 through 3600.
        set { SetProperty(ref _smoothScrollingOffset, value.Constrain(0, 3600.0)); }
    }

    public float ScrollingTextLineSpacing {

        get { return _scrollingTextSpacing; }
        // Uses the same 0 to 792 bound as the gap, step and outdent values in this class.
        set { SetProperty(ref _scrollingTextSpacing, value.Constrain(0f, 792.0f)); }
    }

    public int ScrollingTextLineCount {

        get { return _scrollingTextLineCount; }
        set {
            // The constrained value is stored, but the raw value is compared with the emphasized
            // count. For example, with 5 lines and 3 emphasized, setting 2 stores 2 and lowers
            // emphasized to 2. Setting -1 stores 0 and passes -1 to the emphasized setter, which
            // stores 0.
            if(SetProperty(ref _scrollingTextLineCount, value.Constrain(0, 1000))) {
                if(value < ScrollingTextEmphasizedLineCount) {
                    ScrollingTextEmphasizedLineCount = value;
                }
                // Raised after the emphasized count has been adjusted.
                OnPropertyChanged(nameof(ScrollingTextLineCount));
            }
        }
    }

    public int ScrollingTextEmphasizedLineCount {

        get { return _scrollingTextEmphasizedLineCount; }
        set {
            // Mirrors ScrollingTextLineCount: raising emphasized above the line count raises the
            // line count too. For example, with 5 lines, setting emphasized to 7 leaves both at 7.
            // The two setters then stop after one round, because neither condition holds again.
            if(SetProperty(ref _scrollingTextEmphasizedLineCount, value.Constrain(0, 1000))) {
                if(value > ScrollingTextLineCount) {
                    ScrollingTextLineCount = value;
                }
                // Raised after the line count has been adjusted.
                OnPropertyChanged(nameof(ScrollingTextEmphasizedLineCount));
            }
        }
    }

    public bool UseHighlighterColorForScrollingText {

        get { return _useHighlighterColorForScrollingText; }
        set { SetProperty(ref _useHighlighterColorForScrollingText, value); }
    }

    public bool ScrollingTextShowPageLines {

        get { return _scrollingTextShowPageLines; }
        set { SetProperty(ref _scrollingTextShowPageLines, value); }
    }

    public float PageLineGapWidth {

        get { return _pageLineGapWidth; }
        set { SetProperty(ref _pageLineGapWidth, value.Constrain(0f, 792.0f)); }
    }

    public Color ScrollingTextNormalColor {

        get { return _scrollingTextNormalColor; }
        set { SetProperty(ref _scrollingTextNormalColor, value); }
    }

    public Color ScrollingTextNormalBackgroundColor {

        get { return _scrollingTextNormalBackgroundColor; }
        set { SetProperty(ref _scrollingTextNormalBackgroundColor, value); }
    }

    public Color ScrollingTextEmphasizedColor {

        get { return _scrolingTextEmphasizedColor; }
        set { SetProperty(ref _scrolingTextEmphasizedColor, value); }
    }

    public Color ScrollingTextEmphasizedBackgroundColor {

        get { return _scrollingTextEmphasizedBackgroundColor; }
        set { SetProperty(ref _scrollingTextEmphasizedBackgroundColor, value); }
    }

    public bool IsSmoothScrollingEnabled {

        get { return _isSmoothScrollingEnabled; }
        set { SetProperty(ref _isSmoothScrollingEnabled, value); }
    }

    public bool IsDesignationTextEnabled {

        get { return _isDesignationTextEnabled; }
        set { SetProperty(ref _isDesignationTextEnabled, value); }
    }

    public bool BeginPlaybackWhenPresenting {

        get { return _beginPlaybackWhenPresenting; }
        set { SetProperty(ref _beginPlaybackWhenPresenting, value); }
    }

    public float UnsynchedTextOpacity {

        get { return _unsynchedTextOpacity; }
        // A fraction from 0 through 1, narrowed from the double Opacity of the unsynched text
        // style.
        set { SetProperty(ref _unsynchedTextOpacity, value.Constrain(0f, 1.0f)); }
    }

    public float ScrollingTextStepSize {

        get { return _scrollingTextStepSize; }
        // Saved into the transcript text settings, not the designation scrolling-text settings.
        set { SetProperty(ref _scrollingTextStepSize, value.Constrain(0f, 792.0f)); }
    }

    public float SpeakerOutdent {

        get { return _speakerOutdent; }
        // Outdent for designation scrolling text, saved to ScrollingTextSettings.SpeakerOutdent.
        set { SetProperty(ref _speakerOutdent, value.Constrain(0f, 792.0f)); }
    }

    public float TranscriptTextSpeakerOutdent {

        get { return _transcriptTextSpeakerOutdent; }
        // Outdent for published transcript text, saved to the Presentation transcript settings.
        set { SetProperty(ref _transcriptTextSpeakerOutdent, value.Constrain(0f, 792.0f)); }
    }

    public Option<string> SelectedTranscriptTextFontFamily {

        get { return _selectedTranscriptTextFontFamily; }
        set { SetProperty(ref _selectedTranscriptTextFontFamily, value); }
    }

    public float TranscriptTextFontSize {

        get { return _transcriptTextFontSize; }
        // Limited to 8 through 120, like the scrolling-text font size.
        set { SetProperty(ref _transcriptTextFontSize, value.Constrain(8, 120)); }
    }

    public bool IsTranscriptTextBold {

        get { return _isTranscriptTextBold; }
        set { SetProperty(ref _isTranscriptTextBold, value); }
    }

    public float TranscriptTextLineSpacing {

        get { return _transcriptTextSpacing; }
        // Limited to 0 through 792, and reset separately by ResetTranscriptTextLineSpacing.
        set { SetProperty(ref _transcriptTextSpacing, value.Constrain(0f, 792.0f)); }
    }

    public bool TranscriptTextShowPageLines {

        get { return _transcriptTextShowPageLines; }
        set { SetProperty(ref _transcriptTextShowPageLines, value); }
    }

    public float TranscriptPageLineGapWidth {

        get { return _transcriptPageLineGapWidth; }
        // Gap width for the published transcript text. PageLineGapWidth is the designation
        // counterpart.
        set { SetProperty(ref _transcriptPageLineGapWidth, value.Constrain(0f, 792.0f)); }
    }

    public Color TranscriptTextColor {

        get { return _transcriptTextNormalColor; }
        set { SetProperty(ref _transcriptTextNormalColor, value); }
    }

    public Color TranscriptTextBackgroundColor {

        get { return _transcriptTextBackgroundColor; }
        set { SetProperty(ref _transcriptTextBackgroundColor, value); }
    }

    public bool IsFindReplaceTranscriptTextEnabled {

        get { return _isFindReplaceTranscriptTextEnabled; }
        set { SetProperty(ref _isFindReplaceTranscriptTextEnabled, value); }
    }

    public bool EnableDocumentLinks {

        get { return _enableDocumentLinks; }
        set { SetProperty(ref _enableDocumentLinks, value); }
    }

    public bool AllowOnTheFlyLinksWithShowMedia {

        get { return _allowOnTheFlyLinksWithShowMedia; }
        set { SetProperty(ref _allowOnTheFlyLinksWithShowMedia, value); }
    }
}
