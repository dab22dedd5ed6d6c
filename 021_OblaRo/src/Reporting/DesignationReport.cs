/*
 * Holds the data for a designation list report. It has lists of scenes, depositions, highlighter
 * summaries and linked media, which callers fill after construction. It also has print options and
 * the script being reported. Each list is created once and only has a getter, so callers add to it
 * instead of replacing it.
 */
using OblaRo.Models;

namespace OblaRo.Reporting {
    public class DesignationReport : Report {
        public System.Collections.Generic.List<DesignationReportScene> Scenes { get; } = new System.Collections.Generic.List<DesignationReportScene> ();

        public System.Collections.Generic.List<DesignationReportDeposition> Depositions { get; } = new System.Collections.Generic.List<DesignationReportDeposition> ();

        public System.Collections.Generic.List<ReportHighlighterSummary> Highlighters { get; } = new System.Collections.Generic.List<ReportHighlighterSummary> ();

        public System.Collections.Generic.List<IL1Media> LinkedMedia { get; } = new System.Collections.Generic.List<IL1Media> ();

        public DesignationReport ( OblaRo.IO.IPaths paths ) : base ( paths ) {
            ReportName = "Designation List Report";
        }

        public string PageHeader {
            get; set;
        }
        public bool ShowEditedLineLabels {
            get; set;
        }

        public bool ShowOnlyPageLines {
            get; set;
        }

        public bool PrintColorKey {
            get; set;
        }

        /// <summary>
        /// This is not set by the constructor, so it stays null until a caller assigns it.
        /// </summary>
        public IScriptRecord Script { get; set; }
    }
}
