using System;
using System.Xml.Serialization;
using OblaRo.Collections;
using OblaRo.Data;
using OblaRo.Dto.Drawing;
using OblaRo.Extensions;
using OblaRo.Settings;
using OblaRo.ViewModels.Designations;

namespace OblaRo.Dto.Settings;

/// <summary>
/// This type is the XML form of DesignationSettings. Values of the ValueDto type can be absent, and
/// CopyTo applies only the ones that are present.
/// </summary>
[XmlType("DesignationSettings")]
public class DesignationSettingsDto : DataTransferObject<DesignationSettings>
{
	/// <summary>
	///     Creates a new instance of the <see cref="DesignationSettingsDto" /> class.
	/// </summary>
	public DesignationSettingsDto()
	{
	}

	/// <summary>
	///     Creates a new instance of the <see cref="DesignationSettingsDto" /> class.
	/// </summary>
	/// <param name="s"> The original instance to copy from. </param>
	public DesignationSettingsDto(DesignationSettings s)
	{
		DefaultHighlighters = s.DefaultHighlighters.SelectToArray(h => new HighlighterSettingsDto(h));
		PauseIndicatorThreshold = s.PauseIndicatorThreshold.TotalSeconds;
		// The sizes and the priorities are written with DataValue.Serialize. CopyTo reads them
		// back by splitting on ',', so the two formats must stay in agreement.
		TranscriptTextSizes = DataValue.Serialize(s.TranscriptTextSizes);
		ShowTranscriptSearch = s.ShowTranscriptSearch;
		TuningPrerollTime = s.TuningPrerollTime.TotalSeconds;
		VideoSize = s.VideoSize;
		VideoPosition = s.VideoPosition;
		DesignationScriptSplitMethod = s.DesignationScriptSplitMethod;
		DesignationScriptSplitNameFormat = s.DesignationScriptSplitNameFormat;
		IsTranscriptViewerPageLineColumnVisible = s.IsTranscriptViewerPageLineColumnVisible;
		IsTranscriptViewerTimecodeColumnVisible = s.IsTranscriptViewerTimecodeColumnVisible;
		IsLinkDefaultSplitScreen = s.IsLinkDefaultSplitScreen;
		IsWizardAutoUpdateEnabled = s.IsWizardAutoUpdateEnabled;
		IsWizardBackupExistingEnabled = s.IsWizardBackupExistingEnabled;
		TranscriptTextStyle = new(s.TranscriptTextStyle);
		UseSplitScreenForDynamicLinks = s.UseSplitScreenForDynamicLinks;
		IsDesignationEditorWaveformHidden = s.IsDesignationEditorWaveformHidden;
		IsTranscriptSyncherWaveformHidden = s.IsTranscriptSyncherWaveformHidden;
		ScrollingTextSettings = new(s.ScrollingTextSettings);
		CueStep = s.CueStep.TotalSeconds;
		ResumePlaybackAfterCueStep = s.ResumePlaybackAfterCueStep;
		LinkPadding = s.LinkPadding.TotalSeconds;
		AutoOpenDashboardWhenPresenting = s.AutoOpenDashboardWhenPresenting;
		BlankScreenWhenPresentedDesignationCompletes =
			s.BlankScreenWhenPresentedDesignationCompletes;
		PrefetchDelay = s.PrefetchDelay.TotalSeconds;
		PrefetchDesignationMedia = s.PrefetchDesignationMedia;
		OverlapHighlighterId = s.OverlapHighlighterId;
		RemoveOverlapsHighlighterPriority =
			DataValue.Serialize(s.RemoveOverlapsHighlighterPriority);
		RemoveOverlapsBackupBeforeSaving = s.RemoveOverlapsBackupBeforeSaving;
		RemoveOverlapsMethod = s.RemoveOverlapsMethod;
		BeginPlaybackWhenPresenting = s.BeginPlaybackWhenPresenting;
		TranscriptToolbarSettings = new(s.TranscriptToolbarSettings);
		TranscriptUnsynchedTextStyle = new(s.TranscriptUnsynchedTextStyle);
		EnableDocumentLinks = s.EnableDocumentLinks;
		// The auto-save interval is kept as a TimeSpan, not as seconds like the other durations.
		// Both directions must keep that type.
		TranscriptSyncherAutoSaveInterval = s.TranscriptSyncherAutoSaveInterval;
		AllowOnTheFlyLinksWithShowMedia = s.AllowOnTheFlyLinksWithShowMedia;
	}

