using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace OblaRo;

/// <summary>
/// Provides a complete implementation of <see cref="INotifyPropertyChanged"/>, using the non-thread-safe <see cref="PropertyHelper"/>.
/// </summary>
/// <remarks>
/// Functionally-equivalent to standard Microsoft WinUI Toolkit base class: https://github.com/CommunityToolkit
/// </remarks>
public abstract class Notifying : INotifyPropertyChanged
{
	/// <a href="https://learn.microsoft.com/en-us/dotnet/api/system.componentmodel.inotifypropertychanged.propertychanged"/>
	public event PropertyChangedEventHandler? PropertyChanged;

	/// <summary>
	/// Raises a <see cref="PropertyChanged"/> events for the current sender indicating that a property value has changed.
	/// </summary>
	/// <param name="propertyName">Name of the property, injected automatically by the compiler.</param>
	/// <remarks>
	/// Empty <paramref name="propertyName"/> indicates that many or all properties have changed.
	/// </remarks>
	protected void OnPropertyChanged([CallerMemberName] string? propertyName = null)
		=> PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));

	/// <summary>
	/// Sets a value to <paramref name="field"/> and raises <see cref="PropertyChanged"/> if different.
	/// </summary>
	/// <typeparam name="T">Data type of the value.</typeparam>
	/// <param name="field">Backing-store field to be updated.</param>
	/// <param name="value">New value to be assigned to <paramref name="field"/>.</param>
	/// <param name="suppressProperyChange">Flag indicating whether to suppress explicit <see cref="OnPropertyChanged()"/> call following the change.</param>
	/// <param name="propertyName">Calling member name injected by the compiler.</param>
	/// <returns>True if <paramref name="field"/> was updated, false if <paramref name="value"/> and <paramref name="field"/> are equivalent.</returns>
	/// <remarks>
	/// This type is not thread-safe and there are no synchronization mechanisms for the update. This class serves a dynamic purposes
	/// and is probably not well-suited to use in multi-threaded scenarios.
	/// </remarks>
	protected bool SetProperty<T>(
		ref T field,
		T value,
		bool suppressProperyChange = false,
		[CallerMemberName] string? propertyName = null)
	{
		// Comparison and assignment both happen in PropertyHelper.Set with no lock. Concurrent
		// setters may each see a change and each raise.
		if (!PropertyHelper.Set(ref field, value))
		{
			return false;
		}

		if (!suppressProperyChange)
		{
			// Handlers run synchronously on the calling thread with this as sender.
			OnPropertyChanged(propertyName);
		}

		// True even when the notification was suppressed.
		return true;
	}
}
