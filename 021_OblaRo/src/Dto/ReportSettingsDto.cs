/*
 * Groups three report settings objects for XML storage, each wrapped in its own DTO. CopyTo gives
 * each present DTO the destination's matching existing object and passes deepCopy through. A null
 * DTO leaves that report's settings unchanged.
 */
using System.Xml.Serialization;
using OblaRo.Dto;
using OblaRo.Settings;
using OblaRo.Dto.Settings;

namespace OblaRo.Dto;

[XmlType("ReportSettings")]
public class ReportSettingsDto : DataTransferObject<ReportSettings>
{
	public ReportSettingsDto() { }

	public ReportSettingsDto(ReportSettings s)
	{
		DesignationReportSettings = new DesignationReportSettingsDto(s.DesignationReportSettings);
		TranscriptReportSettings  = new TranscriptReportSettingsDto(s.TranscriptReportSettings);
		ObjectionReportSettings   = new ObjectionReportSettingsDto(s.ObjectionReportSettings);
	}

	public override void CopyTo(ReportSettings destination, bool deepCopy = false)
	{
		// Copies into the destination's existing nested objects rather than assigning new ones, so
		// code holding them keeps the same instances.
		DesignationReportSettings?.CopyTo(destination.DesignationReportSettings, deepCopy);
		TranscriptReportSettings?.CopyTo(destination.TranscriptReportSettings, deepCopy);
		ObjectionReportSettings?.CopyTo(destination.ObjectionReportSettings, deepCopy);
	}

	public DesignationReportSettingsDto? DesignationReportSettings { get; set; }
	public TranscriptReportSettingsDto?  TranscriptReportSettings  { get; set; }
	public ObjectionReportSettingsDto?   ObjectionReportSettings   { get; set; }
}
