/*
 * Converts presentation settings and their status-bar section to and from XML-serializable
 * transfer objects. Each DTO constructor takes a snapshot of a live settings object, wrapping
 * plain values with Dto.Create and building a nested DTO for each section. Each CopyTo writes back
 * onto an existing settings object only the entries the DTO holds, so a partly filled file lays
 * its values over the current ones instead of resetting them. Time spans are stored as whole
 * milliseconds, and colour presets as name/value pairs keyed by their array index. Nested sections
 * are applied through their own DTOs' CopyTo against the destination's existing sub-objects.
 */
using System.Collections.Generic;
using System.Xml.Serialization;
using OblaRo.Collections;
using OblaRo.Drawing;
using OblaRo.Extensions;
using OblaRo.Models;
using OblaRo.Spatial;
using OblaRo.Dto.Drawing;
using OblaRo.Settings;
using Color = OblaRo.Drawing.Color;

namespace OblaRo.Dto.Settings
{
    /// <summary>
    /// XmlSerializer uses PresentationSettings as the XML type name instead of the class name, so
    /// the stored name and the class name are separate.
    /// </summary>
    [XmlType("PresentationSettings")]
    public class PresentationSettingsDto : DataTransferObject<PresentationSettings>
    {
        /// <summary>
        /// Kept for XmlSerializer, which needs a public parameterless constructor; properties whose
        /// elements are absent from the XML stay null.
        /// </summary>
        public PresentationSettingsDto()
        {}
        /// <summary>
        /// Takes a snapshot of a live settings object for saving. Only the four indicator styles,
        /// the tool settings and the colour presets are checked for null; when the source lacks
        /// one, that property stays null and so is left out of the output.
        /// </summary>
        public PresentationSettingsDto(PresentationSettings s)
        {
            Aspect = Dto.Create(s.Aspect);
            // Each aspect option becomes a named entry here, and CopyTo rebuilds the option set
            // from these entries through ValueOptionDto.TryCreateEach.
            AspectOptions = ValueOptionDto.CreateEach(s.AspectOptions);
            PresentationToolbarSettings = new ToolbarSettingsDto(s.PresentationToolbarSettings);
            ViewerToolbarSettings = new ToolbarSettingsDto(s.ViewerToolbarSettings);
            AutoPrefetchMedia = Dto.Create(s.AutoPrefetchMedia);
            IsPerDisplayDpiScalingEnabled = Dto.Create(s.IsPerDisplayDpiScalingEnabled);
            UseDoubleClickToEraseAnnotations = Dto.Create(s.UseDoubleClickToEraseAnnotations);
            IsToolRequiredToDoubleClickToErase = Dto.Create(s.IsToolRequiredToDoubleClickToErase);
            AutoAddPresentedMediaToTargetNotebook = Dto.Create(s.AutoAddPresentedMediaToTargetNotebook);
            CaptureVerticalResolution = Dto.Create(s.CaptureVerticalResolution);
            MediaPrefetchCacheCount = Dto.Create(s.MediaPrefetchCacheCount);
            // The double-to-int cast truncates toward zero, so a 1500.7 ms timeout is stored as
            // 1500; the same holds for the prefetch delay below. Only spans up to int.MaxValue
            // milliseconds, about 24.8 days, fit the field.
            MediaTimeoutMilliseconds = Dto.Create((int)s.MediaTimeout.TotalMilliseconds);
            MediaPrefetchDelayMilliseconds = Dto.Create((int)s.MediaPrefetchDelay.TotalMilliseconds);
            RenderQuality = Dto.Create(s.RenderQuality);
            HitTolerance = Dto.Create(s.HitTolerance);
            MediaHeight = Dto.Create(s.MediaHeight);
            CanvasHeight = Dto.Create(s.CanvasHeight);
            MinVerticalResolution = Dto.Create(s.MinVerticalResolution);
            MaxVerticalResolution = Dto.Create(s.MaxVerticalResolution);
            MediaMaxPixelCount = Dto.Create(s.MediaMaxPixelCount);
            RoundedShapeSegments = Dto.Create(s.RoundedShapeSegments);
            VertexEditingThreshold = Dto.Create(s.VertexEditingThreshold);
            SuppressErrorsWhenPresenting = Dto.Create(s.SuppressErrorsWhenPresenting);
            ResolutionChangeThreshold = Dto.Create(s.ResolutionChangeThreshold);
            // A null source list leaves RecentDisplays null, so it is written as absent rather
            // than as an empty array; otherwise each display gets its own DTO in the same order.
            RecentDisplays = s.RecentDisplays?.SelectToArray(b => new PresentationDisplayInfoDto(b));
            SplitScreenGap = Dto.Create(s.SplitScreenGap);
            ScrollingPageGap = Dto.Create(s.ScrollingPageGap);
            NudgeDegrees = Dto.Create(s.NudgeDegrees);
            UndoLimit = Dto.Create(s.UndoLimit);
            ConfirmWhenClosingPresentation = Dto.Create(s.ConfirmWhenClosingPresentation);
            ReduceBackgroundIndicatorIntensity = Dto.Create(s.ReduceBackgroundIndicatorIntensity);
            IsPaneContentLockedOnSave = Dto.Create(s.IsPaneContentLockedOnSave);
            IsViewerWaveformHidden = Dto.Create(s.IsViewerWaveformHidden);
            IsPresentationWaveformHidden = Dto.Create(s.IsPresentationWaveformHidden);
            PublishRestrictions = Dto.Create(s.PublishRestrictions);
            PlaybackMode = Dto.Create(s.PlaybackMode);
            ViewerScrubPreview = Dto.Create(s.ViewerScrubPreview);
            PresentationScrubPreview = Dto.Create(s.PresentationScrubPreview);
            TranscriptTextSettings = new ScrollingTextSettingsDto(s.TranscriptTextSettings);
            ModelViewer = new ModelViewerSettingsDto(s.ModelViewer);
            Background = new PresentationBackgroundSettingsDto(s.Background);
            StatusBarSettings = new PresentationStatusBarSettingsDto(s.StatusBarSettings);
            PresentationBorderStyle = new StyleDto(s.PresentationBorderStyle);
            UseSceneTransitions = Dto.Create(s.UseSceneTransitions);
            UseMediaTransitions = Dto.Create(s.UseMediaTransitions);
            PresentationTransitionKind = Dto.Create(s.PresentationTransitionKind);
            // Rounded rather than truncated, unlike the media timings above, so a 249.6 ms
            // duration is stored as 250 and not 249.
            TransitionDurationMilliseconds = Dto.Create((int)System.Math.Round(s.TransitionDuration.TotalMilliseconds));
            UseFirstSceneTransition = Dto.Create(s.UseFirstSceneTransition);
            UseOnAirTransitions = Dto.Create(s.UseOnAirTransitions);
            FramesPerSecond = Dto.Create(s.FramesPerSecond);
            // A null style here leaves the DTO property null, and CopyTo then skips it because
            // TryCreate has nothing to build.
            if(s.HoverIndicatorStyle != null)
                HoverIndicatorStyle = new StyleDto(s.HoverIndicatorStyle);
            if(s.SelectionIndicatorStyle != null)
                SelectionIndicatorStyle = new StyleDto(s.SelectionIndicatorStyle);
            if(s.SelectionIndicatorExtentStyle != null)
                SelectionIndicatorExtentStyle = new StyleDto(s.SelectionIndicatorExtentStyle);
            if(s.ActivePaneBackgroundStyle != null)
                ActivePaneBackgroundStyle = new StyleDto(s.ActivePaneBackgroundStyle);
            if(s.ToolSettings!= null)
                ToolSettings = new PresentationToolSettingsDto(s.ToolSettings);
            IsHotkeyRequiredForScrolling = Dto.Create(s.IsHotkeyRequiredForScrolling);
            // Presets are stored with their array position as the name: a two-colour array becomes
            // entries named "0" and "1". CopyTo parses these names to put each colour back in its
            // slot.
            if(s.ColorPresets != null)
            {
                ColorPresets = new ValueOptionDto<Color>[s.ColorPresets.Length];
                for(var i = 0; i < s.ColorPresets.Length; ++i)
                    ColorPresets[i] = new ValueOptionDto<Color>(i.ToString(), s.ColorPresets[i]);
            }
        }

