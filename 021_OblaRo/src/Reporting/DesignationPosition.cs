/*
 * Where designations sit: top aligned, at the page line, or alternating rows.
 */
namespace OblaRo.Reporting;

public enum DesignationPosition
{
    TopAligned,

    AtPageLine,

    AlternatingRows
}
