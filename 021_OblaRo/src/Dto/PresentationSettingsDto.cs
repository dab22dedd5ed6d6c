using System.Xml.Serialization;
using OblaRo.Collections;
using OblaRo.Drawing;
using OblaRo.Drawing.Effects;
using OblaRo.Extensions;
using OblaRo.Models;
using OblaRo.Settings;
using OblaRo.Spatial;

namespace OblaRo.Dto;

/// <summary>
/// The XML element keeps the name PresentationSettings whatever the class is called, so changing
/// this string stops previously saved files from being read back into this type.
/// </summary>
[XmlType("PresentationSettings")]
public class PresentationSettingsDto : DataTransferObject<PresentationSettings>
{
	#region constructor(s)

	/// <summary>
    /// Creates a new <see cref="PresentationSettingsDto" />
    /// </summary>
	public PresentationSettingsDto() : base() { }

	/// <summary>
    /// Creates a new <see cref="PresentationSettingsDto" />
    /// </summary>
    /// <param name="s">The <see cref="PresentationSettings" /> to convert to DTO form.</param>
	public PresentationSettingsDto(PresentationSettings s)
	{
		this.Aspect = s.Aspect;
		this.AspectOptions = ValueOptionDto.CreateEach(s.AspectOptions);
		this.PresentationToolbarSettings = new ToolbarSettingsDto(s.PresentationToolbarSettings);
		this.ViewerToolbarSettings = new ToolbarSettingsDto(s.ViewerToolbarSettings);
		this.AutoPrefetchMedia = s.AutoPrefetchMedia;
		this.IsPerDisplayDpiScalingEnabled = s.IsPerDisplayDpiScalingEnabled;

		this.UseDoubleClickToEraseAnnotations = s.UseDoubleClickToEraseAnnotations;
		this.IsToolRequiredToDoubleClickToErase = s.IsToolRequiredToDoubleClickToErase;
		this.AutoAddPresentedMediaToTargetNotebook = s.AutoAddPresentedMediaToTargetNotebook;
		this.CaptureVerticalResolution = s.CaptureVerticalResolution;
		this.MediaPrefetchCacheCount = s.MediaPrefetchCacheCount;
		// The cast truncates fractional milliseconds, so 1500.7 ms is saved as 1500. A timeout
		// longer than int.MaxValue milliseconds (about 24.8 days) is outside int's range, and an
		// unchecked double-to-int conversion then gives an unspecified value.
		this.MediaTimeoutMilliseconds = (int)s.MediaTimeout.TotalMilliseconds;
		// Same truncation and int range as MediaTimeoutMilliseconds above.
		this.MediaPrefetchDelayMilliseconds = (int)s.MediaPrefetchDelay.TotalMilliseconds;
		this.RenderQuality = s.RenderQuality;
		this.HitTolerance = s.HitTolerance;
		this.MediaHeight = s.MediaHeight;
		this.CanvasHeight = s.CanvasHeight;
		this.MinVerticalResolution = s.MinVerticalResolution;
		this.MaxVerticalResolution = s.MaxVerticalResolution;
		this.MediaMaxPixelCount = s.MediaMaxPixelCount;
		this.RoundedShapeSegments = s.RoundedShapeSegments;
		this.VertexEditingThreshold = s.VertexEditingThreshold;
		this.SuppressErrorsWhenPresenting = s.SuppressErrorsWhenPresenting;
		this.ResolutionChangeThreshold = s.ResolutionChangeThreshold;

		var recentDisplays = s.RecentDisplays;
		// A null display list stays null, and an empty one stays empty.
		this.RecentDisplays = recentDisplays?.SelectToArray((b) => new PresentationDisplayInfoDto(b));

		this.SplitScreenGap = s.SplitScreenGap;
		this.ScrollingPageGap = s.ScrollingPageGap;
		this.NudgeDegrees = s.NudgeDegrees;
		this.UndoLimit = s.UndoLimit;
		this.ConfirmWhenClosingPresentation = s.ConfirmWhenClosingPresentation;
		this.ReduceBackgroundIndicatorIntensity = s.ReduceBackgroundIndicatorIntensity;
		this.IsPaneContentLockedOnSave = s.IsPaneContentLockedOnSave;
		this.PublishRestrictions = s.PublishRestrictions;

		this.PresentationWaveformSettings = new WaveformSettingsDto(s.PresentationWaveformSettings);
		this.ViewerWaveformSettings = new WaveformSettingsDto(s.ViewerWaveformSettings);
		this.TranscriptTextSettings = new ScrollingTextSettingsDto(s.TranscriptTextSettings);
		this.StatusBarSettings = new PresentationStatusBarSettingsDto(s.StatusBarSettings);
		this.PresentationBorderStyle = new StyleDto(s.PresentationBorderStyle);
		
		// These members stay null when the source has no value. CopyTo then skips them and leaves
		// the destination's own styles and tool settings as they are.
		if (s.HoverIndicatorStyle != null)          this.HoverIndicatorStyle = new StyleDto(s.HoverIndicatorStyle);
		if (s.SelectionIndicatorStyle != null)      this.SelectionIndicatorStyle = new StyleDto(s.SelectionIndicatorStyle);
		if (s.SelectionIndicatorExtentStyle != null)this.SelectionIndicatorExtentStyle = new StyleDto(s.SelectionIndicatorExtentStyle);
		if (s.ActivePaneBackgroundStyle != null)    this.ActivePaneBackgroundStyle = new StyleDto(s.ActivePaneBackgroundStyle);
		if (s.ToolSettings != null)                 this.ToolSettings = new PresentationToolSettingsDto(s.ToolSettings);
		if (s.Transition != null)                   this.Transition = new TransitionDto(s.Transition);

		// A null transition inside an option is kept as a null entry rather than dropped, so the
		// number of options is unchanged.
		this.TransitionOptions = OptionDto.CreateEach(s.TransitionOptions, (t) => t == null ? null : new TransitionDto(t));
		this.IsHotkeyRequiredForScrolling = s.IsHotkeyRequiredForScrolling;

		if (s.ColorPresets != null)
		{
			// Each preset is stored under its array position as text, so [c0, c1, c2] becomes the
			// names "0", "1", "2". CopyTo parses these names back into indexes.
			this.ColorPresets = new ValueOptionDto<Color>[s.ColorPresets.Length];
			for (var i = 0; i < s.ColorPresets.Length; i++)
			{
				this.ColorPresets[i] = new ValueOptionDto<Color>(i.ToString(), s.ColorPresets[i]);
			}
		}
	}

