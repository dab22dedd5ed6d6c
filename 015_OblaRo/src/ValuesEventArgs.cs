using System;
using System.Linq;
using OblaRo.Collections;

namespace OblaRo;

/// <summary>
/// Provides event args containing multiple values.
/// </summary>
public class ValuesEventArgs<T>
	: EventArgs
	where T : struct
{
	/// <summary>
	/// Creates an instance.
	/// </summary>
	/// <param name="values"></param>
	public ValuesEventArgs(IReadOnlyArray<T> values)
	{
		Values = values;
	}

	/// <summary>
	/// Gets the values.
	/// </summary>
	public IReadOnlyArray<T> Values { get; }

	/// <inheritdoc />
	public bool IsEquivalent(object? other, Tolerance tolerance)
	{
		if (other is not ValuesEventArgs<T> args)
		{
			return false;
		}

		// The same array instance is equal without walking the elements.
		if (ReferenceEquals(Values, args.Values))
		{
			return true;
		}

		// Elements are compared in order with default equality. The tolerance is not applied here,
		// and arrays of different length are unequal.
		return Values.SequenceEqual(args.Values);
	}

	/// <summary>
	/// Creates a new instance of <see cref="ValuesEventArgs{T}" /> from the specified collections.
	/// </summary>
	/// <param name="items"></param>
	/// <returns></returns>
	public static ValuesEventArgs<T> Create(IReadOnlyArray<T> items)
	{
		return new ValuesEventArgs<T>(items);
	}

	/// <summary>
	/// Creates a new instance of <see cref="ValuesEventArgs{T}" /> from the specified collections.
	/// </summary>
	/// <param name="item"></param>
	/// <returns></returns>
	public static ValuesEventArgs<T> Create(T item)
	{
		// A single value is wrapped in a one-element array.
		return new ValuesEventArgs<T>(item.AsReadOnlyArrayOf());
	}
}
