namespace OblaRo.Reporting;

/// <summary>
/// Writes reports as a PDF.
/// </summary>
public interface IPdfReportingEngine : IReportingEngine
{
}
