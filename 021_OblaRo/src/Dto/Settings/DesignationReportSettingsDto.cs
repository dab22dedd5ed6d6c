namespace OblaRo.Dto.Settings
{
    using OblaRo.IO;
    using OblaRo.Settings;

    /// <summary>
    /// Data transfer object describing transcript/report settings.
    /// </summary>
    [System.Xml.Serialization.XmlType("DesignationReportSettings")]
    public class DesignationReportSettingsDto : DataTransferObject<DesignationReportSettings>
    {
        /// <summary>
        /// Constructor
        /// </summary>
        public DesignationReportSettingsDto() : base() {}

        /// <summary>
        /// Constructor
        /// </summary>
        public DesignationReportSettingsDto(DesignationReportSettings s)
        {
            // Every report option is captured, including enum and float values, so one file
            // restores the whole report setup.
            ShowInViewer = Dto.Create(s.ShowInViewer);
            ShowInFilesystem = Dto.Create(s.ShowInFilesystem);
            PrintColorKey = Dto.Create(s.PrintColorKey);
            ReportType = Dto.Create(s.ReportType);
            IncludeCoverPage = Dto.Create(s.IncludeCoverPage);
            IncludeDateOnCover = Dto.Create(s.IncludeDateOnCover);
            IsSingleFileOutput = Dto.Create(s.IsSingleFileOutput);
            NumberPagesPerReport = Dto.Create(s.NumberPagesPerReport);
            ConfirmBeforeOverwrite = Dto.Create(s.ConfirmBeforeOverwrite);
            FilenameFormat = Dto.Create(s.FilenameFormat);
            FileType = Dto.Create(s.FileType);
            IncludeLinks = Dto.Create(s.IncludeLinks);
            ShowEditedLineLabels = Dto.Create(s.ShowEditedLineLabels);
            Style = Dto.Create(s.Style);
            // The lightness value is copied as a float with no range check, whether it is saved or
            // restored.
            MaxPerceivedTextLightness = Dto.Create(s.MaxPerceivedTextLightness);
            ShowOnlyPageLines = Dto.Create(s.ShowOnlyPageLines);
        }

        /// <inheritdoc/>
        public override void CopyTo(DesignationReportSettings destination, bool deepCopy = false)
        {
            // Each option is applied only when present, so a file written before an option existed
            // leaves its current value unchanged.
            if (IncludeCoverPage.TryGetValue(out bool includeCoverPage))
                destination.IncludeCoverPage = includeCoverPage;

            if (IncludeDateOnCover.TryGetValue(out bool includeDateOnCover))
                destination.IncludeDateOnCover = includeDateOnCover;

            if (ShowInViewer.TryGetValue(out bool showInViewer))
                destination.ShowInViewer = showInViewer;

            if (ShowInFilesystem.TryGetValue(out bool showInFilesystem))
                destination.ShowInFilesystem = showInFilesystem;

            if (PrintColorKey.TryGetValue(out bool printColorKey))
                destination.PrintColorKey = printColorKey;

            // Enum values are applied only when the stored value can be read back as that enum
            // type; when it cannot, the live setting is kept.
            if (ReportType.TryGetValue(out DesignationReportType reportType))
                destination.ReportType = reportType;

            if (NumberPagesPerReport.TryGetValue(out bool numberPages))
                destination.NumberPagesPerReport = numberPages;

            if (IsSingleFileOutput.TryGetValue(out bool singleOutput))
                destination.IsSingleFileOutput = singleOutput;

            if (FilenameFormat.TryGetValue(out FilenameFormat fileNameFormat))
                destination.FilenameFormat = fileNameFormat;

            if (FileType.TryGetValue(out FileType fileType))
                destination.FileType = fileType;

            if (ConfirmBeforeOverwrite.TryGetValue(out bool confirmBeforeOverwrite))
                destination.ConfirmBeforeOverwrite = confirmBeforeOverwrite;

            if (IncludeLinks.TryGetValue(out bool includeLinks))
                destination.IncludeLinks = includeLinks;

            if (ShowEditedLineLabels.TryGetValue(out bool showEditedLineLabels))
                destination.ShowEditedLineLabels = showEditedLineLabels;

            if (Style.TryGetValue(out ReportStyle style))
                destination.Style = style;

            // No clamping takes place here, so any float stored in the file reaches the live
            // settings unchanged.
            if (MaxPerceivedTextLightness.TryGetValue(out float maxPerceivedTextLightness))
                destination.MaxPerceivedTextLightness = maxPerceivedTextLightness;

            if (ShowOnlyPageLines.TryGetValue(out bool showOnlyPageLines))
                destination.ShowOnlyPageLines = showOnlyPageLines;
        }

        /// <summary>
        /// Determines if a cover page should be added to transcipt/report output.
        /// </summary>
        public ValueDto<bool> IncludeCoverPage { get; set; }

        /// <summary>
        /// Determines if current date should be printed after cover page heading.
        /// </summary>
        public ValueDto<bool> IncludeDateOnCover { get; set; }

        /// <summary>
        /// Determines if output should be displayed after operation completes.
        /// </summary>
        public ValueDto<bool> ShowInViewer { get; set; }

        /// <summary>
        /// Determines if a folder should be opened and
        /// output file selected after operation completes.
        /// </summary>
        public ValueDto<bool> ShowInFilesystem { get; set; }

        /// <summary>
        /// Determines if a color key legend should appear
        /// at the bottom of transcipt/report output.
        /// </summary>
        public ValueDto<bool> PrintColorKey { get; set; }

        /// <summary>
        /// Determines the output type of the transcript/report (annotated or clean).
        /// </summary>
        public ValueDto<DesignationReportType> ReportType { get; set; }

        /// <summary>
        /// Determines if automatic file names are based on display positions in
        /// the playlist / designation order, or if the order should include the
        /// playlist designation as a prefix.
        /// </summary>
        public ValueDto<FilenameFormat> FilenameFormat { get; set; }

        /// <summary>
        /// Determines the supported output (HTML, plain text, Ascriptor XML) of transcript files.
        /// </summary>
        public ValueDto<FileType> FileType { get; set; }

        /// <summary>
        /// Determines if a single output file is written, or if one
        /// file per designation is required.
        /// </summary>
        public ValueDto<bool> IsSingleFileOutput { get; set; }

        /// <summary>
        /// Determines if a single output file per report type should numbered be via page counter, or via timestamp.
        /// </summary>
        public ValueDto<bool> NumberPagesPerReport { get; set; }

        /// <summary>
        /// Determines if the user should be promted before overwriting an existing file.
        /// </summary>
        public ValueDto<bool> ConfirmBeforeOverwrite { get; set; }

        /// <summary>
        /// Determines if editing transcript/report HTML includes hyperlinks or plain text.
        /// </summary>
        public ValueDto<bool> IncludeLinks { get; set; }

        /// <summary>
        /// Determines if you want lines edited indicated with a dash or not.
        /// </summary>
        public ValueDto<bool> ShowEditedLineLabels { get; set; }

        /// <summary>
        /// Determines how much extra space is inserted after
        /// a line that's too long to fit in its column.
        /// </summary>
        public ValueDto<ReportStyle> Style { get; set; }

        /// <summary>
        /// Determines the darkness of form values in printed transcript.
        /// </summary>
        public ValueDto<float> MaxPerceivedTextLightness { get; set; }

        /// <summary>
        /// Determine if only page lines are shown in transcript, and not the cues, notes, comments, etc.
        /// </summary>
        public ValueDto<bool> ShowOnlyPageLines { get; set; }
    }
}
