using System.Linq;
using System.Text;

namespace OblaRo.IO.Import.Transcripts;

/// <summary>
/// Everything the engine learned about a source document: the profile, every scored candidate
/// and the winner.
/// </summary>
public class TranscriptEngineResult
{
    public required TranscriptDocumentProfile Profile { get; init; }

    public IReadOnlyList<TranscriptParseResult> Candidates { get; init; } = Array.Empty<TranscriptParseResult>();

    public TranscriptParseResult? Best { get; init; }

    public IReadOnlyList<string> InterpreterFailures { get; init; } = Array.Empty<string>();

    /// <summary>
    /// The report lists the profile, then every candidate from highest total score down with its
    /// diagnostics indented below it, then each interpreter failure.
    /// </summary>
    public string BuildReport()
    {
        var sb = new StringBuilder();
        sb.AppendLine($"Profile: {Profile.TextLineCount} text lines, {Profile.PageBreakCount} page breaks, " +
            $"numbered {Profile.NumberedFraction:P0}, page:line {Profile.PageLinePrefixFraction:P0}, " +
            $"timecodes {Profile.TimecodeCount}, " +
            $"cycle {Profile.DetectedLinesPerPage} (confidence {Profile.CycleConfidence:P0}).");

        // Rank candidates by score. The winner and every loser, with the winner marked.
        foreach (var candidate in Candidates.OrderByDescending(c => c.Score.Total))
        {
            // The winner is found by identity, so only the very instance held in Best is marked,
            // and nothing is marked when Best is null.
            var winner = ReferenceEquals(candidate, Best) ? " <== selected" : string.Empty;
            sb.AppendLine($"  {candidate.InterpreterName}: {candidate.Lines.Count} lines, {candidate.Score}{winner}");
            foreach (var d in candidate.Diagnostics)
            {
                sb.AppendLine($"    - {d}");
            }
        }

        foreach (var f in InterpreterFailures)
        {
            // Failures come after all candidates, whatever their scores.
            sb.AppendLine($"  FAILED {f}");
        }

        return sb.ToString();
    }
}
