/*
 * Describes one transcript sync problem for display, with its kind, the affected lines, their
 * page-line range and a message, all read-only.
 */
using OblaRo.Collections;
using OblaRo.Models;

namespace OblaRo.ViewModels.Designations;

public interface ITranscriptSyncProblemViewModel : IViewModel
{
    TranscriptSyncProblem Problem { get; }

    IReadOnlyList<ITranscriptLineViewModel> Lines { get; }

    PageLineRange Range { get; }

    string Message { get; }
}

public enum TranscriptSyncProblem
{
    Unknown,

    TimecodeOutOfRange,

    SegmentOutOfRange,
}
