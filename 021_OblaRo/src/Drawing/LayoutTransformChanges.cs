/*
 * Immutable report of which transform parts one LayoutTransforms.Update call changed; DidAnyChange
 * is fixed at construction as the OR of the other four flags.
 */
namespace OblaRo.Drawing;

public readonly struct LayoutTransformChanges
{
	public LayoutTransformChanges(bool didLayoutBoundsChange, bool didTransformToParentChange, bool didTransformToCanvasChange,
		bool didTransformToResolutionChange)
	{
		DidLayoutBoundsChange = didLayoutBoundsChange;
		DidTransformToParentChange = didTransformToParentChange;
		DidTransformToCanvasChange = didTransformToCanvasChange;
		DidTransformToResolutionChange = didTransformToResolutionChange;
		DidAnyChange = didLayoutBoundsChange ||
			didTransformToParentChange ||
			didTransformToCanvasChange ||
			didTransformToResolutionChange;
	}

	/// <summary>
	/// The default value, so every flag, including DidAnyChange, is false.
	/// </summary>
	public static LayoutTransformChanges None => default;

	public bool DidTransformToParentChange { get; }

	public bool DidTransformToCanvasChange { get; }

	public bool DidTransformToResolutionChange { get; }

	public bool DidLayoutBoundsChange { get; }

	public bool DidAnyChange { get; }
}
