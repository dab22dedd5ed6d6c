/*
 * Deposition element carrying a list of transcript lines, created empty for callers to fill.
 */
using OblaRo.Collections;
using OblaRo.Models;
using System.Collections.Generic;

namespace OblaRo.Reporting
{
	public class ObjectionReportTranscriptText : ObjectionReportDeposition
	{
		// Public properties

		public List<TranscriptLine> Lines { get; } = new List<TranscriptLine>();
	}
}