	#endregion
	#region method(s)

	/// <summary>
	/// Applies only the values this snapshot holds. A member that is null or has no stored value
	/// leaves the destination's current setting in place, so a file written before a setting
	/// existed loads without resetting it. deepCopy is passed on only to
	/// SelectionIndicatorExtentStyle. The border style is always deep-copied.
	/// </summary>
	public override void CopyTo(PresentationSettings destination, bool deepCopy = false)
	{
		// The border style is copied into the destination's existing instance, not assigned.
		// Anything holding a reference to that instance keeps seeing the current style.
		if (this.PresentationBorderStyle.TryCreate(out var dBorderStyle))          dBorderStyle.CopyTo(destination.PresentationBorderStyle, true);
		// The recent-display list is replaced as a whole, not merged with the destination's
		// entries.
		if (this.RecentDisplays.TryCreateEach(out var dRecentDisplays))            destination.RecentDisplays = dRecentDisplays;
		if (this.ReduceBackgroundIndicatorIntensity.TryGetValue(out var bValue))   destination.ReduceBackgroundIndicatorIntensity = bValue;
		if (this.Aspect.TryGetValue(out var aValue))                               destination.Aspect = aValue;
		if (this.ConfirmWhenClosingPresentation.TryGetValue(out bValue))           destination.ConfirmWhenClosingPresentation = bValue;
		if (this.IsPaneContentLockedOnSave.TryGetValue(out bValue))                destination.IsPaneContentLockedOnSave = bValue;
		if (this.PublishRestrictions.TryGetValue(out var prValue))                 destination.PublishRestrictions = prValue;
		if (this.AutoAddPresentedMediaToTargetNotebook.TryGetValue(out bValue))    destination.AutoAddPresentedMediaToTargetNotebook = bValue;
		// The transition is replaced by a new instance, unlike the border style, which is copied
		// into the existing one.
		if (this.Transition.TryCreate(out var dTransition))                        destination.Transition = dTransition;

		if (OptionDto.TryCreateEach(this.TransitionOptions, out var dTransitionOptions)) 
		{
			// The items are set on the destination's existing collection, not a new one, so
			// references to TransitionOptions stay valid.
			destination.TransitionOptions.SetItems(dTransitionOptions);
		}

		if (this.AutoPrefetchMedia.HasValue)          destination.AutoPrefetchMedia = this.AutoPrefetchMedia.Value;
		if (this.IsPerDisplayDpiScalingEnabled.HasValue) destination.IsPerDisplayDpiScalingEnabled = this.IsPerDisplayDpiScalingEnabled.Value;
		if (this.RenderQuality.HasValue)          destination.RenderQuality = this.RenderQuality.Value;
		if (this.MediaHeight.HasValue)            destination.MediaHeight = this.MediaHeight.Value;
		if (this.CanvasHeight.HasValue)           destination.CanvasHeight = this.CanvasHeight.Value;
		if (this.MinVerticalResolution.HasValue)  destination.MinVerticalResolution = this.MinVerticalResolution.Value;
		if (this.MaxVerticalResolution.HasValue)  destination.MaxVerticalResolution = this.MaxVerticalResolution.Value;
		if (this.MediaMaxPixelCount.HasValue)     destination.MediaMaxPixelCount = this.MediaMaxPixelCount.Value;
		if (this.ResolutionChangeThreshold.TryGetValue(out var tValue))            destination.ResolutionChangeThreshold = tValue;
		if (this.HitTolerance.HasValue)           destination.HitTolerance = this.HitTolerance.Value;
		if (this.RoundedShapeSegments.HasValue)   destination.RoundedShapeSegments = this.RoundedShapeSegments.Value;
		if (this.VertexEditingThreshold.HasValue) destination.VertexEditingThreshold = this.VertexEditingThreshold.Value;
		if (this.MediaPrefetchCacheCount.HasValue) destination.MediaPrefetchCacheCount = this.MediaPrefetchCacheCount.Value;
		// Stored milliseconds go back to a TimeSpan, so 250 becomes 0.25 seconds.
		if (this.MediaPrefetchDelayMilliseconds.HasValue) destination.MediaPrefetchDelay = TimeSpan.FromMilliseconds(this.MediaPrefetchDelayMilliseconds.Value);
		if (this.MediaTimeoutMilliseconds.HasValue) destination.MediaTimeout = TimeSpan.FromMilliseconds(this.MediaTimeoutMilliseconds.Value);
		if (this.HoverIndicatorStyle.TryCreate(out var hisValue))                      destination.HoverIndicatorStyle = hisValue;
		if (this.SelectionIndicatorStyle.TryCreate(out var sisValue))                  destination.SelectionIndicatorStyle = sisValue;
		// The extent style is copied into the existing destination instance, while the hover,
		// selection and active-pane styles next to it are replaced outright.
		if (this.SelectionIndicatorExtentStyle.TryCreate(out var sgsValue))            sgsValue.CopyTo(destination.SelectionIndicatorExtentStyle, deepCopy);
		if (this.ActivePaneBackgroundStyle.TryCreate(out var apbValue))                destination.ActivePaneBackgroundStyle = apbValue;

		if (this.ColorPresets != null)
		{
			foreach (var cpDto in this.ColorPresets)
			{
				// Presets are matched by the index parsed from Name, not by their order in this
				// array. A name that is not an integer is skipped. When the destination has no
				// preset array, the upper bound becomes -1, so no index is accepted and the null
				// array is never indexed. The destination array is never resized, so stored
				// presets outside its range are dropped.
				if (Int32.TryParse(cpDto.Name, out var i) &&
					    i.IsBetween(0, destination.ColorPresets?.Length ?? -1) &&
					    cpDto.TryCreate(out var color))
				{
					destination.ColorPresets[i] = color.Value;
				}
			}
		}

		// Waveform settings
		this.PresentationWaveformSettings?.CopyTo(destination.PresentationWaveformSettings);
		this.ViewerWaveformSettings?.CopyTo(destination.ViewerWaveformSettings);

		// Toolbar
		this.PresentationToolbarSettings?.CopyTo(destination.PresentationToolbarSettings);
		this.ViewerToolbarSettings?.CopyTo(destination.ViewerToolbarSettings);

		// This runs after Aspect has been restored above, so the delegates that set and compare
		// destination.Aspect work against the stored aspect, not the one that was live before
		// loading.
		if (ValueOptionDto.TryCreateEach(this.AspectOptions, out var aspects, (v) => destination.Aspect = v, (v) => destination.Aspect.IsEquivalent(v)))
		{
			destination.AspectOptions.SetOptions(aspects);
		}

		if (this.UseDoubleClickToEraseAnnotations.TryGetValue(out bValue))         destination.UseDoubleClickToEraseAnnotations = bValue;
		if (this.IsToolRequiredToDoubleClickToErase.TryGetValue(out bValue))       destination.IsToolRequiredToDoubleClickToErase = bValue;
		if (this.SplitScreenGap.TryGetValue(out var fValue))                       destination.SplitScreenGap = fValue;
		if (this.ScrollingPageGap.TryGetValue(out fValue))                         destination.ScrollingPageGap = fValue;
		if (this.NudgeDegrees.TryGetValue(out fValue))                             destination.NudgeDegrees = fValue;
		if (this.UndoLimit.TryGetValue(out var iValue))                            destination.UndoLimit = iValue;
		if (this.SuppressErrorsWhenPresenting.TryGetValue(out bValue))             destination.SuppressErrorsWhenPresenting = bValue;
		if (this.CaptureVerticalResolution.TryGetValue(out iValue))                destination.CaptureVerticalResolution = iValue;
		if (this.IsHotkeyRequiredForScrolling.TryGetValue(out bValue))             destination.IsHotkeyRequiredForScrolling = bValue;
		
		// ToolSettings is null here when the source had none, so loading such a file keeps the
		// destination's tool settings.
		this.ToolSettings?.CopyTo(destination.ToolSettings);
		this.TranscriptTextSettings?.CopyTo(destination.TranscriptTextSettings);
		this.StatusBarSettings?.CopyTo(destination.StatusBarSettings);
	}

