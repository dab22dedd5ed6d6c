/*
 * Captures a deposition's transcript details for the report: deponent name, date and page-line
 * range, read once at construction.
 */
using System;
using System.Linq.Expressions;
using OblaRo.Models;

namespace OblaRo.Reporting {
    public class DesignationReportDeposition : DesignationReportElement {       
        public DesignationReportDeposition ( Deposition deposition ) {
            // If Transcript is null, Name and Date stay null and the range is Empty, so
            // construction does not fail.
            Name = deposition.Transcript?.Deponent;
            Date = deposition.Transcript?.Date;
            PageLineRange = deposition.Transcript?.PageLineRange ?? OblaRo.PageLineRange.Empty;
        }

        public PageLineRange PageLineRange { get; }

        public string Name { get; }

        public DateTime? Date { get; }

    }
}
