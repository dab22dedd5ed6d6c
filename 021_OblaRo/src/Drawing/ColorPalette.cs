/*
 * Exposes one observable color list made of the default colors followed by the custom colors. The
 * combined items are rebuilt whenever the defaults are replaced or the custom list changes.
 */
using OblaRo.Collections;

namespace OblaRo.Drawing;

public class ColorPalette : ObservableList<Color>
{
	private IReadOnlyArray<Color> _defaults;

	public ColorPalette(IReadOnlyArray<Color> defaults)
	{
		_defaults = defaults;
		// CustomColors is created before Rebuild because Rebuild reads it.
		CustomColors = new CustomColorList(this);
		Rebuild();
	}

	private void Rebuild()
	{
		IReadOnlyArray<Color> items = ReadOnlyArray.Concat(Defaults, ReadOnlyArray.ToReadOnly(CustomColors));
		SetItems(items);
	}

	public IReadOnlyArray<Color> Defaults
	{
		get => _defaults;
		set
		{
			// A false result from SetProperty skips the rebuild.
			if (!Notifier.SetProperty(ref _defaults, value, nameof(Defaults))) {
				return;
			}
			Rebuild();
		}
	}

	public ObservableList<Color> CustomColors { get; }

	private sealed class CustomColorList : ObservableList<Color>
	{
		private readonly ColorPalette owner;

		public CustomColorList(ColorPalette owner)
		{
			this.owner = owner;
		}

		protected override void OnCollectionChanged(ICollectionChanges<Color> changes)
		{
			base.OnCollectionChanged(changes);
			// The owner is rebuilt after this list's own listeners are notified.
			owner.Rebuild();
		}
	}
}
