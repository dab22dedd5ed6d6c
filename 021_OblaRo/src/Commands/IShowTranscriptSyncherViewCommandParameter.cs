namespace OblaRo.Commands;

/// <summary>
/// Represents the necessary parameters to show the transcript syncher view.
/// </summary>
public interface IShowTranscriptSyncherViewCommandParameter : IRecordCommandParameter, IHasRecords
{
    /// <summary>
    /// Gets the input mode.
    /// </summary>
    TranscriptSyncherInput InputMode { get; }
}
