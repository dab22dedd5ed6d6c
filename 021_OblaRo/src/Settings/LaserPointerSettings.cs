/*
 * Holds a laser pointer's color and its held-trail persistence, and raises a separate ColorChanged
 * event in addition to the usual property notification. SetDefaults sets red and a persistence of
 * 10, and CopyTo passes both on after the base copy.
 */
using OblaRo.Drawing;

namespace OblaRo.Settings;

public class LaserPointerSettings : SettingsBase<LaserPointerSettings>
{
	public event EventHandler? ColorChanged;

	public LaserPointerSettings()
	{
		InitializeOptions();
	}

	public override LaserPointerSettings CloneEmpty()
	{
		return new LaserPointerSettings();
	}

	public override void CopyTo(LaserPointerSettings destination, bool deepCopy = false)
	{
		base.CopyTo(destination, deepCopy);
		destination.Color = Color;
		destination.HeldTrailPersistence = HeldTrailPersistence;
	}

	public override void SetDefaults()
	{
		Color = Colors.Red;
		HeldTrailPersistence = 10;
	}

	void InitializeOptions()
	{
	}

	protected void RaiseColorChanged()
	{
		Notifier.RaiseEvent(ColorChanged);
	}

	/// <summary>
	/// Values below 1 are raised to 1, so 0.5 or 0 is stored as 1, while the default 10 is kept as
	/// is.
	/// </summary>
	public float HeldTrailPersistence { get => _heldTrailPersistence; set => Notifier.SetProperty(ref _heldTrailPersistence, Math.Max(value, 1)); }

	/// <summary>
	/// ColorChanged fires only when SetProperty reports a real change, so assigning the same color
	/// twice raises it once.
	/// </summary>
	public Color Color { get => _color; set { if (Notifier.SetProperty(ref _color, value)) RaiseColorChanged(); } }

	Color _color;
	float _heldTrailPersistence;
}
