/*
 * Ways designations are arranged: stacked, stacked with offset, or transcript.
 */
namespace OblaRo.Reporting;

public enum DesignationArrangement
{
    Stacked,

    StackedOffset,

    Transcript
}