        /// <summary>
        /// Lays this DTO over an existing settings object instead of building a new one. The
        /// deepCopy flag is passed on only to the selection extent style; the border style is
        /// always copied with true, and the nested sections are called without the flag.
        /// </summary>
        public override void CopyTo(PresentationSettings destination, bool deepCopy = false)
        {
            // The border style is copied into the destination's existing style object, not swapped
            // for a new one, so that object itself receives the loaded values.
            if(PresentationBorderStyle.TryCreate(out var style))
                style.CopyTo(destination.PresentationBorderStyle, true);
            // When the DTO holds displays, the destination's whole list is replaced by the rebuilt
            // one; otherwise the destination keeps its current list.
            if(RecentDisplays.TryCreateEach(out var list, false))
                destination.RecentDisplays = list;
            // Each ValueDto entry is applied only when TryGetValue yields a value, so entries
            // missing from the DTO keep the destination's current setting.
            if(ReduceBackgroundIndicatorIntensity.TryGetValue(out var reduce))
                destination.ReduceBackgroundIndicatorIntensity = reduce;
            if(Aspect.TryGetValue(out var aspect))
                destination.Aspect = aspect;
            if(ConfirmWhenClosingPresentation.TryGetValue(out var confirm))
                destination.ConfirmWhenClosingPresentation = confirm;
            if(IsPaneContentLockedOnSave.TryGetValue(out var locked))
                destination.IsPaneContentLockedOnSave = locked;
            if(IsViewerWaveformHidden.TryGetValue(out var viewerWaveform))
                destination.IsViewerWaveformHidden = viewerWaveform;
            if(IsPresentationWaveformHidden.TryGetValue(out var presentationWaveform))
                destination.IsPresentationWaveformHidden = presentationWaveform;
            if(PublishRestrictions.TryGetValue(out var publish))
                destination.PublishRestrictions = publish;
            if(PlaybackMode.TryGetValue(out var mode))
                destination.PlaybackMode = mode;
            if(ViewerScrubPreview.TryGetValue(out var viewerScrub))
                destination.ViewerScrubPreview = viewerScrub;
            if(PresentationScrubPreview.TryGetValue(out var presentationScrub))
                destination.PresentationScrubPreview = presentationScrub;
            if(AutoAddPresentedMediaToTargetNotebook.TryGetValue(out var autoAdd))
                destination.AutoAddPresentedMediaToTargetNotebook = autoAdd;
            // These entries are tested against null and read through Value directly; a null
            // property leaves the destination's value as it was.
            if(AutoPrefetchMedia != null)
                destination.AutoPrefetchMedia = AutoPrefetchMedia.Value;
            if(IsPerDisplayDpiScalingEnabled != null)
                destination.IsPerDisplayDpiScalingEnabled = IsPerDisplayDpiScalingEnabled.Value;
            if(RenderQuality != null)
                destination.RenderQuality = RenderQuality.Value;
            if(MediaHeight != null)
                destination.MediaHeight = MediaHeight.Value;
            if(CanvasHeight != null)
                destination.CanvasHeight = CanvasHeight.Value;
            if(MinVerticalResolution != null)
                destination.MinVerticalResolution = MinVerticalResolution.Value;
            if(MaxVerticalResolution != null)
                destination.MaxVerticalResolution = MaxVerticalResolution.Value;
            if(MediaMaxPixelCount != null)
                destination.MediaMaxPixelCount = MediaMaxPixelCount.Value;
            if(ResolutionChangeThreshold.TryGetValue(out var threshold))
                destination.ResolutionChangeThreshold = threshold;
            if(UseMediaTransitions.TryGetValue(out var useMedia))
                destination.UseMediaTransitions = useMedia;
            if(UseSceneTransitions.TryGetValue(out var useScene))
                destination.UseSceneTransitions = useScene;
            if(PresentationTransitionKind.TryGetValue(out var kind))
                destination.PresentationTransitionKind = kind;
            // Milliseconds come back as a TimeSpan, so a stored 250 becomes a quarter-second
            // transition.
            if(TransitionDurationMilliseconds.TryGetValue(out var d))
                destination.TransitionDuration = System.TimeSpan.FromMilliseconds(d);
            if(UseFirstSceneTransition.TryGetValue(out var first))
                destination.UseFirstSceneTransition = first;
            if(UseOnAirTransitions.TryGetValue(out var onAir))
                destination.UseOnAirTransitions = onAir;
            if(FramesPerSecond.TryGetValue(out var fps))
                destination.FramesPerSecond = fps;
            if(HitTolerance != null)
                destination.HitTolerance = HitTolerance.Value;
            if(RoundedShapeSegments != null)
                destination.RoundedShapeSegments = RoundedShapeSegments.Value;
            if(VertexEditingThreshold != null)
                destination.VertexEditingThreshold = VertexEditingThreshold.Value;
            if(MediaPrefetchCacheCount != null)
                destination.MediaPrefetchCacheCount = MediaPrefetchCacheCount.Value;
            // Both media timings go back through TimeSpan.FromMilliseconds, reversing the
            // truncated conversion in the constructor; a stored 1500 becomes 1.5 seconds.
            if(MediaPrefetchDelayMilliseconds != null)
                destination.MediaPrefetchDelay = System.TimeSpan.FromMilliseconds(MediaPrefetchDelayMilliseconds.Value);
            if(MediaTimeoutMilliseconds != null)
                destination.MediaTimeout = System.TimeSpan.FromMilliseconds(MediaTimeoutMilliseconds.Value);
            // The hover, selection and active-pane styles are replaced by newly created objects.
            // The extent style below is instead copied into the destination's existing object,
            // using the caller's deepCopy choice.
            if(HoverIndicatorStyle.TryCreate(out var hover))
                destination.HoverIndicatorStyle = hover;
            if(SelectionIndicatorStyle.TryCreate(out var selection))
                destination.SelectionIndicatorStyle = selection;
            if(SelectionIndicatorExtentStyle.TryCreate(out var extent))
                extent.CopyTo(destination.SelectionIndicatorExtentStyle, deepCopy);
            if(ActivePaneBackgroundStyle.TryCreate(out var active))
                destination.ActivePaneBackgroundStyle = active;
            if(ColorPresets != null)
            {
                foreach(var p in ColorPresets)
                {
                    // A preset is applied only if its name parses as an integer, that integer
                    // passes the IsBetween check against the destination array, and a colour can
                    // be created. When the destination has no preset array, -1 is passed as the
                    // upper bound instead of reading the length of a null array.
                    if(int.TryParse(p.Name, out var index) && 
                       index.IsBetween(0, destination.ColorPresets?.Length ?? -1) &&
                       p.TryCreate(out var color))
                    {
                        // Slots with no matching preset keep their current colour. If two presets
                        // share a name, the later one in array order is written last and wins.
                        destination.ColorPresets[index] = color.Value;
                    }
                }
            }
            // Toolbar sections are merged into the destination's existing toolbar objects; a null
            // section leaves the matching toolbar untouched.
            PresentationToolbarSettings?.CopyTo(destination.PresentationToolbarSettings);
            ViewerToolbarSettings?.CopyTo(destination.ViewerToolbarSettings);
            
            // Both callbacks act on destination.Aspect, which was already set from the Aspect
            // field above, so the equivalence test compares each option with the newly loaded
            // aspect. Moving this block above that assignment would change what it compares
            // against. The option set is replaced only when TryCreateEach returns true.
            if(ValueOptionDto.TryCreateEach(AspectOptions, out var options, v =>
            {
                destination.Aspect = v;
            },
               v => destination.Aspect.IsEquivalent(v)))
            {
                destination.AspectOptions.SetOptions(options);
            }
            if(UseDoubleClickToEraseAnnotations.TryGetValue(out var doubleClick))
                destination.UseDoubleClickToEraseAnnotations = doubleClick;
            if(IsToolRequiredToDoubleClickToErase.TryGetValue(out var doubleClickTool))
                destination.IsToolRequiredToDoubleClickToErase = doubleClickTool;
            
            if(SplitScreenGap.TryGetValue(out var gap))
                destination.SplitScreenGap = gap;
            if(ScrollingPageGap.TryGetValue(out var scrollGap))
                destination.ScrollingPageGap = scrollGap;
            if(NudgeDegrees.TryGetValue(out var degrees))
                destination.NudgeDegrees = degrees;
            if(UndoLimit.TryGetValue(out var limit))
                destination.UndoLimit = limit;
            if(SuppressErrorsWhenPresenting.TryGetValue(out var suppress))
                destination.SuppressErrorsWhenPresenting = suppress;
            if(CaptureVerticalResolution.TryGetValue(out var capture))
                destination.CaptureVerticalResolution = capture;
            if(IsHotkeyRequiredForScrolling.TryGetValue(out var required))
                destination.IsHotkeyRequiredForScrolling = required;
            // Each nested section is copied into the destination's existing sub-object; a section
            // absent from the DTO leaves that part of the destination unchanged.
            ToolSettings?.CopyTo(destination.ToolSettings);
            TranscriptTextSettings?.CopyTo(destination.TranscriptTextSettings);
            ModelViewer?.CopyTo(destination.ModelViewer);
            Background?.CopyTo(destination.Background);
            StatusBarSettings?.CopyTo(destination.StatusBarSettings);
        }

