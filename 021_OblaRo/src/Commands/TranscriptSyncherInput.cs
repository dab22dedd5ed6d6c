namespace OblaRo.Commands;

/// <summary>
/// Specifies a kind of input to the transcript syncher.
/// </summary>
public enum TranscriptSyncherInput
{
    /// <summary>
    /// No preference. Program chooses.
    /// </summary>
    Default,

    /// <summary>
    /// None.
    /// </summary>
    None = Default,

    /// <summary>
    /// Input record parameter.
    /// </summary>
    RecordParameter,
}
