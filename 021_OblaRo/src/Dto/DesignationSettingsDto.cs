/*
 * Converts designation settings to and from a form that XmlSerializer can write. The constructor
 * that takes a DesignationSettings reads each setting into a wrapper property. It stores durations
 * as seconds, number lists as comma-separated strings and nested settings as their own DTOs.
 * CopyTo goes the other way and writes a setting onto an existing DesignationSettings only when
 * the serialized value is present. A document that lacks an element therefore leaves that setting
 * as it was. The two directions must stay in step: a property filled by the constructor but not
 * read back in CopyTo is written out yet never restored.
 */
using System;
using System.Xml.Serialization;
using OblaRo.Drawing;
using OblaRo.Settings;
using OblaRo.ViewModels.Designations;
using OblaRo.Dto.Settings;

namespace OblaRo.Dto
{
  /// <summary>
  /// XmlType fixes the name XmlSerializer uses for this type, so renaming the class does not change
  /// the serialized form.
  /// </summary>
  [XmlType("DesignationSettings")]
  public class DesignationSettingsDto : DataTransferObject<DesignationSettings>
  {
    /// <summary>
    /// XmlSerializer requires a public parameterless constructor; it creates the object empty and
    /// then fills the public properties from the XML.
    /// </summary>
    public DesignationSettingsDto() {}

    public DesignationSettingsDto(DesignationSettings s)
    {
      // Each highlighter is wrapped in its own DTO so it serializes as a nested element; CopyTo
      // rebuilds them with TryCreateEach.
      DefaultHighlighters = s.DefaultHighlighters.SelectToArray(h => new HighlighterSettingsDto(h));
      // TimeSpan values are stored as total seconds in a double: 1.5 seconds becomes 1.5, and
      // CopyTo turns it back with TimeSpan.FromSeconds.
      PauseIndicatorThreshold = Dto.Create(s.PauseIndicatorThreshold.TotalSeconds);
      // The text sizes become one comma-separated string, which CopyTo splits and parses with
      // float.Parse.
      TranscriptTextSizes = DataValue.Serialize(s.TranscriptTextSizes, 4);
      ShowTranscriptSearch = Dto.Create(s.ShowTranscriptSearch);
      TuningPrerollTime = Dto.Create(s.TuningPrerollTime.TotalSeconds);
      // Enum presets are wrapped directly, and XmlSerializer writes enum members by name.
      VideoSize = Dto.Create(s.VideoSize);
      VideoPosition = Dto.Create(s.VideoPosition);
      DesignationScriptSplitMethod = Dto.Create(s.DesignationScriptSplitMethod);
      // Stored as a plain string rather than a ValueDto, so CopyTo tests it against null instead
      // of calling TryGetValue.
      DesignationScriptSplitNameFormat = s.DesignationScriptSplitNameFormat;
      IsTranscriptViewerPageLineColumnVisible = Dto.Create(s.IsTranscriptViewerPageLineColumnVisible);
      IsTranscriptViewerTimecodeColumnVisible = Dto.Create(s.IsTranscriptViewerTimecodeColumnVisible);
      IsLinkDefaultSplitScreen = Dto.Create(s.IsLinkDefaultSplitScreen);
      IsWizardAutoUpdateEnabled = Dto.Create(s.IsWizardAutoUpdateEnabled);
      IsWizardBackupExistingEnabled = Dto.Create(s.IsWizardBackupExistingEnabled);
      // Nested settings objects become their own DTOs, which CopyTo copies into the destination's
      // existing objects rather than replacing them.
      TranscriptTextStyle = new StyleDto(s.TranscriptTextStyle);
      UseSplitScreenForDynamicLinks = Dto.Create(s.UseSplitScreenForDynamicLinks);
      DesignationEditorWaveformSettings = new WaveformSettingsDto(s.DesignationEditorWaveformSettings);
      TranscriptSyncherWaveformSettings = new WaveformSettingsDto(s.TranscriptSyncherWaveformSettings);
      ScrollingTextSettings = new ScrollingTextSettingsDto(s.ScrollingTextSettings);
      CueStep = Dto.Create(s.CueStep.TotalSeconds);
      ResumePlaybackAfterCueStep = Dto.Create(s.ResumePlaybackAfterCueStep);
      LinkPadding = Dto.Create(s.LinkPadding.TotalSeconds);
      AutoOpenDashboardWhenPresenting = Dto.Create(s.AutoOpenDashboardWhenPresenting);
      BlankScreenWhenPresentedDesignationCompletes = Dto.Create(s.BlankScreenWhenPresentedDesignationCompletes);
      PrefetchDelay = Dto.Create(s.PrefetchDelay.TotalSeconds);
      PrefetchDesignationMedia = Dto.Create(s.PrefetchDesignationMedia);
      OverlapHighlighterId = Dto.Create(s.OverlapHighlighterId);
      // The highlighter priority list is flattened to a comma-separated string, which CopyTo reads
      // back with int.Parse.
      RemoveOverlapsHighlighterPriority = DataValue.Serialize(s.RemoveOverlapsHighlighterPriority);
      RemoveOverlapsBackupBeforeSaving = Dto.Create(s.RemoveOverlapsBackupBeforeSaving);
      RemoveOverlapsMethod = Dto.Create(s.RemoveOverlapsMethod);
      BeginPlaybackWhenPresenting = Dto.Create(s.BeginPlaybackWhenPresenting);
      TranscriptToolbarSettings = new ToolbarSettingsDto(s.TranscriptToolbarSettings);
      TranscriptUnsynchedTextStyle = new StyleDto(s.TranscriptUnsynchedTextStyle);
      EnableDocumentLinks = Dto.Create(s.EnableDocumentLinks);
      // Unlike the other durations, this one is wrapped as a TimeSpan itself rather than as
      // seconds, so CopyTo assigns it without conversion.
      TranscriptSyncherAutoSaveInterval = Dto.Create(s.TranscriptSyncherAutoSaveInterval);
      AllowOnTheFlyLinksWithShowMedia = Dto.Create(s.AllowOnTheFlyLinksWithShowMedia);
    }

