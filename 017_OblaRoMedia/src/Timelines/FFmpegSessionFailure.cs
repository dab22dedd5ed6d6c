/*
 * Enum of the five kinds of session failure a caller can tell apart.
 */
namespace OblaRo.Media.Timelines;

public enum FFmpegSessionFailure {
    Exit,
    Stalled,
    PipeProducer,
    NoOutput,
    Validation,
}
