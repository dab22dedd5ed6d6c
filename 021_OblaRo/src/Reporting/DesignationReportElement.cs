/*
 * Common base for designation report items; adds nothing to ReportElement.
 */
using OblaRo.Models;
using OblaRo.Collections;

namespace OblaRo.Reporting {
    public class DesignationReportElement : ReportElement {
        public DesignationReportElement () {
        }
    }
}
