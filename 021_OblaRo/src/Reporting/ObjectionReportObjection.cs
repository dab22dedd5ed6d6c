/*
 * Report element for one objection remark. It links to its objections column and to the
 * designation it targets, and its response and ruling lists start empty.
 */
using OblaRo.Models;
using OblaRo.Collections;
using System.Collections.Generic;

namespace OblaRo.Reporting
{
	public class ObjectionReportObjection : ObjectionReportElement
	{
		// Public properties

		public ObjectionsColumn Column { get; set; }

		public ObjectionReportDesignation ObjectedTo { get; set; }

		public Remark Objection { get; set; }

		public List<ObjectionReportResponse> Responses { get; } = new List<ObjectionReportResponse>();

		public List<ObjectionReportRuling> Rulings { get; } = new List<ObjectionReportRuling>();
	}
}
