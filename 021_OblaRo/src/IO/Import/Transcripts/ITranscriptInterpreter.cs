using OblaRo.Threading;

namespace OblaRo.IO.Import.Transcripts;

/// <summary>
/// Contract for a pluggable strategy that interprets a normalized <see cref="TranscriptSourceDocument"/>
/// into spoken words, and for reporting whether it is a clear and definitive choice over other
/// interpreters. The word segmentation and cue table are identical for every format; what differs is
/// which utterance lines are actual spoken words and which are boilerplate (page headers, repeated
/// captions, pleadings, etc.). Modeling that difference means the reconstruction work is divided
/// into separate textual interpreters for any reason we deem helpful.
/// </summary>
public interface ITranscriptInterpreter
{
    string Name { get; }
    double Prior { get; }
    bool IsDefinitive { get; }

    bool CanInterpret(TranscriptSourceDocument doc, TranscriptDocumentProfile profile);

    /// <summary>
    /// Only Interpret takes an IExecutionStatus. CanInterpret and Interpret both receive a document
    /// and its TranscriptDocumentProfile, and only Interpret produces a TranscriptParseResult.
    /// </summary>
    TranscriptParseResult Interpret(
        TranscriptSourceDocument doc,
        TranscriptDocumentProfile profile,
        IExecutionStatus status);
}
