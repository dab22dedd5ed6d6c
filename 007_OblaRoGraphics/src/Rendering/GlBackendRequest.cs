namespace OblaRo.Graphics.Rendering;

/// <summary>The user's configured GL backend selection for this host.</summary>
/// <remarks>
/// Distinct from <see cref="GlBackend"/>, which is the resolved implementation.
/// <c>Automatic</c> means "pick the best backend offered";
/// the others demand a specific implementation, falling back if it is unavailable.
/// </remarks>
public enum GlBackendRequest
{
	/// <summary>Pick the best backend offered (hardware-accelerated ANGLE first).</summary>
	Automatic,
	/// <summary>Require desktop OpenGL; fall back if it is unavailable.</summary>
	Native,
	/// <summary>Require ANGLE; fall back if ANGLE or its DLLs are unavailable.</summary>
	Angle,
	/// <summary>Require ANGLE's software WARP rasterizer.</summary>
	AngleWarp,
}
