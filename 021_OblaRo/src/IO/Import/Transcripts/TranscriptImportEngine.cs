namespace OblaRo.IO.Import.Transcripts;

/// <summary>
///     Orchestrates the import pipeline: sanitize, profile, interpret, score, select, repair.
/// </summary>
public class TranscriptImportEngine
{
    private readonly IReadOnlyList<ITranscriptInterpreter> _interpreters;


    /// <summary>
    ///     Initializes a new instance with the default set of interpreters.
    /// </summary>
    public TranscriptImportEngine() : this(CreateDefaultInterpreters())
    {
    }


    /// <summary>
    ///     Initializes a new instance with a specific set of interpreters.
    /// </summary>
    /// <param name="interpreters">The interpreters to run each pass, in any order.</param>
    public TranscriptImportEngine(IReadOnlyList<ITranscriptInterpreter> interpreters)
    {
        // The order matters in two ways. The first definitive interpreter in the list wins, and
        // the earlier one wins a score tie.
        _interpreters = interpreters;
    }


    /// <summary>
    ///     Builds the default interpreter set.
    /// </summary>
    public static IReadOnlyList<ITranscriptInterpreter> CreateDefaultInterpreters() => [
        new JusticePremierTranscriptInterpreter(),
        new WordTableTranscriptInterpreter(),
        new PageLineTranscriptInterpreter(),
        new ReflowTranscriptInterpreter()
    ];


    /// <summary>
    ///     Runs the pipeline over the lines of a source document.
    /// </summary>
    /// <param name="doc">The decoded, flattened document.</param>
    /// <param name="status">The execution status for cancellation and progress reporting.</param>
    /// <returns>The best structure found, and the evidence behind the selection.</returns>
    public TranscriptEngineResult Parse(TranscriptSourceDocument doc, IExecutionStatus status)
    {
        // Sanitize before measuring: a form-feed or a captured timecode must not be counted as text.
        TranscriptCleaner.Clean(doc);

        // The profile is built once and shared by the marker, every interpreter and the repair.
        TranscriptDocumentProfile profile = TranscriptDocumentProfile.Build(doc);

        // Mark the headers and footers that repeat across pages.
        TranscriptHeaderFooterMarker.Mark(doc, profile);

        List<TranscriptParseResult> candidates = [];
        List<string> failures = [];

        TranscriptParseResult? definitive = null;

        foreach (ITranscriptInterpreter interpreter in _interpreters)
        {
            // Cancellation is checked between interpreters, not during one.
            status.ThrowIfCancellationRequested();

            try
            {
                if (!interpreter.CanInterpret(doc, profile))
                {
                    continue;
                }

                TranscriptParseResult result = interpreter.Interpret(doc, profile, status);

                // An empty or null result is skipped without being recorded as a failure.
                if (result == null || result.Lines.Count == 0)
                {
                    continue;
                }

                // Every candidate is scored on the same measure.
                TranscriptParseScorer.Score(result, doc, interpreter.Prior);

                candidates.Add(result);

                if (interpreter.IsDefinitive && definitive == null)
                {
                    definitive = result;
                }
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception ex)
            {
                // One interpreter failing must not sink the import, provided another offers a parse.
                failures.Add($"{interpreter.Name}: {ex.Message}");
            }
        }

        // A definitive result wins even when another candidate scores higher. When nothing was
        // produced, Best is null and the result still carries the failures.
        TranscriptParseResult? best = definitive ?? candidates.OrderByDescending(r => r.Score.Total).FirstOrDefault();

        if (best is not null)
        {
            // A fabricated structure is only validated; otherwise page headers are cleaned and the
            // page structure is repaired toward the detected page size.
            if (best.StructureIsFabricated)
            {
                TranscriptParseRepair.Validate(best);
            }
            else
            {
                TranscriptPageHeaderCleaner.Clean(best);
                TranscriptParseRepair.Apply(best, profile.DetectedLinesPerPage);
            }
        }

        return new TranscriptEngineResult
        {
            Profile = profile,
            Best = best,
            Candidates = candidates,
            InterpreterFailures = failures,
        };
    }
}
