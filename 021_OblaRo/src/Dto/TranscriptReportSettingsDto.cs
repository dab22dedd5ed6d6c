using System.Xml.Serialization;
using OblaRo.IO;
using OblaRo.Settings;

namespace OblaRo.Dto;

/// <summary>
/// Transcript report generation settings.
/// </summary>
[XmlType("TranscriptReportSettings")]
public class TranscriptReportSettingsDto : DataTransferObject<TranscriptReportSettings>
{
    /// <summary>
    /// Creates a new <see cref="TranscriptReportSettingsDto" />.
    /// </summary>
    /// <remarks>
    /// This overload creates an object for deserialization.
    /// </remarks>
    public TranscriptReportSettingsDto()
    {
    }

    /// <summary>
    /// Creates a new <see cref="TranscriptReportSettingsDto" />.
    /// </summary>
    /// <remarks>
    /// This overload creates an instance for local serialization.
    /// </remarks>
    public TranscriptReportSettingsDto(TranscriptReportSettings s)
    {
        // All seventeen report settings are captured with no type checks. A field added to
        // TranscriptReportSettings needs an entry here, one in CopyTo and a matching property, or
        // it is neither saved nor restored.
        ShowInViewer = Dto.Create(s.ShowInViewer);
        ShowInFilesystem = Dto.Create(s.ShowInFilesystem);
        PrintColorKey = Dto.Create(s.PrintColorKey);
        ReportType = Dto.Create(s.ReportType);
        IsFirstPageFull = Dto.Create(s.IsFirstPageFull);
        // The lightness is copied as the stored float with no conversion. Translating between
        // luminance and perceived lightness happens outside this DTO, so the value held here is
        // the luminance form.
        MinHighlightLightness = Dto.Create(s.MinHighlightLightness);
        HighlightTranscriptText = Dto.Create(s.HighlightTranscriptText);
        IncludeCoverPage = Dto.Create(s.IncludeCoverPage);
        IncludeDateOnCover = Dto.Create(s.IncludeDateOnCover);
        IsSingleFileOutput = Dto.Create(s.IsSingleFileOutput);
        NumberPagesPerReport = Dto.Create(s.NumberPagesPerReport);
        ConfirmBeforeOverwrite = Dto.Create(s.ConfirmBeforeOverwrite);
        FilenameFormat = Dto.Create(s.FilenameFormat);
        FileType = Dto.Create(s.FileType);
        Style = Dto.Create(s.Style);
        DesignationOverlapPriority = Dto.Create(s.DesignationOverlapPriority);
        MaxPerceivedTextLightness = Dto.Create(s.MaxPerceivedTextLightness);
    }

    /// <see cref="DataTransferObject{IDataObject}.CopyTo(T, bool)" />
    public override void CopyTo(TranscriptReportSettings destination, bool deepCopy = false)
    {
        // Values are written in a different order from the constructor. Each value that is absent
        // leaves the destination's own setting unchanged.
        if (IncludeCoverPage.TryGetValue(out var includeCoverPage))
            destination.IncludeCoverPage = includeCoverPage;

        if (IncludeDateOnCover.TryGetValue(out var includeDateOnCover))
            destination.IncludeDateOnCover = includeDateOnCover;

        if (ShowInViewer.TryGetValue(out var showInViewer))
            destination.ShowInViewer = showInViewer;

        if (ShowInFilesystem.TryGetValue(out var showInFilesystem))
            destination.ShowInFilesystem = showInFilesystem;

        if (PrintColorKey.TryGetValue(out var printColorKey))
            destination.PrintColorKey = printColorKey;

        if (ReportType.TryGetValue(out var reportType))
            destination.ReportType = reportType;

        if (IsFirstPageFull.TryGetValue(out var isFirstPageFull))
            destination.IsFirstPageFull = isFirstPageFull;

        // This value is copied back unconverted, the same as in the constructor.
        if (MinHighlightLightness.TryGetValue(out var minHighlightLightness))
            destination.MinHighlightLightness = minHighlightLightness;

        if (HighlightTranscriptText.TryGetValue(out var highlightTranscriptText))
            destination.HighlightTranscriptText = highlightTranscriptText;

        if (DesignationOverlapPriority.TryGetValue(out var designationOverlapPriority))
            destination.DesignationOverlapPriority = designationOverlapPriority;

        if (NumberPagesPerReport.TryGetValue(out var numberPagesPerReport))
            destination.NumberPagesPerReport = numberPagesPerReport;

        if (IsSingleFileOutput.TryGetValue(out var isSingleFileOutput))
            destination.IsSingleFileOutput = isSingleFileOutput;

        if (FilenameFormat.TryGetValue(out var filenameFormat))
            destination.FilenameFormat = filenameFormat;

        if (FileType.TryGetValue(out var fileType))
            destination.FileType = fileType;

        if (ConfirmBeforeOverwrite.TryGetValue(out var confirmBeforeOverwrite))
            destination.ConfirmBeforeOverwrite = confirmBeforeOverwrite;

        if (Style.TryGetValue(out var reportStyle))
            destination.Style = reportStyle;

        // The maximum text lightness is also a luminance passed through without conversion.
        if (MaxPerceivedTextLightness.TryGetValue(out var maxPerceivedTextLightness))
            destination.MaxPerceivedTextLightness = maxPerceivedTextLightness;
    }

