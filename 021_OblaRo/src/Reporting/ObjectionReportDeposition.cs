/*
 * Report element that ties a designations column to a deposition, its segments and a vertical
 * range.
 */
using OblaRo.Models;
using OblaRo.Collections;

namespace OblaRo.Reporting
{
	public class ObjectionReportDeposition : ObjectionReportElement
	{
		// Public properties

		public DesignationsColumn Column { get; set; }

		public RangeI VerticalRange { get; set; }

		public Deposition Deposition { get; set; }

		public IReadOnlyArray<DepositionSegment> Segments { get; set; }
	}
}
