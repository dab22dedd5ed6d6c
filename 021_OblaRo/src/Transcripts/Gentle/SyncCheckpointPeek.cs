namespace OblaRo.Transcripts.Gentle;

/// <summary>
/// What's recorded in a sync checkpoint file's header — the inputs fingerprint that decides whether the
/// file's chunks may be reused (<see cref="Fingerprint"/>), the render-input knobs a resume may differ on
/// (<see cref="AlignerSettings"/>) and, once the run has been paused, the paused-at telemetry
/// (<see cref="PausedPercentComplete"/>, <see cref="PausedMachineName"/>, <see cref="PausedOnUtc"/>).
/// </summary>
public sealed class SyncCheckpointPeek
{
    public string Fingerprint { get; init; }
    public string AlignerSettings { get; init; }
    /// <summary>
    /// These stay null until the run is paused, so a non-null value marks a paused file.
    /// </summary>
    public float? PausedPercentComplete { get; init; }
    public string? PausedMachineName { get; init; }
    public DateTime? PausedOnUtc { get; init; }
}