	#endregion
	#region property(ies)

	/// <summary>
	/// Gets or sets a value specifying the presentation's aspect.
	/// </summary>
	public ValueDto<Aspect> Aspect { get; set; }

	/// <summary>
	/// Gets or sets a value specifying the publishing restrictions.
	/// </summary>
	public ValueDto<PublishRestrictions> PublishRestrictions { get; set; }

	/// <summary>
	/// Gets or sets a value indicating whether the toolbar is visible.
	/// </summary>
	public ValueDto<bool> IsToolbarVisible { get; set; }

	/// <summary>
	/// Gets or sets a value indicating whether the status bar is visible.
	/// </summary>
	public ValueDto<bool> IsStatusVisible { get; set; }

	/// <summary>
	/// Gets or sets a value indicating whether the toolbar is floating.
	/// </summary>
	public ValueDto<bool> IsToolbarFloating { get; set; }

	/// <summary>
	/// Gets or sets the toolbar position.
	/// </summary>
	public ValueDto<Side> ToolbarPosition { get; set; }

	/// <summary>
	/// Gets or sets a value indicating whether resources for upcoming 
	/// segments are automatically fetched during presentations.
	/// </summary>
	public ValueDto<bool> AutoPrefetchMedia { get; set; }

	/// <summary>
    /// Gets or sets a value indicating whether per-display DPI scaling is enabled.
    /// </summary>
	public ValueDto<bool> IsPerDisplayDpiScalingEnabled { get; set; }

