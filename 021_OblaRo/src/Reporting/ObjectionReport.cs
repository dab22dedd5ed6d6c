/*
 * Holds the data for an objection report. It has column, deposition and highlighter summary lists
 * that callers fill after construction. It also has the page header, the designation arrangement
 * and the script being reported.
 */
using System.Collections.Generic;
using OblaRo.IO;
using OblaRo.Models;

namespace OblaRo.Reporting {
    public class ObjectionReport : Report {
        public List<ObjectionReportColumn> Columns { get; } = new List<ObjectionReportColumn> ();

        public List<ObjectionReportDeposition> Elements { get; } = new List<ObjectionReportDeposition> ();

        public List<ReportHighlighterSummary> Highlighters { get; } = new List<ReportHighlighterSummary> ();

        public ObjectionReport ( IPaths paths ) : base ( paths ) {
            ReportName = "Objection Report";
        }

        public string PageHeader {
            get; set;
        }

        public DesignationArrangement DesignationArrangement { get; set; }

        public IScriptRecord Script { get; set; }
    }
}