	/// <inheritdoc />
	public override void CopyTo(DesignationSettings destination, bool deepCopy = false)
	{
		// Every value is optional. A missing value, where TryGetValue is false, leaves the
		// matching destination setting unchanged, so partial or older files only override what
		// they contain.
		if (AllowOnTheFlyLinksWithShowMedia.TryGetValue(out var allowLinks))
			destination.AllowOnTheFlyLinksWithShowMedia = allowLinks;
		if (TranscriptSyncherAutoSaveInterval.TryGetValue(out var autoSaveInterval))
			destination.TranscriptSyncherAutoSaveInterval = autoSaveInterval;

		if (IsLinkDefaultSplitScreen.TryGetValue(out var linkDefaultSplitScreen))
			destination.IsLinkDefaultSplitScreen = linkDefaultSplitScreen;
		// Time values are stored as seconds in a double. For example, 1.5 becomes
		// TimeSpan.FromSeconds(1.5), which is 1500 ms. The constructor writes TotalSeconds, so the
		// round trip keeps fractional seconds.
		if (PrefetchDelay.TryGetValue(out var prefetchDelay))
			destination.PrefetchDelay = TimeSpan.FromSeconds(prefetchDelay);
		if (PrefetchDesignationMedia.TryGetValue(out var videoOutput))
			destination.PrefetchDesignationMedia = videoOutput;
		if (BlankScreenWhenPresentedDesignationCompletes.TryGetValue(out var blankScreen))
			destination.BlankScreenWhenPresentedDesignationCompletes = blankScreen;
		if (AutoOpenDashboardWhenPresenting.TryGetValue(out var autoOpenDashboard))
			destination.AutoOpenDashboardWhenPresenting = autoOpenDashboard;
		if (LinkPadding.TryGetValue(out var linkPadding))
			destination.LinkPadding = TimeSpan.FromSeconds(linkPadding);
		if (CueStep.TryGetValue(out var cueStep))
			destination.CueStep = TimeSpan.FromSeconds(cueStep);
		if (ResumePlaybackAfterCueStep.TryGetValue(out var resumePlaybackAfterCueStep))
			destination.ResumePlaybackAfterCueStep = resumePlaybackAfterCueStep;

		// The highlighter list is replaced as a whole, and only when TryCreateEach succeeds.
		// Otherwise the existing default highlighters are kept.
		if (DefaultHighlighters.TryCreateEach(out var highlighters))
			destination.DefaultHighlighters.SetItems(highlighters);

		if (PauseIndicatorThreshold.TryGetValue(out var pauseIndicatorThreshold))
			destination.PauseIndicatorThreshold = TimeSpan.FromSeconds(pauseIndicatorThreshold);
		if (TuningPrerollTime.TryGetValue(out var tuningPrerollTime))
			destination.TuningPrerollTime = TimeSpan.FromSeconds(tuningPrerollTime);
		if (UseSplitScreenForDynamicLinks.TryGetValue(out var useSplitScreenForDynamicLinks))
			destination.UseSplitScreenForDynamicLinks = useSplitScreenForDynamicLinks;

		if (ShowTranscriptSearch.TryGetValue(out var showTranscriptSearch))
			destination.ShowTranscriptSearch = showTranscriptSearch;
		if (VideoSize.TryGetValue(out var videoSize))
			destination.VideoSize = videoSize;
		if (VideoPosition.TryGetValue(out var videoPosition))
			destination.VideoPosition = videoPosition;
		if (DesignationScriptSplitMethod.TryGetValue(out var splitScriptsIntoDesignations))
			destination.DesignationScriptSplitMethod = splitScriptsIntoDesignations;
		// A null format means it was absent, so the destination keeps its own value. An empty
		// string is still applied.
		if (DesignationScriptSplitNameFormat is not null)
			destination.DesignationScriptSplitNameFormat = DesignationScriptSplitNameFormat;
		if (IsTranscriptViewerPageLineColumnVisible.TryGetValue(
			    out var isTranscriptViewerPageLineColumnVisible))
			destination.IsTranscriptViewerPageLineColumnVisible =
				isTranscriptViewerPageLineColumnVisible;
		if (IsTranscriptViewerTimecodeColumnVisible.TryGetValue(
			    out var isTranscriptViewerTimecodeColumnVisible))
			destination.IsTranscriptViewerTimecodeColumnVisible =
				isTranscriptViewerTimecodeColumnVisible;
		if (IsWizardAutoUpdateEnabled.TryGetValue(out var autoUpdate))
			destination.IsWizardAutoUpdateEnabled = autoUpdate;
		if (IsWizardBackupExistingEnabled.TryGetValue(out var backupExisting))
			destination.IsWizardBackupExistingEnabled = backupExisting;

		// The sizes are stored as one comma-separated string, for example "10,12,14" becomes three
		// floats. If any entry fails to parse, the whole list is dropped and the current sizes
		// stay as they are; nothing is applied partially.
		if (!string.IsNullOrEmpty(TranscriptTextSizes))
			try
			{
				// float.Parse uses the current culture. A list written under one culture and read
				// under another, where the comma or decimal mark differs, can fail to parse or
				// split into different values.
				var array = TranscriptTextSizes
					.Split(',')
					.SelectToArray(float.Parse);

				destination.TranscriptTextSizes.SetItems(ReadOnlyArray.AsReadOnlyArray(array));
			}
			catch (Exception)
			{
				// ignored
			}

		// Zero is a valid id here and is applied. Only an absent value is skipped.
		if (OverlapHighlighterId.TryGetValue(out var id)) destination.OverlapHighlighterId = id;

		if (RemoveOverlapsBackupBeforeSaving.TryGetValue(out var backupBeforeSaving))
			destination.RemoveOverlapsBackupBeforeSaving = backupBeforeSaving;

		if (RemoveOverlapsMethod.TryGetValue(out var removeOverlapsMethod))
			destination.RemoveOverlapsMethod = removeOverlapsMethod;

		if (BeginPlaybackWhenPresenting.TryGetValue(out var beginPlayBack))
			destination.BeginPlaybackWhenPresenting = beginPlayBack;

		// This list is parsed the same way as the text sizes, but with int.Parse. Any bad entry,
		// such as "1,,3", makes the whole priority list be skipped, and the destination keeps its
		// existing priorities.
		if (!string.IsNullOrEmpty(RemoveOverlapsHighlighterPriority))
			try
			{
				var array = RemoveOverlapsHighlighterPriority
					.Split(',')
					.SelectToArray(int.Parse);

				destination.RemoveOverlapsHighlighterPriority =
					ReadOnlyArray.AsReadOnlyArray(array);
			}
			catch (Exception)
			{
				// ignored
			}

		if (EnableDocumentLinks.TryGetValue(out var enableLinks))
			destination.EnableDocumentLinks = enableLinks;

		// These nested objects are copied into the destination's existing instances rather than
		// replacing them. When the object is null, as in older or partial data, the destination's
		// current values stay untouched.
		ScrollingTextSettings?.CopyTo(destination.ScrollingTextSettings); //deep copy
		TranscriptTextStyle?.CopyTo(destination.TranscriptTextStyle); //deep copy
		TranscriptUnsynchedTextStyle?.CopyTo(destination.TranscriptUnsynchedTextStyle); //deep copy

		// The flat IsDesignationEditorWaveformHidden value wins. The nested waveform settings are
		// read only when the flat value is absent, so data from an older format still applies its
		// hidden flag.
		if (IsDesignationEditorWaveformHidden.TryGetValue(out var hidden))
			destination.IsDesignationEditorWaveformHidden = hidden;
		else if (DesignationEditorWaveformSettings is not null &&
		         DesignationEditorWaveformSettings.IsHidden.TryGetValue(out var hidden2))
			destination.IsDesignationEditorWaveformHidden = hidden2;

		// The same precedence applies here: the flat flag first, then the nested
		// TranscriptSyncherWaveformSettings.IsHidden as a fallback for older saved data.
		if (IsTranscriptSyncherWaveformHidden.TryGetValue(out var hidden3))
			destination.IsTranscriptSyncherWaveformHidden = hidden3;
		else if (TranscriptSyncherWaveformSettings is not null &&
		         TranscriptSyncherWaveformSettings.IsHidden.TryGetValue(out var hidden4))
			destination.IsTranscriptSyncherWaveformHidden = hidden4;

		TranscriptToolbarSettings?.CopyTo(destination.TranscriptToolbarSettings); //deep copy
	}