	/// <summary>
    /// Gets or sets a value indicating whether DoubleClicking media 
    /// when no tool is active will add presented media to the notebook.
    /// </summary>
	public ValueDto<bool> AutoAddPresentedMediaToTargetNotebook { get; set; }

	/// <summary>
	/// Gets or sets a style used to indicate annotations.
	/// </summary>
	public StyleDto HoverIndicatorStyle { get; set; }

	/// <summary>
	/// Gets or sets a style used to indicate selections.
	/// </summary>
	public StyleDto SelectionIndicatorStyle { get; set; }

	/// <inheritdoc cref="PresentationSettings.SelectionIndicatorExtentStyle" />
	public StyleDto SelectionIndicatorExtentStyle { get; set; }

	/// <summary>
	/// Gets or sets a style used to indicate panes.
	/// </summary>
	public StyleDto ActivePaneBackgroundStyle { get; set; }

	/// <summary>
	/// Gets or sets a value specifying whether the media pane content 
	/// is locked after it is saved.
	/// </summary>
	public ValueDto<bool> IsPaneContentLockedOnSave { get; set; }

	/// <summary>
	/// Gets a value indicating whether double clicking the presentation canvas to 
	/// erase annotations is enabled.
	/// </summary>
	public ValueDto<bool> UseDoubleClickToEraseAnnotations { get; set; }

