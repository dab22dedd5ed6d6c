namespace OblaRo.Media.Timelines;

/// <summary>
/// One prepared scene on disk.
/// </summary>
/// <remarks>
/// <para>
/// <see cref="Duration"/> is what the composition splices. <see cref="PictureDuration"/>
/// is how long the scene's picture runs.
/// </para>
/// <para>
/// Both are this scene's length in the schedule, never the host document's authored
/// value, so the export's running order agrees with the session it ships.
/// </para>
/// </remarks>
public sealed record RenderedScene(string Path, TimeSpan Duration, TimeSpan PictureDuration);
