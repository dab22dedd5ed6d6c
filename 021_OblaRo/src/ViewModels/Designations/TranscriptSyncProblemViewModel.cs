/*
 * Holds one transcript sync problem for display: its kind, the affected transcript lines, their
 * page-line range and a message. The constructor rejects an empty line list and, when no message
 * is given, derives one from the problem kind; all values stay fixed after construction.
 */
using System;
using System.Collections.Generic;

namespace OblaRo.ViewModels.Designations
{
    /// <summary>
    /// Per-dependency registration gives each resolution its own instance.
    /// </summary>
    [ServiceRegistration(CreationPolicy.PerDependency,
        typeof(ITranscriptSyncProblemViewModel))]
    public class TranscriptSyncProblemViewModel : ViewModelBase, ITranscriptSyncProblemViewModel
    {
        public TranscriptSyncProblemViewModel(TranscriptSyncProblem problem,
            string message, IReadOnlyList<ITranscriptLineViewModel> lines, PageLineRange range,
            IViewModelContext viewModelContext) :
            base(viewModelContext)
        {
            if (lines.Count == 0)
            {
                throw new ArgumentException("At least one line must be specified.", nameof(lines));
            }

            // A null message falls back to the kind's default text, so SegmentOutOfRange yields
            // "Invalid media segment assignment."
            Message = message ?? GetMessage(problem);
            Problem = problem;
            Lines = lines;
            Range = range;
        }

        private static string GetMessage(TranscriptSyncProblem problem)
        {
            // Kinds not listed here map to "Unknown error" rather than throwing.
            return problem switch
            {
                TranscriptSyncProblem.TimecodeOutOfRange => "Invalid timecode.",
                TranscriptSyncProblem.SegmentOutOfRange => "Invalid media segment assignment.",
                _ => "Unknown error",
            };
        }

        public TranscriptSyncProblem Problem { get; }

        public IReadOnlyList<ITranscriptLineViewModel> Lines { get; }

        public PageLineRange Range { get; }

        public string Message { get; }
    }
}
