/*
 * Contract for writing a scene's transcript lines within a time range to an output path. It runs
 * asynchronously and reports progress through the given execution status.
 */
using OblaRo.Models;
using OblaRo.Settings;
using OblaRo.Threading;
using OblaRo.Transcripts;

namespace OblaRo.Services
{
    public interface ITranscriptLineRenderer
    {
        Task Write(ISceneRecord designationScene,
            TimeRange range,
            string outputPath,
            float width,
            float maxTextX,
            float resolutionScale,
            ScrollingTextSettings settings,
            IExecutionStatus status);
    }
}
