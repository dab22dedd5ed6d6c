/*
 * Three read-only path strings; implementers decide where each one points.
 */
namespace OblaRo.Transcripts.Gentle;

public interface IKaldiResources
{
    string NnetGpuPath { get; }
    string WorkerPath { get; }
    string MkgraphPath { get; }
}
