namespace OblaRo.Graphics.Animation;

/// <summary>
/// How a track event's patch is eased in over time.
/// </summary>
public sealed record Transition
{
    public Transition(TimeSpan duration, Easing easing = Easing.Linear, TransitionKind kind = TransitionKind.ToPatch)
    {
        Duration = duration;
        Easing = easing;
        Kind = kind;
    }

    public TimeSpan Duration { get; init; }

    public Easing Easing { get; init; }

    public TransitionKind Kind { get; init; }
}