        // Presentation settings

        public ValueDto<Aspect> Aspect { get; set; }
        public ValueDto<PublishRestrictions> PublishRestrictions { get; set; }
        public ValueDto<PresentationPlaybackMode> PlaybackMode { get; set; }
        public ValueDto<ScrubPreviewSize> ViewerScrubPreview { get; set; }
        public ValueDto<ScrubPreviewSize> PresentationScrubPreview { get; set; }

        public ValueDto<bool> IsToolbarVisible { get; set; }
        public ValueDto<bool> IsStatusVisible { get; set; }
        public ValueDto<bool> IsToolbarFloating { get; set; }
        public ValueDto<Side> ToolbarPosition { get; set; }
        public ValueDto<bool> AutoPrefetchMedia { get; set; }
        public ValueDto<bool> IsPerDisplayDpiScalingEnabled { get; set; }
        public ValueDto<bool> AutoAddPresentedMediaToTargetNotebook { get; set; }
        public StyleDto HoverIndicatorStyle { get; set; }
        public StyleDto SelectionIndicatorStyle { get; set; }
        public StyleDto SelectionIndicatorExtentStyle { get; set; }
        public StyleDto ActivePaneBackgroundStyle { get; set; }
        public ValueDto<bool> IsPaneContentLockedOnSave { get; set; }
        public ValueDto<bool> IsViewerWaveformHidden { get; set; }
        public ValueDto<bool> IsPresentationWaveformHidden { get; set; }
        public ValueDto<bool> UseDoubleClickToEraseAnnotations { get; set; }
        public ValueDto<bool> IsToolRequiredToDoubleClickToErase { get; set; }
        public ValueDto<bool> ReduceBackgroundIndicatorIntensity { get; set; }
        public ValueDto<bool> IsHotkeyRequiredForScrolling { get; set; }
        public TransitionDto Transition { get; set; }
        public ValueDto<float> SplitScreenGap { get; set; }
        public ValueDto<float> ScrollingPageGap { get; set; }
        public ValueDto<float> NudgeDegrees { get; set; }
        public ValueDto<float> RenderQuality { get; set; }
        public ValueDto<float> MediaHeight { get; set; }
        public ValueDto<float> CanvasHeight { get; set; }
        public ValueDto<float> HitTolerance { get; set; }
        public ValueDto<int> MinVerticalResolution { get; set; }
        public ValueDto<int> MaxVerticalResolution { get; set; }
        public ValueDto<int> MediaMaxPixelCount { get; set; }
        public ValueDto<Tolerance> ResolutionChangeThreshold { get; set; }
        public ValueDto<int> MediaTimeoutMilliseconds { get; set; }
        public ValueDto<int> MediaPrefetchDelayMilliseconds { get; set; }
        public ValueDto<int> MediaPrefetchCacheCount { get; set; }
        public ValueDto<int> RoundedShapeSegments { get; set; }
        public ValueDto<int> VertexEditingThreshold { get; set; }
        public ValueDto<int> UndoLimit { get; set; }
        public ValueDto<float> FramesPerSecond { get; set; }
        public ValueDto<bool> UseSceneTransitions { get; set; }
        public ValueDto<bool> UseMediaTransitions { get; set; }
        public ValueDto<PresentationTransitionKind> PresentationTransitionKind { get; set; }
        /// <summary>
        /// Whole milliseconds; the constructor rounds the duration to the nearest millisecond
        /// before storing it.
        /// </summary>
        public ValueDto<int> TransitionDurationMilliseconds { get; set; }
        public ValueDto<bool> UseFirstSceneTransition { get; set; }
        public ValueDto<bool> UseOnAirTransitions { get; set; }
        public ValueDto<bool> SuppressErrorsWhenPresenting { get; set; }
        public ValueDto<bool> ConfirmWhenClosingPresentation { get; set; }
        public ValueDto<int> CaptureVerticalResolution { get; set; }
        /// <summary>
        /// Null when the source had no list; CopyTo then keeps the destination's list.
        /// </summary>
        public PresentationDisplayInfoDto[] RecentDisplays { get; set; }
        public PresentationToolSettingsDto ToolSettings { get; set; }
        public ScrollingTextSettingsDto TranscriptTextSettings { get; set; }
        public ModelViewerSettingsDto ModelViewer { get; set; }
        public PresentationBackgroundSettingsDto Background { get; set; }
        /// <summary>
        /// Each array element is written as a ColorPreset element, and its name holds the preset's
        /// index in the destination array.
        /// </summary>
        [XmlArrayItem("ColorPreset")]
        public ValueOptionDto<Color>[] ColorPresets { get; set; }
        /// <summary>
        /// Each array element is written as an AspectOption element.
        /// </summary>
        [XmlArrayItem("AspectOption")]
        public ValueOptionDto<Aspect>[] AspectOptions { get; set; }
        public ToolbarSettingsDto PresentationToolbarSettings { get; set; }
        public ToolbarSettingsDto ViewerToolbarSettings { get; set; }
        public StyleDto PresentationBorderStyle { get; set; }
        public PresentationStatusBarSettingsDto StatusBarSettings { get; set; }
        public ValueDto<bool> ShowRemainingDepoRunTimeInStatusBar { get; set; }
        public ValueDto<StatusBarPosition> StatusBarPosition { get; set; }
        public ValueDto<StatusBarPlaybackTimeMode> ShowPlaybackTimeInStatusBar { get; set; }
        public StyleDto StatusBarTextStyle { get; set; }
        public ValueDto<bool> StatusBarShowID { get; set; }
        public ValueDto<bool> StatusBarShowMilliseconds { get; set; }
    }

