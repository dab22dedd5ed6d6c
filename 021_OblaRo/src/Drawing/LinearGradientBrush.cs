/*
 * A color brush defined by a begin point, an end point and an ordered list of color stops;
 * geometry changes invalidate the platform brush, and color changes push the blend color down to
 * the stops.
 */
using OblaRo.Collections;
using OblaRo.Spatial;

namespace OblaRo.Drawing;

public class LinearGradientBrush : ColorBrush<LinearGradientBrush>
{
	public ObservableList<GradientStop> Stops { get; } = new();

	public LinearGradientBrush()
	{
	}

	public LinearGradientBrush(IReadOnlyArray<GradientStop> stops) : this()
	{
		// Null entries in the given stops are dropped.
		Stops.AddRange(stops.Where(s => s is not null).ToReadOnly());
	}

	public override void CopyTo(Brush destination, bool copyPlatformInstanceReference = false, bool deepCopy = false)
	{
		base.CopyTo(destination, copyPlatformInstanceReference, deepCopy);

		if (destination is LinearGradientBrush gradient)
		{
			gradient.GradientBegin = GradientBegin;
			gradient.GradientEnd = GradientEnd;

			// A deep copy clones each stop; otherwise both brushes share the same stop instances.
			var stops = deepCopy
				? Stops.Select(s => (GradientStop)s.Clone(true))
				: Stops;

			gradient.Stops.SetItems(stops.ToReadOnly());
		}
	}

	public override bool IsEquivalent(object other, Tolerance tolerance)
	{
		if (!base.IsEquivalent(other, tolerance))
			return false;

		if (other is not LinearGradientBrush gradient)
			return false;

		if (!gradient.GradientBegin.IsEquivalent(GradientBegin, tolerance) || !gradient.GradientEnd.IsEquivalent(GradientEnd, tolerance))
			return false;

		// Stops are compared pairwise in order, so the same stops in a different order are not
		// equivalent.
		if (gradient.Stops.Count != Stops.Count)
			return false;

		for (var i = 0; i < Stops.Count; i++)
			if (!Stops[i].IsEquivalent(gradient.Stops[i], tolerance))
				return false;

		return true;
	}

	public Point GradientBegin
	{
		get => _gradientBegin;
		set
		{
			// OnChanged and the notification run only when SetProperty reports an actual change.
			if (!Notifier.SetProperty(ref _gradientBegin, value, true))
				return;

			OnChanged();
			OnPropertyChanged();
		}
	}

	public Point GradientEnd
	{
		get => _gradientEnd;
		set
		{
			if (!Notifier.SetProperty(ref _gradientEnd, value, true))
				return;

			OnChanged();
			OnPropertyChanged();
		}
	}

	protected override void OnColorChanged()
	{
		// Each stop takes the brush's blend color before the base handler runs.
		foreach (var stop in Stops)
			stop.BlendColor = BlendColor;

		base.OnColorChanged();
	}

	protected override void OnChanged(bool raiseEventSynchronously = false)
	{
		InvalidatePlatformInstance(true);
		base.OnChanged(raiseEventSynchronously);
	}

	private Point _gradientBegin = new(0.0f, 0.0f);
	private Point _gradientEnd = new(0.0f, 1.0f);
}
