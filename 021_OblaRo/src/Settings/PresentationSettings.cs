/*
 * Holds presentation-wide settings. These cover scalar options, nested settings objects for
 * border, transcript, toolbars, status bar and background, and option lists for aspect and
 * transition. The nested objects are get-only and created along with each instance, so CopyTo and
 * SetDefaults update them in place rather than replacing them. The constructor calls SetDefaults,
 * which resets the base, then the scalar values, then the nested objects and aspect options.
 * IsEquivalent checks the base, the type, the nested settings and the scalars. PublishRestrictions
 * is a flags value that is also exposed as a single boolean for the admitted-only flag.
 */
namespace OblaRo.Settings;

using System;
using System.Diagnostics;

using Extensions;
using Drawing;
using Drawing.Effects;
using Collections;
using Media;
using Models;
using Spatial;

public class PresentationSettings : CanvasSettingsBase<PresentationSettings>
{
/// <summary>
/// The nested settings are get-only, so code holding a reference to one keeps the same object
/// across copies and resets.
/// </summary>
public StrokedStyle PresentationBorderStyle { get; } = new();

public Options<Aspect> AspectOptions { get; } = new();

public Options<Transition> TransitionOptions { get; } = new();

public ScrollingTextSettings TranscriptTextSettings { get; } = new();

public ViewerToolbarSettings ViewerToolbarSettings { get; } = new();

public PresentationDisplayToolbarSettings PresentationToolbarSettings { get; } = new();

public PresentationStatusBarSettings StatusBarSettings { get; } = new();

public PresentationBackgroundSettings Background { get; } = new();

public PresentationSettings()
{
    SetDefaults();
}

/// <summary>
/// Scalars are assigned directly. Each nested object then copies itself into the destination's
/// existing instance, with deepCopy passed on.
/// </summary>
public override void CopyTo(PresentationSettings destination, bool deepCopy = false)
{
    base.CopyTo(destination, deepCopy);
    destination.SuppressErrorsWhenPresenting = SuppressErrorsWhenPresenting;
    destination.IsViewerWaveformHidden = IsViewerWaveformHidden;
    destination.IsPresentationWaveformHidden = IsPresentationWaveformHidden;
    destination.PublishRestrictions = PublishRestrictions;
    destination.ConfirmWhenClosingPresentation = ConfirmWhenClosingPresentation;
    destination.PlaybackMode = PlaybackMode;
    destination.ViewerScrubPreview = ViewerScrubPreview;
    destination.PresentationScrubPreview = PresentationScrubPreview;

    PresentationBorderStyle.CopyTo(destination.PresentationBorderStyle, deepCopy);
    TranscriptTextSettings.CopyTo(destination.TranscriptTextSettings, deepCopy);
    Background.CopyTo(destination.Background, deepCopy);
    ViewerToolbarSettings.CopyTo(destination.ViewerToolbarSettings, deepCopy);
    PresentationToolbarSettings.CopyTo(destination.PresentationToolbarSettings, deepCopy);
    StatusBarSettings.CopyTo(destination.StatusBarSettings, deepCopy);
}

/// <summary>
/// The base check runs first and the type test second; after that, nested and scalar values are
/// compared, and the first mismatch returns false.
/// </summary>
public override bool IsEquivalent(object other, Tolerance tolerance)
{
    if (!base.IsEquivalent(other, tolerance))
    {
    return false;
    }
    
    if (other is not PresentationSettings settings)
    {
    return false;
    }
    
    // Each nested comparison is made from the other instance's object against this one, with the
    // same tolerance.
    if (!settings.PresentationToolbarSettings.IsEquivalent(PresentationToolbarSettings, tolerance))
    {
    return false;
    }

    if (!settings.ViewerToolbarSettings.IsEquivalent(ViewerToolbarSettings, tolerance))
    {
    return false;
    }

    if (!settings.StatusBarSettings.IsEquivalent(StatusBarSettings, tolerance))
    {
    return false;
    }

    // Everything from here through PresentationScrubPreview is compared by exact equality.
    if (settings.SuppressErrorsWhenPresenting != SuppressErrorsWhenPresenting)
    {
    return false;
    }

    if (settings.IsViewerWaveformHidden != IsViewerWaveformHidden)
    {
    return false;
    }

    if (settings.IsPresentationWaveformHidden != IsPresentationWaveformHidden)
    {
    return false;
    }

    if (settings.ConfirmWhenClosingPresentation != ConfirmWhenClosingPresentation)
    {
    return false;
    }
    
    if (settings.PublishRestrictions != PublishRestrictions)
    {
    return false;
    }
    
    if (settings.PlaybackMode != PlaybackMode)
    {
    return false;
    }

    if (settings.ViewerScrubPreview != ViewerScrubPreview)
    {
    return false;
    }

    if (settings.PresentationScrubPreview != PresentationScrubPreview)
    {
    return false;
    }

    // Background is compared last, again using the shared tolerance.
    if (!settings.Background.IsEquivalent(Background, tolerance))
    {
    return false;
    }

    return true;
}

/// <summary>
/// The method is sealed so the constructor can call it without reaching a further override. The
/// base reset runs first.
/// </summary>
public sealed override void SetDefaults()
{
    base.SetDefaults();

    AutoPrefetchMedia = true;
    AutoAddPresentedMediaToTargetNotebook = false;
    RecentDisplays = ReadOnlyArray<PresentationDisplayInfo>.Empty;
    DisplayMatchThreshold = Constants.DisplayMatchThresholdDefault;
    ReduceBackgroundIndicatorIntensity = false;
    UndoLimit = Constants.UndoLimitDefault;
    ConfirmWhenClosingPresentation = false;
    VertexEditingThreshold = Constants.VertexEditingThresholdDefault;
    UseDoubleClickToEraseAnnotations = true;
    IsToolRequiredToDoubleClickToErase = false;
    IsPaneContentLockedOnSave = true;
    SuppressErrorsWhenPresenting = false;
    IsViewerWaveformHidden = false;
    IsPresentationWaveformHidden = false;
    // A new Stroke object replaces the border stroke, so any stroke reference taken earlier no
    // longer reflects the border.
    PresentationBorderStyle.Stroke = new Stroke
                                       {
                                       Brush = new SolidColorBrush(Constants.PresentationBorderColorDefault),
                                       Thickness = Constants.PresentationBorderThicknessDefault,
                                       JointStyle = StrokeJointStyle.Angled
                                       };
    // The transcript defaults to 40-point Times New Roman in black on white, with 25 lines at a
    // spacing of 1.3.
    TranscriptTextSettings.IncludePageLines = true;
    TranscriptTextSettings.TextStyle.Fill = new SolidColorBrush("#000");
    TranscriptTextSettings.TextStyle.Format.FontSize = 40.0f;
    TranscriptTextSettings.TextStyle.Format.FontFamily = FontFamily.TimesNewRoman.PersistedName;
    TranscriptTextSettings.TextStyle.Format.Weight = TextWeight.Normal;
    TranscriptTextSettings.BackgroundFill = new SolidColorBrush("#FFF");
    TranscriptTextSettings.LineSpacing = 1.3f;
    TranscriptTextSettings.LineCount = 25;
    TranscriptTextSettings.PageLineGapWidth = 40.0f;
    TranscriptTextSettings.CurrentLinePosition = ScrollingTextCurrentLinePosition.Default;
    TranscriptTextSettings.EmphasizedLineCount = 0;
    // The status bar and background each reset themselves through their own SetDefaults.
    StatusBarSettings.SetDefaults();
    Background.SetDefaults();
    CaptureVerticalResolution = 1080;
    PublishRestrictions = PublishRestrictions.None;
    PlaybackMode = PresentationPlaybackMode.AllowAll;
    ViewerScrubPreview = ScrubPreviewSize.Small;
    PresentationScrubPreview = ScrubPreviewSize.Off;
    ViewerToolbarSettings.SetDefaults();
    PresentationToolbarSettings.SetDefaults();
    // The aspect options list holds two entries. Choosing one assigns Aspect, and the matching
    // entry reports as current through IsEquivalent.
    AspectOptions.SetItems(ReadOnlyArray.ToReadOnly(new Option<Aspect>[]
        {
            new ("16 x 9", Aspect.Ratio16x9, v => Aspect = v, v => Aspect.IsEquivalent(v)),
            new ("4 x 3", Aspect.Ratio4x3, v => Aspect = v, v => Aspect.IsEquivalent(v))
        }));
}

/// <summary>
/// The new instance already carries defaults, because the constructor calls SetDefaults.
/// </summary>
public override PresentationSettings CloneEmpty() => new();

public bool AutoPrefetchMedia
{
    get => _autoPrefetchMedia;
    set => Notifier.SetProperty(ref _autoPrefetchMedia, value);
}

public IReadOnlyArray<PresentationDisplayInfo> RecentDisplays
{
    get => _recentDisplays;
    set => Notifier.SetProperty(ref _recentDisplays, value);
}

public float DisplayMatchThreshold
{
    get => _displayMatchThreshold;
    set => Notifier.SetProperty(ref _displayMatchThreshold, value);
}

public bool ReduceBackgroundIndicatorIntensity
{
    get => _reduceIndicatorIntensity;
    set => Notifier.SetProperty(ref _reduceIndicatorIntensity, value);
}

public bool AutoAddPresentedMediaToTargetNotebook
{
    get => _autoAddPresentedMediaToTargetNotebook;
    set => Notifier.SetProperty(ref _autoAddPresentedMediaToTargetNotebook, value);
}

public bool ConfirmWhenClosingPresentation
{
    get => _confirmClosePresentation;
    set => Notifier.SetProperty(ref _confirmClosePresentation, value);
}

public bool SuppressErrorsWhenPresenting
{
    get => _suppressErrorsWhenPresenting;
    set => Notifier.SetProperty(ref _suppressErrorsWhenPresenting, value);
}

public bool IsViewerWaveformHidden
{
    get => _isViewerWaveformHidden;
    set => Notifier.SetProperty(ref _isViewerWaveformHidden, value);
}

public bool IsPresentationWaveformHidden
{
    get => _isPresentationWaveformHidden;
    set => Notifier.SetProperty(ref _isPresentationWaveformHidden, value);
}

public PublishRestrictions PublishRestrictions
{
    [DebuggerStepThrough]
    get => _publishRestrictions;
    set
    {
        // An unchanged value returns here, so no derived notice fires.
        if (!Notifier.SetProperty(ref _publishRestrictions, value))
        {
            return;
        }

        // The notice for the derived flag is raised first, followed by the notice for
        // PublishRestrictions itself.
        OnPropertyChanged(nameof(IsPublishRestrictedToAdmittedOnly));
        OnPropertyChanged(nameof(PublishRestrictions));
    }
}

public bool IsPublishRestrictedToAdmittedOnly
{
    // The flag is tested with a bitwise AND, so other flags set alongside it have no effect on the
    // result.
    get => (PublishRestrictions & PublishRestrictions.Flag_Admitted) == PublishRestrictions.Flag_Admitted;
    // Setting true ORs the flag in and setting false masks only it out, leaving other flags as
    // they are. Because the write goes through PublishRestrictions, both change notices fire.
    set => PublishRestrictions = value
                                     ? PublishRestrictions | PublishRestrictions.Flag_Admitted
                                     : PublishRestrictions & ~PublishRestrictions.Flag_Admitted;
}

public PresentationPlaybackMode PlaybackMode
{
    get => _playbackMode;
    set => Notifier.SetProperty(ref _playbackMode, value);
}

public ScrubPreviewSize ViewerScrubPreview
{
    get => _viewerScrubPreview;
    set => Notifier.SetProperty(ref _viewerScrubPreview, value);
}

public ScrubPreviewSize PresentationScrubPreview
{
    get => _presentationScrubPreview;
    set => Notifier.SetProperty(ref _presentationScrubPreview, value);
}

private bool _autoPrefetchMedia;
private bool _autoAddPresentedMediaToTargetNotebook;
private float _displayMatchThreshold;
private bool _reduceIndicatorIntensity;
private bool _confirmClosePresentation;
private bool _suppressErrorsWhenPresenting;
private bool _isViewerWaveformHidden;
private bool _isPresentationWaveformHidden;
private PublishRestrictions _publishRestrictions;
private PresentationPlaybackMode _playbackMode;
private ScrubPreviewSize _viewerScrubPreview;
private ScrubPreviewSize _presentationScrubPreview;
/// <summary>
/// Starting from an empty array means RecentDisplays is non-null even before SetDefaults runs.
/// </summary>
private IReadOnlyArray<PresentationDisplayInfo> _recentDisplays = ReadOnlyArray<PresentationDisplayInfo>.Empty;
}
