using System;
using OblaRo.Extensions;

namespace OblaRo;

/// <summary>
/// Provides event args containing an item.
/// </summary>
public class ItemEventArgs<TItem>
	: ItemEventArgs
	where TItem : class
{
	/// <summary>
	/// Creates an instance.
	/// </summary>
	/// <param name="item"></param>
	public ItemEventArgs(TItem item)
		: base(item)
	{
	}

	/// <summary>
	/// Gets the handle.
	/// </summary>
	public new TItem Item => (TItem)base.Item!;
}

/// <summary>
/// Provides event args containing an item.
/// </summary>
public class ItemEventArgs
	: EventArgs
{
	/// <summary>
	/// Creates an instance.
	/// </summary>
	/// <param name="item"></param>
	public ItemEventArgs(object? item)
	{
		Item = item;
	}

	/// <summary>
	/// Gets the handle.
	/// </summary>
	public object? Item { get; }

	/// <inheritdoc/>
	public bool IsEquivalent(object? other, Tolerance tolerance)
	{
		// Any ItemEventArgs can match, including a typed subclass; the items decide, not the args
		// type.
		if (other is not ItemEventArgs args)
		{
			return false;
		}

		// First try equivalence checking
		if (Item?.TryCheckEquivalence(args.Item, tolerance, out var equal) == true)
		{
			// A null Item skips the tolerance check entirely, so two null items fall through to
			// Equals and compare equal.
			return equal;
		}

		// As a last resort, fall back to regular comparison
		return Equals(Item, args.Item);
	}

	/// <summary>
	/// Creates a new instance of <see cref="ItemEventArgs"/> from the specified item.
	/// </summary>
	/// <param name="item"></param>
	/// <returns></returns>
	public static ItemEventArgs<T> Create<T>(T item) where T : class =>
		new ItemEventArgs<T>(item);
}
