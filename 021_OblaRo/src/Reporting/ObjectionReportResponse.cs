/*
 * Report element pairing a response remark and its column with the objection answered.
 */
using OblaRo.Models;

namespace OblaRo.Reporting
{
	public class ObjectionReportResponse : ObjectionReportElement
	{
		// Public properties

		public ResponsesColumn Column { get; set; }

		public ObjectionReportObjection RespondedTo { get; set; }

		public Remark Response { get; set; }
	}
}