	/// <summary>
	/// Gets a value indicating whether editors toolbar must be active for double click to erase annotations is enabled.
	/// </summary>
	public ValueDto<bool> IsToolRequiredToDoubleClickToErase { get; set; }

	/// <summary>
    /// Gets a value indicating whether the intensity of the background 
    /// indicator reduced, which can improve video performance.
    /// </summary>
	public ValueDto<bool> ReduceBackgroundIndicatorIntensity { get; set; }

	/// <summary>
	/// Gets a value indicating whether pressing and holding the left mouse button is required to scroll.
	/// </summary>
	public ValueDto<bool> IsHotkeyRequiredForScrolling { get; set; }

	/// <summary>
	/// Gets or sets the transition.
	/// </summary>
	public TransitionDto Transition { get; set; }

	/// <summary>
	/// Gets or sets the gap to separate split screen media.
	/// </summary>
	public ValueDto<float> SplitScreenGap { get; set; }

	/// <summary>
	/// Gets or sets the gap to separate media in scrolling pages.
	/// </summary>
	public ValueDto<float> ScrollingPageGap { get; set; }

	/// <summary>
	/// Gets or sets the global default nudge degrees (degrees &lt; 0 for counter-clockwise).
	/// </summary>
	public ValueDto<float> NudgeDegrees { get; set; }

	/// <summary>
	/// Gets or sets a value indicating how well rendering is done.
	/// </summary>
	public ValueDto<float> RenderQuality { get; set; }

    /// <inheritdoc cref="PresentationSettings.MediaHeight" />
	public ValueDto<float> MediaHeight { get; set; }

    /// <inheritdoc cref="PresentationSettings.CanvasHeight" />
	public ValueDto<float> CanvasHeight { get; set; }

    /// <inheritdoc cref="PresentationSettings.HitTolerance" />
	public ValueDto<float> HitTolerance { get; set; }

    /// <inheritdoc cref="PresentationSettings.MinVerticalResolution" />
	public ValueDto<int> MinVerticalResolution { get; set; }

    /// <inheritdoc cref="PresentationSettings.MaxVerticalResolution" />
	public ValueDto<int> MaxVerticalResolution { get; set; }

    /// <inheritdoc cref="PresentationSettings.MediaMaxPixelCount" />
	public ValueDto<int> MediaMaxPixelCount { get; set; }

    /// <inheritdoc cref="PresentationSettings.ResolutionChangeThreshold" />
	public ValueDto<Tolerance> ResolutionChangeThreshold { get; set; }

    /// <inheritdoc cref="PresentationSettings.MediaTimeout" />
	public ValueDto<int> MediaTimeoutMilliseconds { get; set; }

    /// <inheritdoc cref="PresentationSettings.MediaPrefetchDelay" />
	public ValueDto<int> MediaPrefetchDelayMilliseconds { get; set; }

    /// <inheritdoc cref="PresentationSettings.MediaPrefetchCacheCount" />
	public ValueDto<int> MediaPrefetchCacheCount { get; set; }

	/// <summary>
    /// Gets or sets the number of segments to use to draw rounded rectangles.
    /// </summary>
	public ValueDto<int> RoundedShapeSegments { get; set; }

	/// <summary>
    /// Gets or sets the vertex editing threshold.
    /// </summary>
	public ValueDto<int> VertexEditingThreshold { get; set; }

	/// <summary>
	/// Gets or sets the undo limit.
	/// </summary>
	public ValueDto<int> UndoLimit { get; set; }

