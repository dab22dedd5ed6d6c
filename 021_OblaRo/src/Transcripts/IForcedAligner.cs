using OblaRo.Threading;
using OblaRo.Transcripts.Gentle;

namespace OblaRo.Transcripts;

public interface IForcedAligner
{
    /// <summary>
    /// Performs an audio alignment with the provided transcript and the <paramref name="syncSource"/>
    /// </summary>
    Task<Transcription> Align(TranscriptionSource syncSource, ILineSink log, IExecutionStatus status, ISyncCheckpointStore? checkpoints = null);
    /// <summary>
    /// Overload with an optional transcriptTimeRange; checkpoints defaults to null in both
    /// overloads.
    /// </summary>
    Task<Transcription> Align(TranscriptionSource syncSource, TimeRange? transcriptTimeRange, ILineSink log, IExecutionStatus status, ISyncCheckpointStore? checkpoints = null);
}
