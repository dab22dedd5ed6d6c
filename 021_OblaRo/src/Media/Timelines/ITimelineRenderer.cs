using OblaRo.Threading;

namespace OblaRo.Media.Timelines;

/// <summary>
/// Renders timelines into media files.
/// </summary>
public interface ITimelineRenderer
{
    /// <summary>
    /// Renders <paramref name="timeline"/> to <paramref name="outputPath"/> in
    /// <paramref name="profile"/>; answers with the duration of the file written.
    /// </summary>
    Task<TimeSpan> Render(Timeline timeline, EncodingProfile profile, string outputPath,
        IExecutionStatus status, IPipeSourceProvider? pipeSources = null);

    /// <summary>Joins rendered pieces, in order, into one file.</summary>
    Task Concatenate(IReadOnlyList<RenderedScene> scenes, EncodingProfile profile, string outputPath,
        IExecutionStatus status, TimeSpan? expectedDuration = null);

    /// <summary>Writes the last frame of a video, cropped to the stage, as an image.</summary>
    Task ExtractLastFrame(string videoPath, string outputPath, IExecutionStatus status, ExportStage stage);
}
