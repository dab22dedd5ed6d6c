/*
 * Commands aimed at one visual by id; each nested record passes its id up to the base record.
 */
namespace OblaRo.Graphics.Animation;

public abstract record ClockAction(Id<Visual> VisualId) {
    /// <summary>
    /// Omitted arguments default to rate and volume 1, unmuted, and Start true.
    /// </summary>
    public sealed record Play(
        Id<Visual> VisualId,
        float Rate = 1f,
        float Volume = 1f,
        bool Muted = false,
        bool Start = true)
        : ClockAction(VisualId);

    public sealed record Pause(Id<Visual> VisualId)
        : ClockAction(VisualId);
}
