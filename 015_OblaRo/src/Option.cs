using OblaRo.Extensions;
using OblaRo.Logging;
using OblaRo.Spatial;

namespace OblaRo;

/// <summary>
/// Notifiable type used in populating general value-selection UIs, such as dropdown menus.
/// </summary>
/// <typeparam name="TValue">Data type of the bound property.</typeparam>
public class Option<TValue> : ObservableObject
{
	public event EventHandler? SelectedChanged;

	public Option(TValue value, Action<TValue>? isSelectedSetter = null, Func<TValue, bool>? isSelectedGetter = null)
	{
		// Examples: 12.5f gives "12.5 pt"; a 10 x 10 Size gives "10 pt"; 8.5 x 11 gives "8.5 x 11
		// pt"; zero or a zero side gives "None".
		_name = Option<TValue>.AutoName(value);
		Value = value;

		_isSelectedSetter = isSelectedSetter;
		_isSelectedGetter = isSelectedGetter;
	}

	public Option(string? name, TValue value, Action<TValue>? isSelectedSetter = null, Func<TValue, bool>? isSelectedGetter = null)
	{
		// A null name becomes empty rather than falling back to AutoName.
		_name = name ?? string.Empty;
		Value = value;

		_isSelectedSetter = isSelectedSetter;
		_isSelectedGetter = isSelectedGetter;
	}

	public override string ToString() => Name ?? base.ToString()!;

	public override bool IsEquivalent(object? other, Tolerance tolerance)
	{
		// Runtime types must match exactly, so a derived option type never matches a base Option.
		if (other?.GetType() != GetType())
		{
			return false;
		}

		if (other is not Option<TValue> typedOther)
		{
			return false;
		}

		// Cross-type
		if (Value.TryCheckEquivalence(other, tolerance, out var otherEquivalent))
		{
			return otherEquivalent;
		}

		// TValue has its own custom or same-type equality
		return EqualityComparer<TValue>.Default.Equals(Value, typedOther.Value);
	}

	public void RaiseIsSelectedPropertyChanged() => OnPropertyChanged(nameof(IsSelected));
	public void RaiseValuePropertyChanged() => OnPropertyChanged(nameof(Value));

	private static string AutoName(object? value)
	{
		switch (value)
		{
			// Order matters: the guarded cases must precede the bare float and Size cases, which
			// catch zeros. "0.##" drops trailing zeros, so 2f gives "2 pt" and 1.256f gives "1.26
			// pt".
			case float fLen when !fLen.IsEquivalentToZero():
				return $"{fLen:0.##} pt";
			case Size fSize when !(fSize.Width.IsEquivalentToZero() || fSize.Height.IsEquivalentToZero()):
				{
					if (fSize.Width.IsEquivalent(fSize.Height))
					{
						return $"{fSize.Width:0.##} pt";
					}
					else
					{
						return $"{fSize.Width:0.##} x {fSize.Height:0.##} pt";
					}
				}
			case float:
			case Size:
			case null:
				return "None";
			default:
				// A null ToString result becomes empty.
				return value.ToString() ?? string.Empty;
		}
	}

	public string? Name
	{
		get => _name;
		protected set => Notifier.SetProperty(ref _name, value);
	}
	private string? _name;

	/// <summary>
	/// Underlying value of the <see cref="Option{TValue}"/>.
	/// </summary>
	public TValue Value { get; }

	/// <summary>
	/// Indicates whether the option, if selectable, is currently selected.
	/// </summary>
	/// <remarks>
	/// Selecting one option will deselect previously-selected option(s). Use <see cref="SelectedChanged"/>
	/// event to handle dependent updates.
	/// </remarks>
	public bool IsSelected
	{
		// A supplied getter overrides _isSelected, so selection state lives outside this option.
		get => _isSelectedGetter?.Invoke(Value) ?? _isSelected;
		set
		{
			// Only true is forwarded to the setter. Deselecting only updates _isSelected, which is
			// read only when no getter was given.
			if (value && _isSelectedSetter is not null)
			{
				_isSelectedSetter(Value);
				// Raised unconditionally because the setter's effect cannot be compared here.
				OnPropertyChanged(nameof(IsSelected));
			}
			else
			{
				Notifier.SetProperty(ref _isSelected, value);
			}
			// Raised on every set, even when the value did not change.
			Notifier.RaiseEvent(SelectedChanged);
		}
	}
	private readonly Action<TValue>? _isSelectedSetter;
	private readonly Func<TValue, bool>? _isSelectedGetter;
	private bool _isSelected;

	/// <summary>
	/// Indicates whether the option is the default/automatically-assigned option.
	/// </summary>
	/// <remarks>
	/// Select-able options may use a "Default" or "Automatic" option to override/revert manual selection.
	/// </remarks>
	public bool IsDefault { get; set; }
}
