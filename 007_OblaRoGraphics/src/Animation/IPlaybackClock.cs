namespace OblaRo.Graphics.Animation;

/// <summary>
/// A position in time that can run, stop and jump.
/// </summary>
public interface IPlaybackClock
{
    SemanticKey Key { get; }
    ClockKind Kind { get; }
    TimeSpan Position { get; }
    TimeSpan? Duration { get; }
    double Rate { get; set; }
    bool IsRunning { get; }
    void Play();
    void Pause();
    void Seek(TimeSpan position);
}
