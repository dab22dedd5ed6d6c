using OblaRo.Collections;
using OblaRo.Data;
using OblaRo.IO;

namespace OblaRo.Settings;

/// <summary>
/// Settings for a combined report.
/// </summary>
public class CombinedReportSettings
    : ReportTypeSettings<CombinedReportSettings>
{
    private bool _numberPagesPerReport;
    private bool _isSingleFileOutput;

    /// <summary>
    /// A combined report starts with no member reports.
    /// </summary>
    public override void SetDefaults()
    {
        Reports.Clear();
        NumberPagesPerReport = false;
        ShowInViewer = true;
        ShowInFilesystem = false;
        FilenameFormat = FilenameFormat.IdName;
        IsSingleFileOutput = false;
    }

    /// <summary>
    /// This is <see langword="true" /> to number each report separately,
    /// or <see langword="false" /> for continuous page numbering across
    /// multiple combined reports.
    /// </summary>
    public bool NumberPagesPerReport
    {
        get => _numberPagesPerReport;
        set => Notifier.SetProperty(ref _numberPagesPerReport, value);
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

    public IndexedList<ReportTypeSettings> Reports { get; } = [];

    /// <summary>
    /// Copies each member report onto the matching single slot of the destination. Types other than
    /// transcript and designation are skipped. If two members share a type, the later one
    /// overwrites the earlier. This report's own flags are not copied here.
    /// </summary>
    public override void CopyTo(
        ReportSettings destination,
        bool deepCopy = false)
    {
        foreach (ReportTypeSettings r in Reports)
        {
            if (r is TranscriptReportSettings)
            {
                r.CopyTo(destination.TranscriptReportSettings, deepCopy);
            }
            else if (r is DesignationReportSettings)
            {
                r.CopyTo(destination.DesignationReportSettings, deepCopy);
            }
        }
    }

    /// <summary>
    /// Without deepCopy, the destination holds the same report instances, so later edits through
    /// either object affect both.
    /// </summary>
    public override void CopyTo(
        CombinedReportSettings destination,
        bool deepCopy = false)
    {
        base.CopyTo(destination, deepCopy);
        destination.NumberPagesPerReport = NumberPagesPerReport;
        destination.IsSingleFileOutput = IsSingleFileOutput;
        // Replaces the destination's report list entirely rather than appending to it.
        destination.Reports.SetItems(deepCopy
            ? Reports.ReadOnly.SelectClonesToReadOnly()
            : Reports.ReadOnly);
    }
}
