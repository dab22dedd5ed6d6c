/*
 * Builds the element types of a transcript report. A deposition element copies the deponent name,
 * date, page-line range and lines per page from a deposition's transcript and keeps the prepared
 * lines. Each line element pairs a transcript line with its primary highlighter and a copy of all
 * its highlighters.
 */
using System;
using System.Collections.Generic;
using OblaRo.Graphics;
using OblaRo.Models;
using OblaRo.Collections;

namespace OblaRo.Reporting
{
	public class TranscriptReportElement : ReportElement {

		public TranscriptReportElement() {
		}
	}

	public class TranscriptReportDeposition : TranscriptReportElement {

		/// <summary>
		/// With a null Transcript, Name and Date become null, PageLineRange becomes
		/// PageLineRange.Empty and LinesPerPage becomes 0.
		/// </summary>
		public TranscriptReportDeposition(Deposition deposition, IReadOnlyArray<TranscriptReportLine> lines, int highlighterCount):base() {
			Name = deposition.Transcript?.Deponent;
			Date = deposition.Transcript?.Date;
			Lines = lines;
			PageLineRange = deposition.Transcript?.PageLineRange ?? PageLineRange.Empty;
			LinesPerPage = deposition.Transcript?.LinesPerPage ?? 0;
			HighlighterCount = highlighterCount;
        }

		public int LinesPerPage { get; }
		public PageLineRange PageLineRange { get; }
		public IReadOnlyArray<TranscriptReportLine> Lines { get; }
		public int HighlighterCount { get; }
		public string Name { get; }
		public DateTime? Date { get; }

    }

	public class TranscriptReportLine : TranscriptReportElement {

		public TranscriptReportLine(TranscriptLine line, ReportHighlighterSummary primaryHighlighter, IReadOnlyArray<ReportHighlighterSummary> highlighters) {
			PrimaryHighlighter = primaryHighlighter;
			Line = line;
			// A null or empty array leaves Highlighters null, not empty, so readers must check for
			// null.
			if ( highlighters != null && highlighters.Count > 0 ) {
				Highlighters = new List<ReportHighlighterSummary>(highlighters);
			}
		}

		public List<ReportHighlighterSummary> Highlighters { get; set; }
		public ReportHighlighterSummary PrimaryHighlighter { get; set; }
		public TranscriptLine Line { get; }

	}
}
