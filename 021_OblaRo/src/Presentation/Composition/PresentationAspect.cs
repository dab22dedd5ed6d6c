namespace OblaRo.Presentation.Composition;

using OblaRo.Graphics.Composition;
using OblaRo.Spatial;

/// <summary>
/// Policy for the aspect a presentation scene is cropped to before it
/// reaches either host. A missing or invalid declared aspect resolves to the
/// project default (<see cref="Constants.CanvasAspectDefault"/>).
/// </summary>
public static class PresentationAspect
{
	/// <summary>
	/// Resolves the aspect a scene wants set on its presentation hosts.
	/// <paramref name="aspect"/> is whatever the scene declares.
	/// </summary>
	public static Aspect Resolve(Aspect aspect) =>
		aspect.Ratio is > 0f and var ratio && float.IsFinite(ratio)
			? aspect
			: Constants.CanvasAspectDefault;

	/// <summary>
	/// Applies the resolved aspect to the presentation viewport's two hosts,
	/// so either side sees the same canvas.
	/// </summary>
	public static void Apply(Aspect aspect, ICompositionHost viewerHost, ICompositionHost presentationHost)
	{
		// Both hosts get the same resolved value, so an invalid aspect never reaches one host
		// while the other gets the default.
		Aspect resolved = Resolve(aspect);

		viewerHost.Aspect = resolved;
		presentationHost.Aspect = resolved;
	}
}
