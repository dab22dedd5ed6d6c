/*
 * Subtype of the deposition element that adds no members.
 */
using OblaRo.Models;

namespace OblaRo.Reporting
{
	public class ObjectionReportDepositionHeader : ObjectionReportDeposition
	{
	}
}