    /// <summary>
    /// Carries the status-bar section of presentation settings. The outer DTO builds it from
    /// StatusBarSettings and applies it through CopyTo onto the destination's existing status-bar
    /// object.
    /// </summary>
    public class PresentationStatusBarSettingsDto : DataTransferObject<PresentationStatusBarSettings>
    {
        public PresentationStatusBarSettingsDto()
        {}
        /// <summary>
        /// Wraps all eight status-bar values. The text style DTO is built from s.TextStyle without
        /// a null check, unlike the optional styles of the outer DTO.
        /// </summary>
        public PresentationStatusBarSettingsDto(PresentationStatusBarSettings s)
        {
            TextStyle = new StyleDto(s.TextStyle);
            ShowPlaybackTime = Dto.Create(s.ShowPlaybackTime);
            IsVisible = Dto.Create(s.IsVisible);
            Position = Dto.Create(s.Position);
            HideIdWhenPlaybackTimeShown = Dto.Create(s.HideIdWhenPlaybackTimeShown);
            ShowMillisecondsInPlaybackTime = Dto.Create(s.ShowMillisecondsInPlaybackTime);
            ShowAudiovisualName = Dto.Create(s.ShowAudiovisualName);
            ShowDesignationSceneId = Dto.Create(s.ShowDesignationSceneId);
        }

