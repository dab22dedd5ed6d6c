/*
 * Holds the options for transcript report output as change-notifying properties, each backed by a
 * private field and assigned through Notifier.SetProperty. SetDefaults first runs the base
 * defaults and then applies transcript-specific values, including inherited ones such as
 * ShowInViewer, ShowInFilesystem and FilenameFormat. The two CopyTo overloads form a chain: the
 * one taking a ReportSettings forwards to that object's TranscriptReportSettings, and the typed
 * one lets the base copy the inherited settings before copying each transcript-specific property.
 */
namespace OblaRo.Settings
{
    using OblaRo.Collections;

    /// <summary>
    /// Settings for <see cref="ReportType.Transcript"/> report output type.
    /// </summary>
    public class TranscriptReportSettings : ReportTypeSettings<TranscriptReportSettings>
    {
        #region Fields

        /// <summary>
        /// Each field backs exactly one property below, and CopyTo copies all eleven, so a new
        /// option needs a field, a property, a default in SetDefaults and a line in CopyTo.
        /// </summary>
        private TranscriptReportType _reportType;
        private TranscriptReportDesignationOverlapPriority _overlapPriority;
        private bool _isFirstPageFull;
        private float _minHighlightLightness;
        private bool _highlightTranscriptText;
        private bool _printColorKey;
        private bool _includeCoverPage;
        private string _coverSubtitle;
        private bool _includeDateOnCover;
        private bool _isSingleFileOutput;
        private bool _numberPagesPerReport;

        #endregion
        #region Methods

        public override void SetDefaults()
        {
            // The base runs first so the assignments below replace whatever the base chose for
            // ShowInViewer, ShowInFilesystem and FilenameFormat.
            base.SetDefaults();

            ReportType = TranscriptReportType.CondensedVertical;
            PrintColorKey = true;
            HighlightTranscriptText = true;
            IsFirstPageFull = true;
            HighlightTranscriptText = false;
            MinHighlightLightness = 0.85f;
            IncludeCoverPage = true;
            ShowInViewer = true;
            ShowInFilesystem = false;
            // The subtitle defaults to null rather than empty, and CopyTo passes it through as is,
            // so readers of CoverSubtitle must handle null.
            CoverSubtitle = null;
            IncludeDateOnCover = false;
            IsSingleFileOutput = false;
            NumberPagesPerReport = false;
            FilenameFormat = OblaRo.IO.FilenameFormat.IdName;
            DesignationOverlapPriority = TranscriptReportDesignationOverlapPriority.Default;
        }

        public override void CopyTo(ReportSettings destination, bool deepCopy = false)
        {
            // Lets a whole ReportSettings act as the target by routing to its transcript part;
            // destination and its TranscriptReportSettings must be non-null, and deepCopy is
            // passed on unchanged.
            this.CopyTo(destination.TranscriptReportSettings, deepCopy);
        }

        public override void CopyTo(TranscriptReportSettings destination, bool deepCopy = false)
        {
            // Inherited settings are copied first; the assignments below go through the
            // destination's setters, so the destination raises its own change notifications.
            base.CopyTo(destination, deepCopy);

            destination.ReportType = ReportType;
            destination.IsFirstPageFull = IsFirstPageFull;
            destination.MinHighlightLightness = MinHighlightLightness;
            destination.HighlightTranscriptText = HighlightTranscriptText;
            destination.PrintColorKey = PrintColorKey;
            destination.IncludeCoverPage = IncludeCoverPage;
            destination.CoverSubtitle = CoverSubtitle;
            destination.IncludeDateOnCover = IncludeDateOnCover;
            // DesignationOverlapPriority is stored in the field _overlapPriority, the one field
            // whose name differs from its property.
            destination.DesignationOverlapPriority = DesignationOverlapPriority;
            destination.IsSingleFileOutput = IsSingleFileOutput;
            destination.NumberPagesPerReport = NumberPagesPerReport;
        }
        
        #endregion
        #region Properties

        public TranscriptReportType ReportType
        {
            get => _reportType;
            // Every setter here stores through Notifier.SetProperty and does nothing more, unlike
            // toolbar setters that also announce derived properties.
            set => Notifier.SetProperty(ref _reportType, value);
        }

        public bool IsFirstPageFull
        {
            get => _isFirstPageFull;
            set => Notifier.SetProperty(ref _isFirstPageFull, value);
        }

        public float MinHighlightLightness
        {
            get => _minHighlightLightness;
            set => Notifier.SetProperty(ref _minHighlightLightness, value);
        }

        public bool HighlightTranscriptText
        {
            get => _highlightTranscriptText;
            set => Notifier.SetProperty(ref _highlightTranscriptText, value);
        }

        public bool PrintColorKey
        {
            get => _printColorKey;
            set => Notifier.SetProperty(ref _printColorKey, value);
        }

        public bool IncludeCoverPage
        {
            get => _includeCoverPage;
            set => Notifier.SetProperty(ref _includeCoverPage, value);
        }

        public string CoverSubtitle
        {
            get => _coverSubtitle;
            set => Notifier.SetProperty(ref _coverSubtitle, value);
        }

        public bool IncludeDateOnCover
        {
            get => _includeDateOnCover;
            set => Notifier.SetProperty(ref _includeDateOnCover, value);
        }

        public bool IsSingleFileOutput
        {
            get => _isSingleFileOutput;
            set => Notifier.SetProperty(ref _isSingleFileOutput, value);
        }

        /// <summary>
        /// Get or set if the page number footer should be restarted for each report in the
        /// publishing queue.
        /// </summary>
        public bool NumberPagesPerReport
        {
            get => _numberPagesPerReport;
            set => Notifier.SetProperty(ref _numberPagesPerReport, value);
        }
        
        /// <summary>
        /// Get or set the priority scheme for designation coloring and printing.
        /// </summary>
        public TranscriptReportDesignationOverlapPriority DesignationOverlapPriority
        {
            get => _overlapPriority;
            set => Notifier.SetProperty(ref _overlapPriority, value);
        }

        #endregion
    }
}
