namespace OblaRo.Reporting;

/// <summary>
/// Writes reports as a Word document.
/// </summary>
public interface IMsWordReportingEngine : IReportingEngine
{
}
