/*
 * Carries transcript report settings through XML serialization. The converting constructor
 * snapshots all seventeen values of a TranscriptReportSettings into ValueDto wrappers, and CopyTo
 * writes back each one whose TryGetValue succeeds. Unlike the toolbar DTO there is no type
 * switching, and each DTO property shares its name with the settings property it stores. When a
 * setting is added, the constructor, CopyTo and the property list must all be kept in step.
 */
using System.Xml.Serialization;
using OblaRo.IO;
using OblaRo.Settings;

namespace OblaRo.Dto.Settings;

/// <summary>
/// XmlSerializer writes this type as TranscriptReportSettings and each property under its own name,
/// creating instances through the parameterless constructor below.
/// </summary>
[XmlType("TranscriptReportSettings")]
public class TranscriptReportSettingsDto : DataTransferObject<TranscriptReportSettings>
{
    public TranscriptReportSettingsDto() { }

	/// <summary>
	/// Captures every setting unconditionally, in an order unrelated to the order in which CopyTo
	/// writes them back.
	/// </summary>
	public TranscriptReportSettingsDto(TranscriptReportSettings s)
    {
		ShowInViewer = Dto.Create(s.ShowInViewer);
		ShowInFilesystem = Dto.Create(s.ShowInFilesystem);
		PrintColorKey = Dto.Create(s.PrintColorKey);
		ReportType = Dto.Create(s.ReportType);
		IsFirstPageFull = Dto.Create(s.IsFirstPageFull);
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

    /// <summary>
    /// Lays stored values over destination: a value TryGetValue reports as absent leaves that
    /// setting as it is. Example: if only ReportType and FileType yield values, just those two
    /// change on destination.
    /// </summary>
    public override void CopyTo(TranscriptReportSettings destination, bool deepCopy = false)
    {
		if (IncludeCoverPage.TryGetValue(out bool includeCoverPage))
		{
			destination.IncludeCoverPage = includeCoverPage;
		}

		if (IncludeDateOnCover.TryGetValue(out bool includeDateOnCover))
		{
			destination.IncludeDateOnCover = includeDateOnCover;
		}

		if (ShowInViewer.TryGetValue(out bool showInViewer))
		{
			destination.ShowInViewer = showInViewer;
		}

		if (ShowInFilesystem.TryGetValue(out bool showInFilesystem))
		{
			destination.ShowInFilesystem = showInFilesystem;
		}

        if (PrintColorKey.TryGetValue(out bool printColorKey))
        {
            destination.PrintColorKey = printColorKey;
        }

        if (ReportType.TryGetValue(out TranscriptReportType reportType))
        {
            destination.ReportType = reportType;
        }

        if (IsFirstPageFull.TryGetValue(out bool isFirstPageFull))
        {
            destination.IsFirstPageFull = isFirstPageFull;
        }

        // Lightness values are copied as stored, with no range check in this method; the same
        // holds for MaxPerceivedTextLightness below.
        if (MinHighlightLightness.TryGetValue(out float minHighlightLightness))
        {
            destination.MinHighlightLightness = minHighlightLightness;
        }

        if (HighlightTranscriptText.TryGetValue(out bool highlightTranscriptText))
        {
			destination.HighlightTranscriptText = highlightTranscriptText;
        }

        if (DesignationOverlapPriority.TryGetValue(out TranscriptReportDesignationOverlapPriority designationOverlapPriority))
        {
            destination.DesignationOverlapPriority = designationOverlapPriority;
        }

        if (NumberPagesPerReport.TryGetValue(out bool numberPagesPerReport))
        {
            destination.NumberPagesPerReport = numberPagesPerReport;
        }

		if (IsSingleFileOutput.TryGetValue(out bool isSingleFileOutput))
        {
            destination.IsSingleFileOutput = isSingleFileOutput;
        }

		if (FilenameFormat.TryGetValue(out FilenameFormat filenameFormat))
        {
            destination.FilenameFormat = filenameFormat;
        }

        if (FileType.TryGetValue(out FileType fileType))
		{
			destination.FileType = fileType;
		}

		if (ConfirmBeforeOverwrite.TryGetValue(out bool confirmBeforeOverwrite))
		{
			destination.ConfirmBeforeOverwrite = confirmBeforeOverwrite;
		}

        if (Style.TryGetValue(out ReportStyle style))
        {
			destination.Style = style;
        }

        if (MaxPerceivedTextLightness.TryGetValue(out float maxPerceivedTextLightness))
        {
            destination.MaxPerceivedTextLightness = maxPerceivedTextLightness;
        }
	}

	/// <summary>
	/// One ValueDto per setting. The declaration order here differs from both methods and has no
	/// effect on how values are copied.
	/// </summary>
	public ValueDto<bool> ConfirmBeforeOverwrite { get; set; }
	public ValueDto<FilenameFormat> FilenameFormat { get; set; }
	public ValueDto<FileType> FileType { get; set; }
	public ValueDto<bool> IncludeCoverPage { get; set; }
	public ValueDto<bool> IncludeDateOnCover { get; set; }
	public ValueDto<bool> ShowInViewer { get; set; }
	public ValueDto<bool> ShowInFilesystem { get; set; }
	public ValueDto<bool> PrintColorKey { get; set; }
    public ValueDto<TranscriptReportType> ReportType { get; set; }
    public ValueDto<TranscriptReportDesignationOverlapPriority> DesignationOverlapPriority { get; set; }
    public ValueDto<bool> IsFirstPageFull { get; set; }
    public ValueDto<float> MinHighlightLightness { get; set; }
    public ValueDto<bool> HighlightTranscriptText { get; set; }
	public ValueDto<bool> IsSingleFileOutput { get; set; }
    public ValueDto<bool> NumberPagesPerReport { get; set; }
    public ValueDto<ReportStyle> Style { get; set; }
    public ValueDto<float> MaxPerceivedTextLightness { get; set; }
}
