namespace OblaRo.Media;

/// <summary>
/// A model's alpha behaviour.
/// </summary>
public enum ModelAlphaMode {

	/// <summary>
	/// Opaque, ignoring alpha channel.
	/// </summary>
	Opaque,

	/// <summary>
	/// Mask (When alpha less-than cutoff value). 
	/// </summary>
	Mask,

	/// <summary>
	/// Blend, alpha->color->background.
	/// </summary>
	Blend
}
