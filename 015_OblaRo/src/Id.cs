using System;
using System.Diagnostics.CodeAnalysis;
using System.Threading;

namespace OblaRo
{
	/// <summary>
	/// Provides a semantic identifier.
	/// </summary>
	/// <typeparam name="T"></typeparam>
	public readonly struct Id<T>
		: IParsable<Id<T>>, IEquatable<Id<T>>
	{
		/// <summary>
		/// Gets the empty (not set) identifier.
		/// </summary>
		public static Id<T> Empty { get; } = new Id<T>(0L);

		private readonly long _value;
		/// <summary>
		/// Static fields in a generic type exist once per closed type, so each Id&lt;T&gt; keeps
		/// its own counter; Id&lt;Foo&gt; and Id&lt;Bar&gt; both start at 1.
		/// </summary>
		private static long _nextId;

		/// <summary>
		/// Creates an instance.
		/// </summary>
		/// <param name="Value"></param>
		public Id(long Value)
		{
			_value = Value;
		}

		/// <summary>
		/// Gets the value.
		/// </summary>
		public long Value
		{
			get => _value;
			// The init accessor lets a with expression or object initializer replace the value;
			// zero means Empty.
			init => _value = value;
		}

		/// <inheritdoc />
		public override string ToString()
		{
			return Value.ToString();
		}

		/// <summary>
		/// Gets the next number in sequence from a static lineage.
		/// </summary>
		/// <returns></returns>
		public static Id<T> NextId()
		{
			// Interlocked.Increment keeps concurrent callers from getting the same number. The
			// counter starts at 0, so the first result is 1 and NextId never hands out Empty
			// unless the long wraps around.
			var nextNumber = Interlocked.Increment(ref _nextId);

			return new Id<T>(nextNumber);
		}

		/// <summary>
		/// Parses the string.
		/// </summary>
		/// <param name="s"></param>
		/// <returns></returns>
		public static Id<T> Parse(string s) =>
			Parse(s, default);

		/// <summary>
		/// Parses the string.
		/// </summary>
		/// <param name="s"></param>
		/// <param name="provider"></param>
		/// <returns></returns>
		public static Id<T> Parse(string s, IFormatProvider? provider) =>
			new Id<T>(long.Parse(s));

		/// <summary>
		/// Parses the string if it's not null.
		/// </summary>
		/// <param name="s"></param>
		/// <returns></returns>
		public static Id<T>? ParseIfNotNull(string? s)
		{
			// The text "0" parses successfully and returns Empty, not null; only null or
			// unparsable text returns null.
			return TryParse(s, out var id) ? id : null;
		}

		/// <summary>
		/// Attempts to parse the string.
		/// </summary>
		/// <param name="s"></param>
		/// <param name="result"></param>
		/// <returns></returns>
		public static bool TryParse([NotNullWhen(true)] string? s, [MaybeNullWhen(false)] out Id<T> result) =>
			TryParse(s, default, out result);

		/// <summary>
		/// Attempts to parse the string.
		/// </summary>
		/// <param name="s"></param>
		/// <param name="provider"></param>
		/// <param name="result"></param>
		/// <returns></returns>
		public static bool TryParse([NotNullWhen(true)] string? s, IFormatProvider? provider, [MaybeNullWhen(false)] out Id<T> result)
		{
			try
			{
				// The provider is ignored, and long.Parse uses the current culture. A null s
				// throws and is caught here, so null yields false.
				result = Parse(s!, provider);

				return true;
			}
			catch
			{
				result = Empty;

				return false;
			}
		}

		/// <summary>
		/// Gets whether the value is empty.
		/// </summary>
		public bool IsEmpty => Value == 0L;

		private bool PrintMembers(System.Text.StringBuilder builder)
		{
			builder.Append("Value = ");
			builder.Append(Value);
			builder.Append(", IsEmpty = ");
			builder.Append(IsEmpty);

			return true;
		}

		/// <summary>
		/// Compares two instances for inequality.
		/// </summary>
		/// <param name="left"></param>
		/// <param name="right"></param>
		/// <returns></returns>
		public static bool operator !=(Id<T> left, Id<T> right) => !(left == right);

		/// <summary>
		/// Compares two instances for equality.
		/// </summary>
		/// <param name="left"></param>
		/// <param name="right"></param>
		/// <returns></returns>
		public static bool operator ==(Id<T> left, Id<T> right) => left.Equals(right);

		/// <inheritdoc />
		public override int GetHashCode()
		{
			return _value.GetHashCode();
		}

		/// <inheritdoc />
		public override bool Equals(object? obj)
		{
			return obj is Id<T> id && Equals(id);
		}

		/// <inheritdoc />
		public bool Equals(Id<T> other)
		{
			return _value == other._value;
		}

		/// <summary>
		/// Deconstructs the instance to its elements.
		/// </summary>
		/// <param name="Value"></param>
		public void Deconstruct(out long Value)
		{
			Value = this.Value;
		}
	}
}
