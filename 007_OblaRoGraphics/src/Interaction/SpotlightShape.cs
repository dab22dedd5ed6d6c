namespace OblaRo.Graphics.Interaction;

/// <summary>Shape of a spotlight cut-out over the keyed underlay.</summary>
public enum SpotlightShape
{
	/// <summary>Ordinary circular window.</summary>
	Round,
	/// <summary>Rectangular window with the same core-and-falloff model.</summary>
	Square,
	/// <summary>
	/// Thin lateral band spanning the full collar-union width.  Band half-height is derived
	/// from the active Intensity level; InnerSize and OuterSize are ignored for this shape.
	/// </summary>
	CrossBeam,
}
