using OblaRo.Graphics.Composition;
using OblaRo.Graphics.Media;

namespace OblaRo.Graphics.Interaction;

/// <summary>
/// Routes playback commands to a host's clocks: the controlled media item's clock, and with it the
/// session clocks when it drives them.
/// </summary>
public interface IPlaybackController
{
    void ProcessMessages(IReadOnlyList<HostMessage> messages);

    /// <summary>The media item playback commands control; null controls the cue driver.</summary>
    SemanticKey? ControlledMediaKey { get; }

    void SetControlledMedia(SemanticKey? mediaKey);

    void Play(float? rate = null);

    void Pause();

    void PlayMedia(SemanticKey mediaKey, float? rate = null);

    void PauseMedia(SemanticKey mediaKey);

    void SeekMedia(SemanticKey mediaKey, TimeSpan position);

    void Seek(TimeSpan position, SeekPrecision precision = SeekPrecision.Exact);

    /// <summary>Zero pauses, a negative rate shuttles backward.</summary>
    void SetRate(float rate);

    /// <summary>Takes the pending play command, at most once per command.</summary>
    bool ConsumePlayCommand();

    /// <summary>Steps a backward shuttle; false when none is active.</summary>
    bool AdvanceShuttle();

    bool IsShuttling { get; }

    PlaybackStatus PlaybackStatus { get; }

    float Volume { get; set; }

    bool IsMuted { get; set; }

    void SetMediaAudio(SemanticKey key, float volume, bool muted);

    (float Volume, bool Muted) GetMediaAudio(SemanticKey key);

    bool RestartAtEndOnPlay { get; set; }

    bool RangeEndStopEnabled { get; set; }

    bool ClipRangesEnabled { get; set; }

    TimeSpan ShuttleSeekInterval { get; set; }

    /// <summary>Asked before playback starts; false absorbs the start.</summary>
    Func<bool>? CanStartPlayback { get; set; }

    /// <summary>Whether media with a latched fault may still be started.</summary>
    bool PlaysFaultedMedia { get; set; }
}