	/// <summary>
	///     Gets or sets the default highlighter
	/// </summary>
	[XmlArrayItem("Highlighter")]
	public HighlighterSettingsDto[] DefaultHighlighters { get; set; }

	/// <summary>
	///     Gets or sets the pause indicator threshold.
	/// </summary>
	public ValueDto<double> PauseIndicatorThreshold { get; set; }

	/// <summary>
	///     Gets or sets the Link windows default to Split Screen
	/// </summary>
	public ValueDto<bool> IsLinkDefaultSplitScreen { get; set; }

	/// <summary>
	///     Gets or sets the display of the Transcript search.
	/// </summary>
	public ValueDto<bool> ShowTranscriptSearch { get; set; }

	/// <summary>
	///     Gets or sets the tuning Preroll Time.
	/// </summary>
	public ValueDto<double> TuningPrerollTime { get; set; }

	/// <summary>
	///     Gets or sets the style used for transcript text.
	/// </summary>
	public StyleDto TranscriptTextStyle { get; set; }

	/// <summary>
	///     Gets or sets the Cue step.
	/// </summary>
	public ValueDto<double> CueStep { get; set; }

	/// <summary>
	///     Gets or sets whether playback will resume after the cue step has elapsed.
	/// </summary>
	public ValueDto<bool> ResumePlaybackAfterCueStep { get; set; }

