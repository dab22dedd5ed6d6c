/*
 * Mirrors the sixteen designation report settings for XML serialization. The settings cover output
 * location, cover page, file naming and type, overwrite confirmation, links, line labels, style
 * and text lightness. The constructor wraps every one of the sixteen values with ToDto. CopyTo
 * applies each one only when its wrapper yields a value, so settings missing from the data are
 * left as they were on the destination. Each setting maps one to one, with no conversion between
 * the DTO and the settings object.
 */
using OblaRo.IO;
using OblaRo.Settings;
using System.Xml.Serialization;
using System.Diagnostics.CodeAnalysis;

namespace OblaRo.Dto
{
    /// <summary>
    /// XmlType gives the serialized type the name DesignationReportSettings instead of the class
    /// name with its Dto suffix.
    /// </summary>
    [XmlType("DesignationReportSettings")]
    public class DesignationReportSettingsDto : DataTransferObject<DesignationReportSettings>
    {
        #region Constructors

        /// <summary>
        /// XmlSerializer needs this parameterless constructor. Every property starts as null until
        /// the serializer fills it.
        /// </summary>
        public DesignationReportSettingsDto()
        {
        }

        /// <summary>
        /// Every property is assigned here. A DTO built from a live settings object therefore
        /// carries all sixteen values, and copying it back restores the full set.
        /// </summary>
        public DesignationReportSettingsDto(DesignationReportSettings s)
        {
            ShowInViewer = s.ShowInViewer.ToDto();
            ShowInFilesystem = s.ShowInFilesystem.ToDto();
            PrintColorKey = s.PrintColorKey.ToDto();
            ReportType = s.ReportType.ToDto();
            IncludeCoverPage = s.IncludeCoverPage.ToDto();
            IncludeDateOnCover = s.IncludeDateOnCover.ToDto();
            IsSingleFileOutput = s.IsSingleFileOutput.ToDto();
            NumberPagesPerReport = s.NumberPagesPerReport.ToDto();
            ConfirmBeforeOverwrite = s.ConfirmBeforeOverwrite.ToDto();
            FilenameFormat = s.FilenameFormat.ToDto();
            FileType = s.FileType.ToDto();
            IncludeLinks = s.IncludeLinks.ToDto();
            ShowEditedLineLabels = s.ShowEditedLineLabels.ToDto();
            Style = s.Style.ToDto();
            MaxPerceivedTextLightness = s.MaxPerceivedTextLightness.ToDto();
            ShowOnlyPageLines = s.ShowOnlyPageLines.ToDto();
        }

        #endregion
        #region Methods

        /// <summary>
        /// Each setting is guarded by its own TryGetValue and no setting depends on another here. A
        /// DTO holding only a few values updates just those and leaves the rest of the destination
        /// unchanged.
        /// </summary>
        public override void CopyTo(DesignationReportSettings destination, bool deepCopy = false)
        {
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

            if (ReportType.TryGetValue(out var type))
                destination.ReportType = type;

            if (NumberPagesPerReport.TryGetValue(out var numberPagesPerReport))
                destination.NumberPagesPerReport = numberPagesPerReport;

            if (IsSingleFileOutput.TryGetValue(out var isSingleFileOutput))
                destination.IsSingleFileOutput = isSingleFileOutput;

            if (FilenameFormat.TryGetValue(out var filenameFormat))
                destination.FilenameFormat = filenameFormat;

            if (FileType.TryGetValue(out var type2))
                destination.FileType = type2;

            if (ConfirmBeforeOverwrite.TryGetValue(out var confirm))
                destination.ConfirmBeforeOverwrite = confirm;

            if (IncludeLinks.TryGetValue(out var includeLinks))
                destination.IncludeLinks = includeLinks;

            if (ShowEditedLineLabels.TryGetValue(out var show))
                destination.ShowEditedLineLabels = show;

            if (Style.TryGetValue(out var style))
                destination.Style = style;

            if (MaxPerceivedTextLightness.TryGetValue(out var max))
                destination.MaxPerceivedTextLightness = max;

            if (ShowOnlyPageLines.TryGetValue(out var showOnlyPageLines))
                destination.ShowOnlyPageLines = showOnlyPageLines;
        }

        #endregion
        #region Properties

        /// <summary>
        /// Each setting is a nullable ValueDto wrapper, so a setting can be absent from the
        /// serialized data.
        /// </summary>
        public ValueDto<bool>? IncludeCoverPage { get; set; }
        public ValueDto<bool>? IncludeDateOnCover { get; set; }
        public ValueDto<bool>? ShowInViewer { get; set; }
        public ValueDto<bool>? ShowInFilesystem { get; set; }
        public ValueDto<bool>? PrintColorKey { get; set; }
        public ValueDto<DesignationReportType>? ReportType { get; set; }
        public ValueDto<FilenameFormat>? FilenameFormat { get; set; }
        public ValueDto<FileType>? FileType { get; set; }
        public ValueDto<bool>? IsSingleFileOutput { get; set; }
        public ValueDto<bool>? NumberPagesPerReport { get; set; }
        public ValueDto<bool>? ConfirmBeforeOverwrite { get; set; }
        public ValueDto<bool>? IncludeLinks { get; set; }
        public ValueDto<bool>? ShowEditedLineLabels { get; set; }
        public ValueDto<ReportStyle>? Style { get; set; }
        public ValueDto<float>? MaxPerceivedTextLightness { get; set; }
        public ValueDto<bool>? ShowOnlyPageLines { get; set; }

        #endregion
    }
}
