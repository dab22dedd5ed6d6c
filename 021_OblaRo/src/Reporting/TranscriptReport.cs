/*
 * Holds the settings and content of a transcript report: the deposition elements and highlighter
 * summaries to print, plus options for overlap priority, text highlighting, minimum highlight
 * lightness, first-page fill and a color key. Setting ReportType also sets the inherited
 * ReportName.
 */
using System.Collections.Generic;
using OblaRo.Graphics;
using OblaRo.IO;
using OblaRo.Models;
using OblaRo.Settings;
using OblaRo.Collections;

namespace OblaRo.Reporting
{
	public class TranscriptReport : Report
	{
		private TranscriptReportType _reportType;

		public List<TranscriptReportDeposition> Depositions { get; } = new List<TranscriptReportDeposition>();
		public List<ReportHighlighterSummary> Highlighters { get; } = new List<ReportHighlighterSummary>();

		public TranscriptReport(IPaths paths):base(paths)
		{
		}

		public TranscriptReportType ReportType
		{
			get { return _reportType; }
			// Condensed and CondensedVertical share one name, and any other value not listed
			// leaves ReportName as it was.
			set {
				_reportType = value;
				switch(_reportType){
					case TranscriptReportType.Standard:
						ReportName = "Standard Transcript Report";
						break;

					case TranscriptReportType.Condensed:
					case TranscriptReportType.CondensedVertical:
						ReportName = "Condensed Transcript Report";
						break;
				}
			}
		}

		public TranscriptReportDesignationOverlapPriority DesignationOverlapPriority { get; set; }

		public bool HighlightDesignationText { get; set; }

		public float MinHighlightLightness { get; set; }

		public bool IsFirstPageFull { get; set; }

		public bool PrintColorKey { get; set; }
	}
}
