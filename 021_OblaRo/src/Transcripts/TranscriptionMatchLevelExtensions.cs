namespace OblaRo.Transcripts;

public static class TranscriptionMatchLevelExtensions
{
    /// <summary>
    /// Two-character code: T for the transcript, A for the audio, and a dash where absent. "--"
    /// covers every other value.
    /// </summary>
    public static string GetCode(this TranscriptionMatchLevel matchLevel) =>
        matchLevel switch
        {
            TranscriptionMatchLevel.FoundInTranscriptOnly => "T-", // found in transcript only
            TranscriptionMatchLevel.FoundInAudioOnly => "-A", // found in audio only
            TranscriptionMatchLevel.FoundInTranscriptAndAudio => "TA", // found in both
            _ => "--", // not found in either
        };
}
