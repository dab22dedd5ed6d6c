/*
 * Pairs one transcript line with the links on the same page-line, as DesignationReportScene.Create
 * builds them.
 */
using OblaRo.Collections;
using OblaRo.Models;

namespace OblaRo.Reporting {
    public class DesignationReportLine : DesignationReportElement {
        public DesignationReportLine ( TranscriptLine line, IReadOnlyArray<DesignationReportLink> links ) {
            LinkedMedia = links;
            Line = line;
        }

        public IReadOnlyArray<DesignationReportLink> LinkedMedia { get; }

        public TranscriptLine Line { get; }
    }
}