        /// <summary>
        /// Applies each value only when TryGetValue yields one, so entries missing from the DTO
        /// keep the destination's current status-bar settings.
        /// </summary>
        public override void CopyTo(PresentationStatusBarSettings destination, bool deepCopy = false)
        {
            if(IsVisible.TryGetValue(out var v))
                destination.IsVisible = v;
            if(Position.TryGetValue(out var p))
                destination.Position = p;
            if(ShowPlaybackTime.TryGetValue(out var s))
                destination.ShowPlaybackTime = s;
            if(HideIdWhenPlaybackTimeShown.TryGetValue(out var hide))
                destination.HideIdWhenPlaybackTimeShown = hide;
            if(ShowMillisecondsInPlaybackTime.TryGetValue(out var ms))
                destination.ShowMillisecondsInPlaybackTime = ms;
            if(ShowAudiovisualName.TryGetValue(out var an))
                destination.ShowAudiovisualName = an;
            if(ShowDesignationSceneId.TryGetValue(out var id))
                destination.ShowDesignationSceneId = id;
            // The text style is merged into the destination's existing style object rather than
            // replaced, and a null TextStyle leaves it unchanged.
            TextStyle?.CopyTo(destination.TextStyle);
        }

        public StyleDto TextStyle { get; set; }
        public ValueDto<StatusBarPlaybackTimeMode> ShowPlaybackTime { get; set; }
        public ValueDto<bool> IsVisible { get; set; }
        public ValueDto<StatusBarPosition> Position { get; set; }
        public ValueDto<bool> HideIdWhenPlaybackTimeShown { get; set; }
        public ValueDto<bool> ShowMillisecondsInPlaybackTime { get; set; }
        public ValueDto<bool> ShowAudiovisualName { get; set; }
        public ValueDto<bool> ShowDesignationSceneId { get; set; }
    }
}
