namespace OblaRo.Reporting;

/// <summary>
/// Writes reports as a Excel workbook.
/// </summary>
public interface IMsExcelReportingEngine : IReportingEngine
{
}