	/// <summary>
	/// Gets or sets a value indicating whether error reporting is suppressed when image reports video-related error(s).
	/// </summary>
	public ValueDto<bool> SuppressErrorsWhenPresenting { get; set; }

	/// <summary>
	/// Gets or sets a value indicating whether confirmation is shown when closing presentation.
	/// </summary>
	public ValueDto<bool> ConfirmWhenClosingPresentation { get; set; }

	/// <inheritdoc cref="PresentationSettings.CaptureVerticalResolution" />
	public ValueDto<int> CaptureVerticalResolution { get; set; }

	/// <inheritdoc cref="PresentationSettings.RecentDisplays" />
	public PresentationDisplayInfoDto[] RecentDisplays { get; set; }

	/// <inheritdoc cref="PresentationSettings.ToolSettings" />
	public PresentationToolSettingsDto ToolSettings { get; set; }

	/// <inheritdoc cref="PresentationSettings.TranscriptTextSettings" />
	public ScrollingTextSettingsDto TranscriptTextSettings { get; set; }

	/// <inheritdoc cref="PresentationSettings.ColorPresets" />
	[XmlArrayItem("ColorPreset")]
	public ValueOptionDto<Color>[] ColorPresets { get; set; }

	/// <inheritdoc cref="PresentationSettings.AspectOptions" />
	[XmlArrayItem("AspectOption")]
	public ValueOptionDto<Aspect>[] AspectOptions { get; set; }

	/// <inheritdoc cref="PresentationSettings.TransitionOptions" />
	[XmlArrayItem("TransitionOption")]
	public OptionDto<TransitionDto>[] TransitionOptions { get; set; }

	/// <inheritdoc cref="PresentationSettings.PresentationWaveformSettings" />
	public WaveformSettingsDto PresentationWaveformSettings { get; set; }

	/// <inheritdoc cref="PresentationSettings.ViewerWaveformSettings" />
	public WaveformSettingsDto ViewerWaveformSettings { get; set; }

	/// <inheritdoc cref="PresentationSettings.PresentationToolbarSettings" />
	public ToolbarSettingsDto PresentationToolbarSettings { get; set; }

	/// <inheritdoc cref="PresentationSettings.ViewerToolbarSettings" />
	public ToolbarSettingsDto ViewerToolbarSettings { get; set; }

	/// <inheritdoc cref="PresentationSettings.PresentationBorderStyle" />
	public StyleDto PresentationBorderStyle { get; set; }

	/// <inheritdoc cref="PresentationSettings.StatusBarSettings" />
	public PresentationStatusBarSettingsDto StatusBarSettings { get; set; }

	#endregion
	#region obsolete property(ies)

	/// <summary>
	/// This value is obsolete. Use <see cref="PresentationStatusBarSettingsDto.ShowPlaybackTime" />.
	/// </summary>
	public ValueDto<bool> ShowRemainingDepoRunTimeInStatusBar { get; set; }

	/// <summary>
	/// This value is obsolete. Use <see cref="PresentationStatusBarSettingsDto.Position" />.
	/// </summary>
	public ValueDto<StatusBarPosition> StatusBarPosition { get; set; }

	/// <summary>
	/// This value is obsolete. Use <see cref="PresentationStatusBarSettingsDto.ShowPlaybackTime" />.
	/// </summary>
	public ValueDto<StatusBarPlaybackTimeMode> ShowPlaybackTimeInStatusBar { get; set; }

	/// <summary>
	/// This value is obsolete. Use <see cref="PresentationStatusBarSettingsDto.TextStyle" />.
	/// </summary>
	public StyleDto StatusBarTextStyle { get; set; }

	/// <summary>
	/// This value is obsolete. Use <see cref="PresentationStatusBarSettingsDto.HideIdWhenPlaybackTimeShown" />.
	/// </summary>
	public ValueDto<bool> StatusBarShowID { get; set; }

	/// <summary>
	/// This value is obsolete. Use <see cref="PresentationStatusBarSettingsDto.ShowMillisecondsInPlaybackTime" />.
	/// </summary>
	public ValueDto<bool> StatusBarShowMilliseconds { get; set; }

	#endregion
}

