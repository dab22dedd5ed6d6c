/*
 * Report element pairing a ruling remark and its column with an objection through RespondedTo.
 */
using OblaRo.Models;

namespace OblaRo.Reporting
{
	public class ObjectionReportRuling : ObjectionReportElement
	{
		// Public properties

		public RulingsColumn Column { get; set; }

		public ObjectionReportObjection RespondedTo { get; set; }

		public Remark Ruling { get; set; }
	}
}
