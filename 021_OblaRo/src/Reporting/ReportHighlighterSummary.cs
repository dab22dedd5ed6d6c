using OblaRo.Drawing;
using OblaRo.Models;
using System;

namespace OblaRo.Reporting
{
	/// <summary>
	/// Represents duration of designations for one highlighter used in a report.
	/// </summary>
	public class ReportHighlighterSummary : ReportHighlighter
	{
		// Public constructors

		public ReportHighlighterSummary(Highlighter highlighter, TimeSpan duration, int index)
			: base(highlighter, index)
		{
			// Duration is fixed at construction, and Id, Name, Color and Index come from the base.
			Duration = duration;
		}
		
		// Public properties

		public TimeSpan Duration { get; }
	}
}