/// <summary>
/// Serializable snapshot of the status bar settings. Like the parent DTO, CopyTo writes only the
/// values that were stored.
/// </summary>
public class PresentationStatusBarSettingsDto : DataTransferObject<PresentationStatusBarSettings>
{
	#region constructor(s)

	/// <summary>
	/// Creates a new <see cref="PresentationStatusBarSettingsDto" />
	/// </summary>
	public PresentationStatusBarSettingsDto() : base() { }

	/// <summary>
	/// Creates a new <see cref="PresentationStatusBarSettingsDto" />
	/// </summary>
    /// <param name="s">The <see cref="PresentationStatusBarSettings" /> to convert to DTO form.</param>
	public PresentationStatusBarSettingsDto(PresentationStatusBarSettings s)
	{
		// TextStyle is always created when saving. It can still be missing in a file, which is why
		// CopyTo null-checks it.
		this.TextStyle = new StyleDto(s.TextStyle);
		this.ShowPlaybackTime = s.ShowPlaybackTime;
		this.IsVisible = s.IsVisible;
		this.Position = s.Position;
		this.HideIdWhenPlaybackTimeShown = s.HideIdWhenPlaybackTimeShown;
		this.ShowMillisecondsInPlaybackTime = s.ShowMillisecondsInPlaybackTime;
		this.ShowAudiovisualName = s.ShowAudiovisualName;
		this.ShowDesignationSceneId = s.ShowDesignationSceneId;
	}

	#endregion
	#region method(s)

	/// <summary>
	/// Members without a stored value leave the destination unchanged. The text style is copied
	/// into the destination's existing style object.
	/// </summary>
	public override void CopyTo(PresentationStatusBarSettings destination, bool deepCopy = false)
	{
		if (this.IsVisible.TryGetValue(out var bValue)) destination.IsVisible = bValue;
		if (this.Position.TryGetValue(out var pValue))  destination.Position = pValue;
		// The playback time is an enum mode, not a flag, so it needs its own variable rather than
		// reusing bValue.
		if (this.ShowPlaybackTime.TryGetValue(out var pbValue))  destination.ShowPlaybackTime = pbValue;
		if (this.HideIdWhenPlaybackTimeShown.TryGetValue(out bValue)) destination.HideIdWhenPlaybackTimeShown = bValue;
		if (this.ShowMillisecondsInPlaybackTime.TryGetValue(out bValue)) destination.ShowMillisecondsInPlaybackTime = bValue;
		if (this.ShowAudiovisualName.TryGetValue(out bValue)) destination.ShowAudiovisualName = bValue;
		if (this.ShowDesignationSceneId.TryGetValue(out bValue)) destination.ShowDesignationSceneId = bValue;
		// Copies into the existing TextStyle instance instead of replacing it.
		this.TextStyle?.CopyTo(destination.TextStyle);
	}

	#endregion
	#region property(ies)

	/// <inheritdoc cref="PresentationStatusBarSettings.TextStyle" />
	public StyleDto TextStyle { get; set; }

	/// <inheritdoc cref="PresentationStatusBarSettings.ShowPlaybackTime" />
	public ValueDto<StatusBarPlaybackTimeMode> ShowPlaybackTime { get; set; }

	/// <inheritdoc cref="PresentationStatusBarSettings.IsVisible" />
	public ValueDto<bool> IsVisible { get; set; }

	/// <inheritdoc cref="PresentationStatusBarSettings.Position" />
	public ValueDto<StatusBarPosition> Position { get; set; }

	/// <inheritdoc cref="PresentationStatusBarSettings.HideIdWhenPlaybackTimeShown" />
	public ValueDto<bool> HideIdWhenPlaybackTimeShown { get; set; }

	/// <inheritdoc cref="PresentationStatusBarSettings.ShowMillisecondsInPlaybackTime" />
	public ValueDto<bool> ShowMillisecondsInPlaybackTime { get; set; }

	/// <inheritdoc cref="PresentationStatusBarSettings.ShowAudiovisualName" />
	public ValueDto<bool> ShowAudiovisualName { get; set; }

	/// <inheritdoc cref="PresentationStatusBarSettings.ShowDesignationSceneId" />
	public ValueDto<bool> ShowDesignationSceneId { get; set; }
    
    #endregion
}
