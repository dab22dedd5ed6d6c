/*
 * Holds the options for designation reports: report type, cover page contents, color key,
 * single-file output, per-report page numbering, links, edited-line labels and page-line display.
 * Each property stores its value in a private backing field through Notifier.SetProperty.
 * SetDefaults runs the base defaults first and then assigns every option declared here. The
 * ReportSettings overload of CopyTo forwards to the typed overload, which copies the inherited
 * values before each own option. A new option must be added to its backing field, SetDefaults and
 * the typed CopyTo, or it will not be reset or copied.
 */
using OblaRo.IO;
using OblaRo.Models;

namespace OblaRo.Settings;

/// <summary>
/// Settings for a designation report.
/// </summary>
public class DesignationReportSettings
    : ReportTypeSettings<DesignationReportSettings>
{
    private bool _printColorKey;
    private DesignationReportType _reportType;
    private bool _includeCoverPage;
    private string? _coverSubtitle;
    private bool _includeDateOnCover;
    private bool _isSingleFileOutput;
    private bool _numberPagesPerReport;
    private bool _includeLinks;
    private bool _showEditedLineLabels;
    private bool _showOnlyPageLines;

    public override void SetDefaults()
    {
        // Calling the base first lets the assignments below override its values for ShowInViewer,
        // ShowInFilesystem and FilenameFormat.
        base.SetDefaults();
        ReportType = DesignationReportType.Standard;
        PrintColorKey = false;
        ShowInViewer = true;
        ShowInFilesystem = false;
        IncludeCoverPage = true;
        // Null means no cover subtitle; it is the only nullable option here.
        CoverSubtitle = null;
        IncludeDateOnCover = false;
        IsSingleFileOutput = false;
        NumberPagesPerReport = false;
        FilenameFormat = FilenameFormat.IdName;
        IncludeLinks = true;
        ShowEditedLineLabels = false;
        ShowOnlyPageLines = false;
    }

    public override void CopyTo(
        ReportSettings destination,
        bool deepCopy = false)
    {
        // Only the destination's DesignationReportSettings slot is written; its other report
        // settings are left untouched.
        CopyTo(destination.DesignationReportSettings, deepCopy);
    }

    public override void CopyTo(
        DesignationReportSettings destination,
        bool deepCopy = false)
    {
        // Every option copied below is a value type or a string, so deepCopy only affects what the
        // base copies.
        base.CopyTo(destination, deepCopy);
        destination.PrintColorKey = PrintColorKey;
        destination.ReportType = ReportType;
        destination.IncludeCoverPage = IncludeCoverPage;
        destination.CoverSubtitle = CoverSubtitle;
        destination.IncludeDateOnCover = IncludeDateOnCover;
        destination.IsSingleFileOutput = IsSingleFileOutput;
        destination.NumberPagesPerReport = NumberPagesPerReport;
        destination.IncludeLinks = IncludeLinks;
        destination.ShowEditedLineLabels = ShowEditedLineLabels;
        destination.ShowOnlyPageLines = ShowOnlyPageLines;
    }

    /// <summary>
    /// This is true by default, so new reports get a cover page unless the user turns it off.
    /// </summary>
    public bool IncludeCoverPage
    {
        get => _includeCoverPage;
        set => Notifier.SetProperty(ref _includeCoverPage, value);
    }

    public string? CoverSubtitle
    {
        get => _coverSubtitle;
        set => Notifier.SetProperty(ref _coverSubtitle, value);
    }

    public bool IncludeDateOnCover
    {
        get => _includeDateOnCover;
        set => Notifier.SetProperty(ref _includeDateOnCover, value);
    }

    public bool PrintColorKey
    {
        get => _printColorKey;
        set => Notifier.SetProperty(ref _printColorKey, value);
    }

    public DesignationReportType ReportType
    {
        get => _reportType;
        set => Notifier.SetProperty(ref _reportType, value);
    }

    /// <summary>
    /// This is <see langword="true" /> to to continuously send output
    /// to a single transcript (i.e. option to not insert page breaks
    /// between reports), or <see langword="false" /> to insert page
    /// breaks between each report.
    /// </summary>
    public bool IsSingleFileOutput
    {
        get => _isSingleFileOutput;
        set => Notifier.SetProperty(ref _isSingleFileOutput, value);
    }

    /// <summary>
    /// This is <see langword="true" /> to number each report separately,
    /// or <see langword="false" /> for continuous page numbering across
    /// multiple reports.
    /// </summary>
    public bool NumberPagesPerReport
    {
        get => _numberPagesPerReport;
        set => Notifier.SetProperty(ref _numberPagesPerReport, value);
    }

    /// <summary>
    /// This is true by default, and it is copied along with the other options by the typed CopyTo.
    /// </summary>
    public bool IncludeLinks
    {
        get => _includeLinks;
        set => Notifier.SetProperty(ref _includeLinks, value);
    }

    /// <summary>
    /// This is false by default, and SetDefaults resets it along with the other options.
    /// </summary>
    public bool ShowEditedLineLabels
    {
        get => _showEditedLineLabels;
        set => Notifier.SetProperty(ref _showEditedLineLabels, value);
    }

    /// <summary>
    /// Default value for
    /// <see cref="AutoPageStamp.ShowOnlyPageLines"/>.
    /// </summary>
    public bool ShowOnlyPageLines
    {
        // Like every option here, this setter passes the backing field by reference to
        // Notifier.SetProperty.
        get => _showOnlyPageLines;
        set => Notifier.SetProperty(ref _showOnlyPageLines, value);
    }
}
