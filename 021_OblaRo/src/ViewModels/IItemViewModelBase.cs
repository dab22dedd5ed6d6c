using OblaRo.Devices;

namespace OblaRo.ViewModels;

/// <summary>
/// A contract for <see cref="IItemViewModel"/>-implementing types that manage a specific type of object in a collection.
/// </summary>
/// <typeparam name="TItem">The type of the underlying object.</typeparam>
public interface IItemViewModelBase<TItem> : IItemViewModel
	where TItem : class
{
	/// <summary>
	/// The underlying object of the content type for the view model's view.
	/// </summary>
	new TItem? Item { get; set; }
}
