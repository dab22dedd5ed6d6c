/*
 * Highlighter groupings: Defendant is zero, Plaintiff one, and Overlap two.
 */
namespace OblaRo.Models;

public enum HighlighterGroup
{
    Defendant=0,
    Plaintiff,
    Overlap,
}
