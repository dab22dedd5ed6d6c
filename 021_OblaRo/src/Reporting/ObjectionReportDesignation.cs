/*
 * Transcript text element that also records its scene, designation and highlighter.
 */
using OblaRo.Models;

namespace OblaRo.Reporting
{
	public class ObjectionReportDesignation : ObjectionReportTranscriptText
	{
		// Public properties

		public ISceneRecord Scene { get; set; }

		public Designation Designation { get; set; }

		public Highlighter Highlighter { get; set; }
	}
}
