namespace OblaRo.Dto.Drawing;

using System.Xml.Serialization;
using Transition = OblaRo.Drawing.Effects.Transition;

/// <summary>
/// A data transfer object in support of a <see cref="Transition" />
/// </summary>
[XmlType("Transition")]
public class TransitionDto : CreateableDto<Transition>
{
	/// <summary>
	/// Initializes a new instance of the <see cref="TransitionDto"/> class.
	/// </summary>
	public TransitionDto() : base("Transition")
	{ }

	/// <summary>
	/// Initializes a new instance of the <see cref="TransitionDto"/> class.
	/// </summary>
	/// <param name="source">
	/// the source transition
	/// </param>
	public TransitionDto(Transition source) : base(source, "Transition")
	{
		if (source is OblaRo.Drawing.Effects.TimedTransition timedTransition)
		{
			// Duration is stored as fractional seconds. For example, 1.5 s becomes 1.5 and is
			// restored with TimeSpan.FromSeconds.
			this.DurationInSeconds = Dto.Create(timedTransition.Duration.TotalSeconds);
		}

		if (source is OblaRo.Drawing.Effects.WipeTransition wipeTransition)
		{
			this.Angle = Dto.Create(wipeTransition.Angle);
			this.FadeAmount = Dto.Create(wipeTransition.FadeAmount);
		}

		// Wipe and slide both write to the same Angle field, so whichever branch matches last sets
		// it.
		if (source is OblaRo.Drawing.Effects.SlideTransition slideTransition)
		{
			this.Angle = Dto.Create(slideTransition.Angle);
		}
	}

	/// <inheritdoc />
	public override void CopyTo(Transition destination, Boolean deepCopy = false)
	{
		if (destination is OblaRo.Drawing.Effects.TimedTransition timedTransition && this.DurationInSeconds.TryGetValue(out var duration))
		{
			timedTransition.Duration = TimeSpan.FromSeconds(duration);
		}

		if (destination is OblaRo.Drawing.Effects.WipeTransition wipeTransition)
		{
			if (this.Angle.TryGetValue(out var angle))
			{
				wipeTransition.Angle = angle;
			}

			if (this.FadeAmount.TryGetValue(out var fadeAmount))
			{
				wipeTransition.FadeAmount = fadeAmount;
			}
		}

		// The slide angle is read from the shared Angle field that the wipe branch also uses.
		if (destination is OblaRo.Drawing.Effects.SlideTransition slideTransition)
		{
			if (this.Angle.TryGetValue(out var angle))
			{
				slideTransition.Angle = angle;
			}
		}
	}

	/// <summary>
	/// Gets or sets the duration in seconds
	/// </summary>
	public ValueDto<Double>? DurationInSeconds { get; set; }

	/// <summary>
	/// Gets or sets the angle
	/// </summary>
	public ValueDto<Single>? Angle { get; set; }

	/// <summary>
	/// Gets or sets the fade amount
	/// </summary>
	public ValueDto<Single>? FadeAmount { get; set; }
}
