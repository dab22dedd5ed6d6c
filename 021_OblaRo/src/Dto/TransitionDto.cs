using System;
using System.Xml.Serialization;
using OblaRo.Drawing.Effects;

namespace OblaRo.Dto;

/// <summary>
/// Describes the transitions that can be use for presentation displays.
/// </summary>
/// <seealso cref="Transition" />
/// <seealso cref="TimedTransition" />
/// <seealso cref="SlideTransition" />
/// <seealso cref="WipeTransition" />
[XmlType("Transition")]
public class TransitionDto : CreateableDto<Transition>
{
    /// <summary>
    /// Creates a new <see cref="TransitionDto" />.
    /// </summary>
    /// <remarks>
    /// This overload creates an object suitable for serialization and deserialization.
    /// </remarks>
    public TransitionDto() : base("Transition")
    {
    }

    /// <summary>
    /// Creates a new <see cref="TransitionDto" />.
    /// </summary>
    /// <remarks>
    /// This overload creates an object for local serialization within the program.
    /// </remarks>
    public TransitionDto(Transition s) : base(s, "Transition")
    {
        // Duration is kept as seconds in a double. For example, a TimeSpan of 1.5 s is stored as
        // 1.5, and 250 ms is stored as 0.25.
        if (s is TimedTransition t) DurationInSeconds = Dto.Create(t.Duration.TotalSeconds);

        if (s is WipeTransition w)
        {
            Angle = Dto.Create(w.Angle);
            FadeAmount = Dto.Create(w.FadeAmount);
        }

        // Angle is one field shared by wipe and slide. This check runs after the wipe check, so an
        // object that is both keeps the slide angle.
        if (s is SlideTransition sd) Angle = Dto.Create(sd.Angle);
    }

    /// <see cref="DataTransferObject{IDataObject}.CopyTo(T, bool)" />
    public override void CopyTo(Transition destination, bool deepCopy = false)
    {
        if (destination is TimedTransition t)
        {
            // TimeSpan.FromSeconds throws for a stored value that is NaN or beyond TimeSpan's
            // range; such a value is not skipped.
            if (DurationInSeconds.TryGetValue(out var durationInSeconds))
                t.Duration = TimeSpan.FromSeconds(durationInSeconds);
        }

        if (destination is WipeTransition w)
        {
            if (Angle.TryGetValue(out var angle))
                w.Angle = angle;

            if (FadeAmount.TryGetValue(out var fade))
                w.FadeAmount = fade;
        }

        // The same stored Angle goes to both wipe and slide destinations.
        if (destination is SlideTransition sd)
        {
            if (Angle.TryGetValue(out var angle))
                sd.Angle = angle;
        }
    }

    /// <summary>
    /// Gets or sets the duration for timed transitions.
    /// </summary>
    public ValueDto<double> DurationInSeconds { get; set; }

    /// <summary>
    /// Gets or sets the angle, in degrees, for wipe and slide transitions.
    /// </summary>
    public ValueDto<float> Angle { get; set; }

    /// <summary>
    /// Gets or sets the fade amount for wipe transitions.
    /// </summary>
    public ValueDto<float> FadeAmount { get; set; }
}
