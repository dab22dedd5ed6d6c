using System;
using System.Collections.Generic;
using OblaRo.Extensions;
using OblaRo.Spatial;

namespace OblaRo
{
	/// <summary>
	/// Provides event args containing a value.
	/// </summary>
	public class ValueEventArgs<T>
		: EventArgs
		where T : struct
	{
		/// <summary>
		/// Creates an instance.
		/// </summary>
		/// <param name="value"></param>
		public ValueEventArgs(T value)
		{
			Value = value;
		}

		/// <summary>
		/// Gets the value.
		/// </summary>
		public T Value { get; }

		/// <inheritdoc />
		public bool IsEquivalent(object? other, Tolerance tolerance)
		{
			if (other is not ValueEventArgs<T> arg)
			{
				return false;
			}

			// The tolerance-aware comparison is tried first. When it cannot handle T, exact
			// default equality decides, and the tolerance then has no effect.
			if (EquivalenceExtensions.TryCheckEquivalence(Value, arg.Value, tolerance, out var result))
			{
				return result;
			}

			return EqualityComparer<T>.Default.Equals(Value, arg.Value);
		}

		/// <summary>
		/// Creates a new instance of <see cref="ValueEventArgs{T}" /> from the specified value.
		/// </summary>
		/// <param name="item"></param>
		/// <returns></returns>
		public static ValueEventArgs<T> Create(T item) => new ValueEventArgs<T>(item);
	}
}
