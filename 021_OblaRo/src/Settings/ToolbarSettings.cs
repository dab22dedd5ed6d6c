using OblaRo.Extensions;
using OblaRo.Spatial;

namespace OblaRo.Settings;

/// <summary>
/// Holds a toolbar's side, floating flag, visibility and UI scale, with copy and comparison
/// support. The generic constraint lets CopyTo take the concrete subclass type. SetDefaults does
/// not call the base.
/// </summary>
public class ToolbarSettings<T> : Settings<T>, IToolbarSettings where T : ToolbarSettings<T>, new()
{
	public override void SetDefaults()
	{
		Position    = Side.Top;
		IsFloating  = false;
		IsVisible   = true;
		UIScale     = 1;
	}

	public override void CopyTo(T destination, bool deepCopy = false)
	{
		destination.Position    = Position;
		destination.IsFloating  = IsFloating;
		destination.IsVisible   = IsVisible;
		destination.UIScale     = UIScale;
	}

	/// <summary>
	/// All four fields must match exactly, UI scale included. The tolerance is not used.
	/// </summary>
	public override bool IsEquivalent(object? other, Tolerance tolerance)
	{
		if (other is not ToolbarSettings<T> o)
			return false;
		if (o.Position != Position ||
			o.UIScale != UIScale)
			return false;
		if (o.IsFloating != IsFloating ||
			o.IsVisible != IsVisible)
			return false;

		return true;
	}

	public Side Position {
		get => _position;
		set => Notifier.SetProperty(ref _position, value);
	}
	public bool IsFloating {
		get => _isFloating;
		set => Notifier.SetProperty(ref _isFloating, value);
	}
	public bool IsVisible {
		get => _isVisible;
		set => Notifier.SetProperty(ref _isVisible, value);
	}
	public float UIScale {
		get => _uiScale;
		// Every assigned scale goes through Constrain with bounds 0.25 and 10 before it is stored.
		set => Notifier.SetProperty(ref _uiScale, value.Constrain(0.25f,10f));
	}

	// State.
	private Side _position;
	private bool _isFloating;
	private bool _isVisible;
	private float _uiScale;
}
