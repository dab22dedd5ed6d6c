using System;
using System.Linq;
using OblaRo.Collections;
using OblaRo.Extensions;

namespace OblaRo;

/// <summary>
/// Provides event args containing an item for each of the handles.
/// </summary>
public class ItemsEventArgs
	: ItemsEventArgs<object>
{
	/// <summary>
	/// Creates an instance.
	/// </summary>
	/// <param name="items"></param>
	public ItemsEventArgs(IReadOnlyArray items)
		: base(items.ToReadOnly<object>())
	{
	}

	/// <summary>
	/// Creates a new instance of <see cref="ItemsEventArgs" /> from the specified item.
	/// </summary>
	/// <param name="items"></param>
	/// <returns></returns>
	public static ItemsEventArgs<T> Create<T>(IReadOnlyArray<T> items) =>
		new ItemsEventArgs<T>(items);
}

/// <summary>
/// Provides event args containing an item for each of the handles.
/// </summary>
public class ItemsEventArgs<TItem>
	: EventArgs
{
	/// <summary>
	/// Creates an instance.
	/// </summary>
	/// <param name="item"></param>
	public ItemsEventArgs(TItem item)
		: this(item.AsReadOnlyArrayOf())
	{
	}

	/// <summary>
	/// Creates an instance.
	/// </summary>
	/// <param name="items"></param>
	public ItemsEventArgs(IReadOnlyArray<TItem> items)
	{
		// The collection is stored as given; the single-item constructor wraps its item first.
		Items = items;
	}

	/// <summary>
	/// Gets the collection of handles.
	/// </summary>
	public IReadOnlyArray<TItem> Items { get; }

	/// <inheritdoc />
	public bool IsEquivalent(object? other, Tolerance tolerance)
	{
		// Only args with the same TItem, or a subclass such as CancelableItemsEventArgs, match;
		// ItemsEventArgs<string> never equals ItemsEventArgs<object>. When elements cannot be
		// compared with tolerance, only the same collection instance counts, so two distinct
		// arrays with equal contents are unequal.
		if (other is not ItemsEventArgs<TItem> args)
		{
			return false;
		}

		// Prefer equivalence checking
		if (Items.TryCheckSequenceEquivalence(args.Items, tolerance, out var result))
		{
			return result;
		}

		// As a last resort, do a reference checking
		return ReferenceEquals(Items, args.Items);
	}
}

/// <summary>
/// Provides event args (which can be canceled) containing an item for each of the handles.
/// </summary>
public class CancelableItemsEventArgs<TItem>
	: ItemsEventArgs<TItem>
{
	#region Constructors	

	/// <summary>
	/// Creates an instance.
	/// </summary>
	public CancelableItemsEventArgs(TItem item)
		: base(item)
	{
	}

	/// <summary>
	/// Creates an instance.
	/// </summary>
	public CancelableItemsEventArgs(IReadOnlyArray<TItem> items)
		: base(items)
	{
	}

	#endregion

	/// <summary>
	/// Gets or sets whether the operation to remove an items has been canceled.
	/// </summary>
	public bool IsCanceled { get; set; }
}