	/// <summary>
	///     Gets or sets the link padding.
	/// </summary>
	public ValueDto<double> LinkPadding { get; set; }

	/// <summary>
	///     Gets or sets whether to show the timecode column in the Transcript Viewer.
	/// </summary>
	public ValueDto<bool> IsTranscriptViewerTimecodeColumnVisible { get; set; }

	/// <summary>
	///     Gets or sets whether to show the page and line columns in the Transcript Viewer.
	/// </summary>
	public ValueDto<bool> IsTranscriptViewerPageLineColumnVisible { get; set; }

	/// <summary>
	///     Gets or sets whether the setup wizard automatically checks for updates.
	/// </summary>
	public ValueDto<bool> IsWizardAutoUpdateEnabled { get; set; }

	/// <summary>
	///     Gets or sets whether the setup wizard makes backups of existing configuration data.
	/// </summary>
	public ValueDto<bool> IsWizardBackupExistingEnabled { get; set; }

	/// <summary>
	///     Gets or sets whether to use split screen for dynamic links.
	/// </summary>
	public ValueDto<bool> UseSplitScreenForDynamicLinks { get; set; }

	/// <summary>
	///     Gets or sets whether the audio waveform is hidden in the Designation Editor
	/// </summary>
	public ValueDto<bool> IsDesignationEditorWaveformHidden { get; set; }

	/// <summary>
	///     Gets or sets whether the audio waveform is hidden in the Transcript Synchroniser
	/// </summary>
	public ValueDto<bool> IsTranscriptSyncherWaveformHidden { get; set; }

	/// <summary>
	///     Gets or sets the method used to split a court report script into designations.
	/// </summary>
	public ValueDto<ScriptSplitMethod> DesignationScriptSplitMethod { get; set; }

	/// <summary>
	///     Gets or sets the format for auto generating designation names.
	/// </summary>
	public string DesignationScriptSplitNameFormat { get; set; }

