/*
 * Observable layout transforms that map an element to its parent, to the canvas, to the output
 * resolution and to the screen. They also give layout bounds and size, and raise changing and
 * changed events for each transform.
 */
using OblaRo.Services;
using OblaRo.Spatial;

namespace OblaRo.Drawing
{
	public interface ILayoutTransforms :
		IObservableObject,
		IEquivalence
	{
		event EventHandler? TransformToParentChanging;
		event EventHandler? TransformToParentChanged;
		event EventHandler? TransformToParentChangedRx;
		event EventHandler? TransformToCanvasChanging;
		event EventHandler? TransformToCanvasChanged;
		event EventHandler? TransformToResolutionChanging;
		event EventHandler? TransformToResolutionChanged;

		/// <summary>
		/// includeResolutionTransform is false by default.
		/// </summary>
		IScaleTranslateMatrix ToScreen(ICanTransformToScreen toScreen, bool includeResolutionTransform = false);
		IScaleTranslateMatrix ToResolution { get; }
		IScaleTranslateMatrix ToCanvas { get; }
		IScaleTranslateMatrix ToParent { get; }
		Extent LayoutBounds { get; }
		Size LayoutSize { get; }

	}
}
