using OblaRo.Collections;
using OblaRo.ViewModels.Designations;

namespace OblaRo.Models;

public class TranscriptSearchMatch
{
    /// <summary>
    /// Convenience overload for a match with a single span on one line.
    /// </summary>
    public TranscriptSearchMatch(RangeI range, ITranscriptLineViewModel line)
        : this(ReadOnlyArray.AsReadOnlyArrayOf<TranscriptSearchMatchSpan>(new TranscriptSearchMatchSpan(range, line)))
    { }

    public TranscriptSearchMatch(IReadOnlyArray<TranscriptSearchMatchSpan> spans)
    {
        Spans = spans;
        // Lines is computed once from the spans, with one entry per line even when several spans
        // hit it. Assigning Spans later does not recompute Lines.
        Lines = Spans
            .Select(s => s.Line)
            .Distinct()
            .ToReadOnly();
    }

    /// <summary>
    /// Multiple spans may occur for the same line and must always
    /// be in reading order (in reverse for RTL languages).
    /// </summary>
    public IReadOnlyArray<TranscriptSearchMatchSpan> Spans { get; set; }

    public IReadOnlyArray<ITranscriptLineViewModel> Lines { get; set; }
}

public class TranscriptSearchMatchSpan
{
    public TranscriptSearchMatchSpan(RangeI range, ITranscriptLineViewModel line)
    {
        Range = range;
        Line = line;
    }

    public ITranscriptLineViewModel Line { get; }

    public RangeI Range { get; }
}