	/// <summary>
	///     Gets or sets the available transcript text sizes.
	/// </summary>
	public string TranscriptTextSizes { get; set; }

	/// <summary>
	///     Gets or sets the highlighter priorities to use when removing overlaps.
	/// </summary>
	public string RemoveOverlapsHighlighterPriority { get; set; }

	/// <summary>
	///     Gets or sets Id of the highlighters to display overlaps.
	/// </summary>
	public ValueDto<int> OverlapHighlighterId { get; set; }

	/// <summary>
	///     Gets or sets whether to make a backup of the highlighters before removing overlaps.
	/// </summary>
	public ValueDto<bool> RemoveOverlapsBackupBeforeSaving { get; set; }

	/// <summary>
	///     Gets or sets the method to use when removing overlaps.
	/// </summary>
	public ValueDto<RemoveDesignationOverlapsMethod> RemoveOverlapsMethod { get; set; }

	/// <summary>
	///     Gets or sets settings for the waveform in the Transcript Syncher
	/// </summary>
	public WaveformSettingsDto TranscriptSyncherWaveformSettings { get; set; }

	/// <summary>
	///     Gets or sets settings for the waveform in the Designation Editor
	/// </summary>
	public WaveformSettingsDto DesignationEditorWaveformSettings { get; set; }

	/// <summary>
	///     Gets or sets the scrolling text settings for the player.
	/// </summary>
	public ScrollingTextSettingsDto ScrollingTextSettings { get; set; }

	/// <summary>
	///     Gets or sets the video size preset.
	/// </summary>
	public ValueDto<VideoSizePreset> VideoSize { get; set; }

	/// <summary>
	///     Gets or sets the video position preset.
	/// </summary>
	public ValueDto<VideoPositionPreset> VideoPosition { get; set; }

	/// <summary>
	///     Gets or sets whether the dashboard will be automatically opened when presenting.
	/// </summary>
	public ValueDto<bool> AutoOpenDashboardWhenPresenting { get; set; }

	/// <summary>
	///     Gets or sets whether the presented screen will be blank when all designations have
	///     completed playback during a presentation.
	/// </summary>
	public ValueDto<bool> BlankScreenWhenPresentedDesignationCompletes { get; set; }

	/// <summary>
	///     Gets or sets whether playback will begin automatically when presenting.
	/// </summary>
	public ValueDto<bool> BeginPlaybackWhenPresenting { get; set; }

	/// <summary>
	///     Gets or sets the delay between prefetching the next designations video and the
	///     completion of the current designation during a presentation.
	/// </summary>
	public ValueDto<double> PrefetchDelay { get; set; }

	/// <summary>
	///     Gets or sets whether designation media will be prefetched during presenting to
	///     reduce any pauses while the next video is loaded.
	/// </summary>
	public ValueDto<bool> PrefetchDesignationMedia { get; set; }

	/// <summary>
	///     Gets or sets the style settings for unsynced transcript text.
	/// </summary>
	public StyleDto TranscriptUnsynchedTextStyle { get; set; }

	/// <summary>
	///     Gets or sets the transcript synchroniser toolbar items.
	/// </summary>
	public ToolbarSettingsDto TranscriptToolbarSettings { get; set; }

	/// <summary>
	///     Gets or sets whether designation document links are supported.
	/// </summary>
	public ValueDto<bool> EnableDocumentLinks { get; set; }

	/// <summary>
	///     Gets or sets the amount of time between auto saving when using the
	///     transcript synchroniser.
	/// </summary>
	public ValueDto<TimeSpan> TranscriptSyncherAutoSaveInterval { get; set; }

	/// <summary>
	///     Gets or sets whether on-the-fly links are allowed while media is shown.
	/// </summary>
	public ValueDto<bool> AllowOnTheFlyLinksWithShowMedia { get; set; }

	/// <summary>
	///     Gets or sets the format for auto generating designation names.
	/// </summary>
	public string DepoRunSplitNameFormat { get; set; }

	/// <summary>
	///     Gets or sets the split setting for scripts.
	/// </summary>
	public ValueDto<ScriptSplitMethod> DepoRunSplitMethod { get; set; }
}
