using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using OblaRo.Collections;
using OblaRo.Devices;
using System;

namespace OblaRo.ViewModels;

/// <summary>
/// A contract for a view model that manages an object in a collection.
/// </summary>
public interface IItemViewModel : ISelectable
{
	/// <summary>
	/// Indicates that the content the view model represents has been set or edited.
	/// </summary>
	event EventHandler<ChangeEventArgs>? ItemChanged;

	/// <summary>
	/// Indicates that the clients is to scroll the view model's view into the viewport of its containing view.
	/// </summary>
	event EventHandler<BringIntoViewRequestEventArgs>? BringIntoViewRequested;

	/// <summary>
	/// Asks the client to scroll the view model's view into the viewport of its containing view.
	/// </summary>
	/// <param name="toTop"><see langword="true"/> if the view is to scroll to the top edge of the viewport; <see langword="false"/> to scroll vertically only as visibiliy requires.</param>
	void BringIntoView(bool toTop = false);

	/// <summary>
	/// The underlying object of the content type for the view model's view.
	/// </summary>
	object? Item { get; }

	/// <summary>
	/// Whether the view model has an underlying object.
	/// </summary>
	bool HasItem { get; }
}

/// <summary>
/// An item view model that wraps an item of type <typeparamref name="T"/>.
/// </summary>
public interface IItemViewModel<T> : IItemViewModelBase<T>
    where T : class
{
}