    /// <summary>
    /// Every value is optional: each assignment runs only when its wrapper yields a value, so
    /// settings missing from the source keep their current values on the destination. The deepCopy
    /// flag is not read here.
    /// </summary>
    public override void CopyTo(DesignationSettings destination, bool deepCopy = false)
    {
      if (AllowOnTheFlyLinksWithShowMedia.TryGetValue(out var allowOnTheFlyLinksWithShowMedia))
        destination.AllowOnTheFlyLinksWithShowMedia = allowOnTheFlyLinksWithShowMedia;

      if (TranscriptSyncherAutoSaveInterval.TryGetValue(out var transcriptSyncherTimeout))
        destination.TranscriptSyncherAutoSaveInterval = transcriptSyncherTimeout;

      if (IsLinkDefaultSplitScreen.TryGetValue(out var isLinkDefaultSplitScreen))
        destination.IsLinkDefaultSplitScreen = isLinkDefaultSplitScreen;

      if (PrefetchDelay.TryGetValue(out var prefetchDelay))
        destination.PrefetchDelay = TimeSpan.FromSeconds(prefetchDelay);

      if (PrefetchDesignationMedia.TryGetValue(out var prefetchEnabled))
        destination.PrefetchDesignationMedia = prefetchEnabled;

      if (BlankScreenWhenPresentedDesignationCompletes.TryGetValue(out var blankScreenWhenDesignationComplete))
        destination.BlankScreenWhenPresentedDesignationCompletes = blankScreenWhenDesignationComplete;

      if (AutoOpenDashboardWhenPresenting.TryGetValue(out var autoOpenDashboardWhenPresenting))
        destination.AutoOpenDashboardWhenPresenting = autoOpenDashboardWhenPresenting;

      if (LinkPadding.TryGetValue(out var linkPadding))
        destination.LinkPadding = TimeSpan.FromSeconds(linkPadding);

      if (CueStep.TryGetValue(out var cueStep))
        destination.CueStep = TimeSpan.FromSeconds(cueStep);

      if (ResumePlaybackAfterCueStep.TryGetValue(out var resumePlaybackAfterCueStep))
        destination.ResumePlaybackAfterCueStep = resumePlaybackAfterCueStep;

      // When the highlighter DTOs convert, SetItems replaces the destination list as a whole
      // rather than merging into it.
      if (DefaultHighlighters.TryCreateEach(out var highlighters, false))
        destination.DefaultHighlighters.SetItems(highlighters);

      if (PauseIndicatorThreshold.TryGetValue(out var threshold))
        destination.PauseIndicatorThreshold = TimeSpan.FromSeconds(threshold);
      
      if (TuningPrerollTime.TryGetValue(out var tuningPreroll))
        destination.TuningPrerollTime = TimeSpan.FromSeconds(tuningPreroll);

      if (UseSplitScreenForDynamicLinks.TryGetValue(out var useSplitScreenForDynamicLinks))
        destination.UseSplitScreenForDynamicLinks = useSplitScreenForDynamicLinks;

      if (ShowTranscriptSearch.TryGetValue(out var showSearch))
        destination.ShowTranscriptSearch = showSearch;

      if (VideoSize.TryGetValue(out var videoSize))
        destination.VideoSize = videoSize;

      if (VideoPosition.TryGetValue(out var videoPosition))
        destination.VideoPosition = videoPosition;

      if (DesignationScriptSplitMethod.TryGetValue(out var scriptSplitMethod))
        destination.DesignationScriptSplitMethod = scriptSplitMethod;

      // Only null is skipped, so an empty string read from the XML does overwrite the
      // destination's format.
      if (DesignationScriptSplitNameFormat != null)
        destination.DesignationScriptSplitNameFormat = DesignationScriptSplitNameFormat;

      if (IsTranscriptViewerPageLineColumnVisible.TryGetValue(out var isTranscriptViewerPageLineColumnVisible))
        destination.IsTranscriptViewerPageLineColumnVisible = isTranscriptViewerPageLineColumnVisible;

      if (IsTranscriptViewerTimecodeColumnVisible.TryGetValue(out var isTranscriptViewerTimecodeColumnVisible))
        destination.IsTranscriptViewerTimecodeColumnVisible = isTranscriptViewerTimecodeColumnVisible;

      if (IsWizardAutoUpdateEnabled.TryGetValue(out var isWizardAutoUpdateEnabled))
        destination.IsWizardAutoUpdateEnabled = isWizardAutoUpdateEnabled;

      if (IsWizardBackupExistingEnabled.TryGetValue(out var isWizardBackupExistingEnabled))
        destination.IsWizardBackupExistingEnabled = isWizardBackupExistingEnabled;

      // Example: "12,14.5,16" parses to 12, 14.5 and 16 and replaces the list. If any piece fails
      // to parse, such as the empty middle entry in "12,,16", the exception is caught and the
      // destination list stays unchanged. float.Parse uses the current culture's decimal
      // separator.
      if (!string.IsNullOrEmpty(TranscriptTextSizes))
      {
        try
        {
          var transcriptSizes = TranscriptTextSizes.Split(',').SelectToArray(float.Parse);
          destination.TranscriptTextSizes.SetItems(transcriptSizes.AsReadOnlyArray());
        }
        catch (Exception) { }
      }

      if (OverlapHighlighterId.TryGetValue(out var highlighterId))
        destination.OverlapHighlighterId = highlighterId;

      if (RemoveOverlapsBackupBeforeSaving.TryGetValue(out var removeOverlapsBackupBeforeSaving))
        destination.RemoveOverlapsBackupBeforeSaving = removeOverlapsBackupBeforeSaving;

      if (RemoveOverlapsMethod.TryGetValue(out var removeOverlapsMethod))
        destination.RemoveOverlapsMethod = removeOverlapsMethod;

      if (BeginPlaybackWhenPresenting.TryGetValue(out var beginPlaybackWhenPresenting))
        destination.BeginPlaybackWhenPresenting = beginPlaybackWhenPresenting;

      // Same pattern as the text sizes: "3,1,2" becomes the priority array 3, 1, 2, and one
      // unparsable entry leaves the destination's priority untouched. The whole array is assigned
      // rather than set item by item.
      if (!string.IsNullOrEmpty(RemoveOverlapsHighlighterPriority))
      {
        try
        {
          var priority = RemoveOverlapsHighlighterPriority.Split(',').SelectToArray(int.Parse);
          destination.RemoveOverlapsHighlighterPriority = priority.AsReadOnlyArray();
        }
        catch (Exception) { }
      }

      if (EnableDocumentLinks.TryGetValue(out var enableDocumentLinks))
        destination.EnableDocumentLinks = enableDocumentLinks;

      // Nested DTOs copy into the destination's existing sub-objects. The null-conditional calls
      // skip any section absent from the source and leave those sub-settings as they were.
      ScrollingTextSettings?.CopyTo(destination.ScrollingTextSettings);
      TranscriptTextStyle?.CopyTo(destination.TranscriptTextStyle);
      TranscriptUnsynchedTextStyle?.CopyTo(destination.TranscriptUnsynchedTextStyle);
      TranscriptSyncherWaveformSettings?.CopyTo(destination.TranscriptSyncherWaveformSettings);
      DesignationEditorWaveformSettings?.CopyTo(destination.DesignationEditorWaveformSettings);
      TranscriptToolbarSettings?.CopyTo(destination.TranscriptToolbarSettings);
    }

