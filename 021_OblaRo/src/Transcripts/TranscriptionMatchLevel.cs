/*
 * Records where an item was found; None is value 0 and the default.
 */
namespace OblaRo.Transcripts;

public enum TranscriptionMatchLevel
{
    None,
    FoundInTranscriptOnly,
    FoundInAudioOnly,
    FoundInTranscriptAndAudio
}
