/*
 * Common base for objection report elements; it adds nothing to ReportElement.
 */
namespace OblaRo.Reporting
{
	public class ObjectionReportElement : ReportElement
	{
	}
}