    /// <summary>
    /// XmlArrayItem names each array element Highlighter in the XML.
    /// </summary>
    [XmlArrayItem("Highlighter")]
    public HighlighterSettingsDto[] DefaultHighlighters { get; set; }
    public ValueDto<double> PauseIndicatorThreshold { get; set; }
    public ValueDto<bool> IsLinkDefaultSplitScreen { get; set; }
    public ValueDto<bool> ShowTranscriptSearch { get; set; }
    public ValueDto<double> TuningPrerollTime { get; set; }
    public StyleDto TranscriptTextStyle { get; set; }
    public ValueDto<double> CueStep { get; set; }
    public ValueDto<bool> ResumePlaybackAfterCueStep { get; set; }
    public ValueDto<double> LinkPadding { get; set; }
    public ValueDto<bool> IsTranscriptViewerTimecodeColumnVisible { get; set; }
    public ValueDto<bool> IsTranscriptViewerPageLineColumnVisible { get; set; }
    public ValueDto<bool> IsWizardAutoUpdateEnabled { get; set; }
    public ValueDto<bool> IsWizardBackupExistingEnabled { get; set; }
    public ValueDto<bool> UseSplitScreenForDynamicLinks { get; set; }
    public ValueDto<ScriptSplitMethod> DesignationScriptSplitMethod { get; set; }
    public string DesignationScriptSplitNameFormat { get; set; }
    public string TranscriptTextSizes { get; set; }
    public string RemoveOverlapsHighlighterPriority { get; set; }
    public ValueDto<int> OverlapHighlighterId { get; set; }
    public ValueDto<bool> RemoveOverlapsBackupBeforeSaving { get; set; }
    public ValueDto<RemoveDesignationOverlapsMethod> RemoveOverlapsMethod { get; set; }
    public WaveformSettingsDto TranscriptSyncherWaveformSettings { get; set; }
    public WaveformSettingsDto DesignationEditorWaveformSettings { get; set; }
    public ScrollingTextSettingsDto ScrollingTextSettings { get; set; }
    public ValueDto<VideoSizePreset> VideoSize { get; set; }
    public ValueDto<VideoPositionPreset> VideoPosition { get; set; }
    public ValueDto<bool> AutoOpenDashboardWhenPresenting { get; set; }
    public ValueDto<bool> BlankScreenWhenPresentedDesignationCompletes { get; set; }
    public ValueDto<bool> BeginPlaybackWhenPresenting { get; set; }
    public ValueDto<double> PrefetchDelay { get; set; }
    public ValueDto<bool> PrefetchDesignationMedia { get; set; }
    public StyleDto TranscriptUnsynchedTextStyle { get; set; }
    public ToolbarSettingsDto TranscriptToolbarSettings { get; set; }
    public ValueDto<bool> EnableDocumentLinks { get; set; }
    public ValueDto<TimeSpan> TranscriptSyncherAutoSaveInterval { get; set; }
    public ValueDto<bool> AllowOnTheFlyLinksWithShowMedia { get; set; }

    public string DepoRunSplitNameFormat { get; set; }

    public ValueDto<ScriptSplitMethod> DepoRunSplitMethod { get; set; }
  }
}
