/*
 * Deposition element for one indexed group. It holds a page-line range and lists of objection and
 * designation elements, both created empty.
 */
using OblaRo.Models;
using OblaRo.Collections;
using System;
using System.Collections.Generic;

namespace OblaRo.Reporting
{
	public class ObjectionReportDesignations : ObjectionReportDeposition
	{
		// Public properties

		public int Index { get; set; }

		public PageLineRange PageLineRange { get; set; }

		public List<ObjectionReportObjection> Objections { get; } = new List<ObjectionReportObjection>();

		public List<ObjectionReportDesignation> Designations { get; } = new List<ObjectionReportDesignation>();
	}
}
