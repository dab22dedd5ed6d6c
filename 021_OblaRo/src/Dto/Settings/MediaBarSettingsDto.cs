/*
 * Converts MediaBarSettings to an XML form and back. It nests one MediaTreeSettingsDto per media
 * tree, wraps each scalar in a ValueDto, stores the media script wait time as seconds and keeps
 * notebook tags as an array. CopyTo writes into the destination only the trees and values that are
 * present and leaves the rest as it was, so a partial file loads without resetting other settings.
 */
using System;
using System.Xml.Serialization;
using OblaRo.Drawing;
using OblaRo.Models;
using OblaRo.Settings;
using OblaRo.Collections;
using OblaRo.ViewModels;

namespace OblaRo.Dto.Settings;

[XmlType("MediaBarSettings")]
public class MediaBarSettingsDto : DataTransferObject<MediaBarSettings>
{
    public MediaBarSettingsDto() { }

    public MediaBarSettingsDto(MediaBarSettings s)
    {
        // The DTO property names differ from the settings properties they come from: for example,
        // VideoTreeSettings holds AudiovisualsTreeSettings and PresentationTreeSettings holds
        // MediaScriptsTreeSettings. XmlSerializer uses the DTO names as element names, so renaming
        // a DTO property stops existing files from loading into that tree.
        this.DocumentTreeSettings = new MediaTreeSettingsDto(s.DocumentsTreeSettings);
        this.VideoTreeSettings = new MediaTreeSettingsDto(s.AudiovisualsTreeSettings);
        this.TranscriptTreeSettings = new MediaTreeSettingsDto(s.TranscriptsTreeSettings);
        this.DesignationTreeSettings = new MediaTreeSettingsDto(s.DesignationsTreeSettings);
        this.PresentationTreeSettings = new MediaTreeSettingsDto(s.MediaScriptsTreeSettings);
        this.TimelinesTreeSettings = new MediaTreeSettingsDto(s.TimelinesTreeSettings);
        this.NotebookTreeSettings = new MediaTreeSettingsDto(s.NotebooksTreeSettings);

        this.MediaTreeNodeInitialBatchSize = Dto.Create(s.MediaTreeNodeInitialBatchSize);
        this.IsTypeToSelectEnabled = Dto.Create(s.IsTypeToSelectEnabled);
        this.SearchMaxResultCount = Dto.Create(s.SearchMaxResultCount);
        this.AddToTargetNotebookBehavior = Dto.Create(s.AddToTargetNotebookBehavior);

        // The TimeSpan is stored as a double of total seconds, so a wait of one and a half minutes
        // is written as 90.
        this.MediaScriptWaitTimeDefault = Dto.Create(s.MediaScriptWaitTimeDefault.TotalSeconds);
        this.MediaScriptAutoAdvanceDefault = Dto.Create(s.MediaScriptAutoAdvanceDefault);

        this.FillBatesAssignNumbersTo = Dto.Create(s.FillBatesAssignNumbersTo);
        this.FillBatesSkipExistingBatesNumbers = Dto.Create(s.FillBatesSkipExistingBatesNumbers);
        this.FillBatesWarnIfConflicts = Dto.Create(s.FillBatesWarnIfConflicts);

        this.AutoOptimizeSlowDocs = Dto.Create(s.AutoOptimizeSlowDocs);

        this.IsAdmittedCaptionColored = Dto.Create(s.IsAdmittedCaptionColored);
        this.IsAdmittedIconColored = Dto.Create(s.IsAdmittedIconColored);
        this.IsAdmittedIndicatorShown = Dto.Create(s.IsAdmittedIndicatorShown);
        this.IsUnadmittedIndicatorShown = Dto.Create(s.IsUnadmittedIndicatorShown);
        this.IsUnadmittedIndicatorShownWhenNoAdmitted = Dto.Create(s.IsUnadmittedIndicatorShownWhenNoAdmitted);
        this.AdmittedColor = Dto.Create(s.AdmittedColor);

        // Dto.CreateEach wraps every notebook tag in its own ValueDto.
        this.NotebookTags = Dto.CreateEach(s.NotebookTags);
    }

