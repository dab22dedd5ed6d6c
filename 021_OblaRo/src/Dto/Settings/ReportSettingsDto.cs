/*
 * Maps report settings to XML as three nested DTOs, one per report kind, and restores each into
 * the matching sub-object of a ReportSettings. CopyTo forwards deepCopy to each nested copy and
 * skips any nested DTO left null after deserialization.
 */
#nullable enable

using System.Xml.Serialization;
using OblaRo.Settings;

namespace OblaRo.Dto.Settings;

[XmlType(TypeName = "ReportSettings")]
public class ReportSettingsDto : DataTransferObject<ReportSettings>
{
    public ReportSettingsDto()
    {
    }

    public ReportSettingsDto(ReportSettings s)
    {
        DesignationReportSettings = new(s.DesignationReportSettings);
        TranscriptReportSettings = new(s.TranscriptReportSettings);
        ObjectionReportSettings = new(s.ObjectionReportSettings);
    }


    /// <summary>
    /// deepCopy is passed straight through, and this method does no copying of its own.
    /// </summary>
    public override void CopyTo(ReportSettings destination, bool deepCopy = false)
    {
        DesignationReportSettings?.CopyTo(destination.DesignationReportSettings, deepCopy);
        TranscriptReportSettings?.CopyTo(destination.TranscriptReportSettings, deepCopy);
        ObjectionReportSettings?.CopyTo(destination.ObjectionReportSettings, deepCopy);
    }


    public DesignationReportSettingsDto? DesignationReportSettings { get; set; }

    public TranscriptReportSettingsDto? TranscriptReportSettings { get; set; }

    public ObjectionReportSettingsDto? ObjectionReportSettings { get; set; }
}