    /// <summary>
    /// Indicates whether to show the user a confirmation if overwriting an existing file.
    /// </summary>
    public ValueDto<bool> ConfirmBeforeOverwrite { get; set; }

    /// <summary>
    /// Gets or sets the filename format to be used when generating transcript report filenames.
    /// </summary>
    public ValueDto<FilenameFormat> FilenameFormat { get; set; }

    /// <summary>
    /// Gets or sets the file type to be used when generating transcript report files.
    /// </summary>
    public ValueDto<IO.FileType> FileType { get; set; }

    /// <summary>
    /// Gets or sets whether to include a cover page in all transcript reports.
    /// </summary>
    public ValueDto<bool> IncludeCoverPage { get; set; }

    /// <summary>
    /// Gets or sets whether to include the date in cover pages.
    /// </summary>
    public ValueDto<bool> IncludeDateOnCover { get; set; }

    /// <summary>
    /// Gets or sets whether to show the report in the viewer.
    /// </summary>
    public ValueDto<bool> ShowInViewer { get; set; }

    /// <summary>
    /// Gets or sets whether to open the report in the file browser.
    /// </summary>
    public ValueDto<bool> ShowInFilesystem { get; set; }

    /// <summary>
    /// Indicates whether the color key should be printed on transcript reports.
    /// </summary>
    public ValueDto<bool> PrintColorKey { get; set; }

    /// <summary>
    /// Indicates the type of transcript report to print.
    /// </summary>
    public ValueDto<TranscriptReportType> ReportType { get; set; }

    /// <summary>
    /// Indicates how to handle transcript cells with overlapping designations.
    /// </summary>
    public ValueDto<TranscriptReportDesignationOverlapPriority> DesignationOverlapPriority { get; set; }

    /// <summary>
    /// Indicates whether the first page of the report triggered at the top of the transcript selection should be
    /// completely filled.
    /// </summary>
    public ValueDto<bool> IsFirstPageFull { get; set; }

    /// <summary>
    /// Indicates the minimum lightness that highlight designations must have to avoid white text being placed
    /// over them.
    /// </summary>
    /// <remarks>
    /// For performance reasons we store this as a luminance, but the UI presents this setting as a perceived
    /// lightness so as to appear more visually representative.
    /// </remarks>
    public ValueDto<float> MinHighlightLightness { get; set; }

    /// <summary>
    /// Indicates whether transcript text is highlighted.
    /// </summary>
    public ValueDto<bool> HighlightTranscriptText { get; set; }

    /// <summary>
    /// Indicates whether we should place each transcript selection into a contiguous, single file.
    /// </summary>
    public ValueDto<bool> IsSingleFileOutput { get; set; }

    /// <summary>
    /// Indicates whether pages will be numbered when multiple transcript reports are generated.
    /// </summary>
    public ValueDto<bool> NumberPagesPerReport { get; set; }

    /// <summary>
    /// Gets or sets color palette for report background.
    /// </summary>
    public ValueDto<ReportStyle> Style { get; set; }

    /// <summary>
    /// Gets or sets the maximum visibility available for desaturated text.
    /// </summary>
    /// <remarks>
    /// For performance reasons we store this as a luminance, but the UI presents this setting as a perceived
    /// lightness so as to appear more visually representative.
    /// </remarks>
    public ValueDto<float> MaxPerceivedTextLightness { get; set; }
}
