using OblaRo.Spatial;

namespace OblaRo.Presentation.Composition;

/// <summary>
///     Per-host renderer output-size policy.
/// </summary>
/// <remarks>
///     Each method states its own rounding rule. Calling one in place of another changes the height a host
///     selects, and therefore the pixel dimensions that drive which output variant is rendered.
/// </remarks>
public static class HostOutputHeight {
	public const int EngineDefault = 1080;

	/// <summary>
	/// Height in whole lines of the largest rectangle of this aspect that fits the bounds; 0 when
	/// either input is empty.
	/// </summary>
	public static int FitLines( Size pixelBounds, Aspect aspect ) {
		if ( pixelBounds.IsEmpty || aspect.IsEmpty )
			return 0;

		var result = new Extent( aspect.Ratio, 1 ).FitWithinBounds( new Extent( pixelBounds ), true );

		return (int) Math.Round( result.Height );
	}

	/// <summary>
	/// Both limits are raised to at least 1, and the upper limit to at least the lower, so an
	/// inverted or zero range cannot make Math.Clamp throw.
	/// </summary>
	public static int Clamp( int lines, int minVerticalResolution, int maxVerticalResolution ) =>
		Math.Clamp( lines,
		            Math.Max( 1, minVerticalResolution ),
		            Math.Max( Math.Max( 1, minVerticalResolution ), maxVerticalResolution ) );

	/// <summary>
	/// Returns 0 when nothing fits; otherwise scales, snaps to a ladder rung, then clamps.
	/// </summary>
	public static int ForViewer( Size          pixelBounds,
	                             Aspect        aspect,
	                             float         resolutionScale,
	                             Tolerance     changeThreshold,
	                             int           minVerticalResolution,
	                             int           maxVerticalResolution ) {
		var lines = FitLines( pixelBounds, aspect );
		if ( lines <= 0 )
			return 0;

		// The scale is floored at 0.1, so a zero or negative scale still gives a positive height,
		// e.g. 1000 lines at scale 0 becomes 100.
		lines = (int) Math.Round( lines * Math.Max( resolutionScale, 0.1f ) );

		var renderLines = ResolutionLadder.NearestLines( lines, changeThreshold, minVerticalResolution, maxVerticalResolution );

		return Clamp( renderLines, minVerticalResolution, maxVerticalResolution );
	}

	/// <summary>
	///     Export sizing covers the whole aspect-fitted display with no zoom factor and no renderer ceiling of
	///     its own; the export gets its larger bound from the output settings it is handed instead.
	/// </summary>
	public static int ForDisplay( Size displayPixelBounds, Aspect aspect, float resolutionScale, int minVerticalResolution, int maxVerticalResolution ) {
		var lines = FitLines( displayPixelBounds, aspect );
		if ( lines <= 0 )
			return 0;

		lines = (int) Math.Round( lines * Math.Max( resolutionScale, 0.1f ) );

		return Clamp( lines, minVerticalResolution, maxVerticalResolution );
	}
}