    public override void CopyTo(MediaBarSettings destination, bool deepCopy = false)
    {
        // A tree element absent from the file deserializes as null and is skipped by the
        // null-conditional call. These nested calls use CopyTo's default deepCopy rather than
        // forwarding this call's value.
        this.DocumentTreeSettings?.CopyTo(destination.DocumentsTreeSettings);
        this.VideoTreeSettings?.CopyTo(destination.AudiovisualsTreeSettings);
        this.TranscriptTreeSettings?.CopyTo(destination.TranscriptsTreeSettings);
        this.DesignationTreeSettings?.CopyTo(destination.DesignationsTreeSettings);
        this.PresentationTreeSettings?.CopyTo(destination.MediaScriptsTreeSettings);
        this.TimelinesTreeSettings?.CopyTo(destination.TimelinesTreeSettings);
        this.NotebookTreeSettings?.CopyTo(destination.NotebooksTreeSettings);

        // Values are applied one at a time, each guarded by TryGetValue, so a file naming only
        // some of them changes just those.
        if (this.AddToTargetNotebookBehavior.TryGetValue(out var addBehavior))
            destination.AddToTargetNotebookBehavior = addBehavior;

        // The stored seconds are turned back into a TimeSpan, so 2.5 becomes a wait of two and a
        // half seconds.
        if (this.MediaScriptWaitTimeDefault.TryGetValue(out var waitTime))
            destination.MediaScriptWaitTimeDefault = TimeSpan.FromSeconds(waitTime);

        if (this.MediaScriptAutoAdvanceDefault.TryGetValue(out var autoAdvance))
            destination.MediaScriptAutoAdvanceDefault = autoAdvance;

        if (this.FillBatesAssignNumbersTo.TryGetValue(out var assignNumbersTo))
            destination.FillBatesAssignNumbersTo = assignNumbersTo;

        if (this.FillBatesSkipExistingBatesNumbers.TryGetValue(out var skipExisting))
            destination.FillBatesSkipExistingBatesNumbers = skipExisting;

        if (this.FillBatesWarnIfConflicts.TryGetValue(out var warnIfConflicts))
            destination.FillBatesWarnIfConflicts = warnIfConflicts;

        // These three checks test the wrapper for null and read Value directly instead of calling
        // TryGetValue, so any present wrapper is applied as it stands.
        if (this.SearchMaxResultCount != null)
            destination.SearchMaxResultCount = this.SearchMaxResultCount.Value;

        if (this.MediaTreeNodeInitialBatchSize != null)
            destination.MediaTreeNodeInitialBatchSize = this.MediaTreeNodeInitialBatchSize.Value;

        if (this.IsTypeToSelectEnabled != null)
            destination.IsTypeToSelectEnabled = this.IsTypeToSelectEnabled.Value;

        if (this.AutoOptimizeSlowDocs.TryGetValue(out var autoOptimizeSlowDocs))
            destination.AutoOptimizeSlowDocs = autoOptimizeSlowDocs;

        // The admitted-display flags and AdmittedColor are independent, and each one present in
        // the file is copied on its own.
        if (this.IsAdmittedCaptionColored.TryGetValue(out var isAdmittedCaptionColored))
            destination.IsAdmittedCaptionColored = isAdmittedCaptionColored;

        if (this.IsAdmittedIconColored.TryGetValue(out var isAdmittedIconColored))
            destination.IsAdmittedIconColored = isAdmittedIconColored;

        if (this.IsAdmittedIndicatorShown.TryGetValue(out var isAdmittedIndicatorShown))
            destination.IsAdmittedIndicatorShown = isAdmittedIndicatorShown;

        if (this.IsUnadmittedIndicatorShown.TryGetValue(out var isUnadmittedIndicatorShown))
            destination.IsUnadmittedIndicatorShown = isUnadmittedIndicatorShown;

        if (this.IsUnadmittedIndicatorShownWhenNoAdmitted.TryGetValue(out var isUnadmittedIndicatorShownWhenNoAdmitted))
            destination.IsUnadmittedIndicatorShownWhenNoAdmitted = isUnadmittedIndicatorShownWhenNoAdmitted;

        if (this.AdmittedColor.TryGetValue(out var admittedColor))
            destination.AdmittedColor = admittedColor;

        // Tags are replaced as a whole through SetItems only when TryGetValues succeeds; otherwise
        // the destination keeps its current tags.
        if (this.NotebookTags.TryGetValues(out var tags))
            destination.NotebookTags.SetItems(tags);
    }

    public ValueDto<AssignBatesNumbersTo> FillBatesAssignNumbersTo { get; set; }
    public ValueDto<bool> FillBatesSkipExistingBatesNumbers { get; set; }
    public ValueDto<bool> FillBatesWarnIfConflicts { get; set; }
    public ValueDto<MediaBarAddToTargetNotebookBehavior> AddToTargetNotebookBehavior { get; set; }
    public ValueDto<int> MediaTreeNodeInitialBatchSize { get; set; }
    public ValueDto<int> SearchMaxResultCount { get; set; }
    public ValueDto<bool> IsTypeToSelectEnabled { get; set; }
    /// <summary>
    /// Holds seconds rather than a TimeSpan, so the value is written as a plain number.
    /// </summary>
    public ValueDto<double> MediaScriptWaitTimeDefault { get; set; }
    public ValueDto<bool> MediaScriptAutoAdvanceDefault { get; set; }
    public ValueDto<bool> AutoOptimizeSlowDocs { get; set; }
    public ValueDto<bool> IsAdmittedIconColored { get; set; }
    public ValueDto<bool> IsAdmittedCaptionColored { get; set; }
    public ValueDto<bool> IsAdmittedIndicatorShown { get; set; }
    public ValueDto<bool> IsUnadmittedIndicatorShown { get; set; }
    public ValueDto<bool> IsUnadmittedIndicatorShownWhenNoAdmitted { get; set; }
    public ValueDto<Color> AdmittedColor { get; set; }

    /// <summary>
    /// Each notebook tag is written as a Tag element inside the NotebookTags array.
    /// </summary>
    [XmlArrayItem("Tag")]
    public ValueDto<Tag>[] NotebookTags { get; set; }

    public MediaTreeSettingsDto DocumentTreeSettings { get; set; }
    public MediaTreeSettingsDto VideoTreeSettings { get; set; }
    public MediaTreeSettingsDto TranscriptTreeSettings { get; set; }
    public MediaTreeSettingsDto DesignationTreeSettings { get; set; }
    public MediaTreeSettingsDto PresentationTreeSettings { get; set; }
    public MediaTreeSettingsDto TimelinesTreeSettings { get; set; }
    public MediaTreeSettingsDto NotebookTreeSettings { get; set; }
}
