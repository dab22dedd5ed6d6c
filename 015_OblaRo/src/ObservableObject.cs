using System.Collections.Concurrent;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using OblaRo.Extensions;
using OblaRo.Utils;

namespace OblaRo;

/// <summary>
/// Default implementation of <see cref="IObservableObject"/>.
/// </summary>
/// <remarks>
/// To maintain backwards compatibility, <see cref="ObservableObject"/> inherits from <see cref="ObservableBase"/>.
/// </remarks>
public abstract class ObservableObject : ObservableBase,
	ISender, INotify, IObservableObject
{
	/// <summary>
	/// Each instance owns its own notifier with this as sender. The notifier reads subscribers
	/// through ISender.PropertyChanged, which is backed by the ObservableBase event.
	/// </summary>
	protected ObservableObject()
	{
		Notifier = new AsyncNotifier(this);
	}

	/// <summary>
	/// With propagate, child scopes are begun before this object's scope and all are held in one
	/// composite scope. The base PropagateSynchronization yields none.
	/// </summary>
	public NotifySynchronizationScope BeginNotifySynchronizationScope(bool propagate = false)
	{
		return propagate
			? new NotifySynchronizationScope(PropagateSynchronization()
					.Append(Notifier.BeginSynchronizationScope())
					.ToArray())
			: Notifier.BeginSynchronizationScope();
	}

	public void SynchronizeNotificationsPermanently() => Notifier.SynchronizeNotificationsPermanently();

	/// <summary>
	/// Suspends property change notifications for this object. <see cref="INotifyPropertyChanged.PropertyChanged"/> handler invocations will be delayed until
	/// the returned <see cref="NotifySuspensionScope"/> instance is disposed.
	/// </summary>
	/// <param name="propagate">Flag indicating whether notification suspensions should propagate to child objects.</param>
	/// <returns><see cref="NotifySuspensionScope"/> instance containing the returned suspension level and defining the suspension boundaries.</returns>
	public NotifySuspensionScope BeginNotifySuspensionScope(bool propagate = false)
	{
		return BeginNotifySuspensionScopeInternal(propagate, false);
	}

	/// <summary>
	/// Suspends property change notifications for this object while holding its lock. <see cref="INotifyPropertyChanged.PropertyChanged"/> handler invocations will be delayed until
	/// the returned <see cref="NotifySuspensionScope"/> instance is disposed.
	/// </summary>
	/// <param name="propagate">Flag indicating whether notification suspensions should propagate to child objects.</param>
	/// <returns><see cref="NotifySuspensionScope"/> instance containing the returned suspension level and defining the suspension boundaries.</returns>
	protected NotifySuspensionScope BeginNotifySuspensionScopeLocked(bool propagate = false)
	{
		return BeginNotifySuspensionScopeInternal(propagate, true);
	}

	/// <summary>
	/// Overrides supply child scopes that are already begun. Ownership passes to the composite
	/// scope; they are not ended here.
	/// </summary>
	protected virtual IEnumerable<NotifySuspensionScope> PropagateSuspension() => [];
	protected virtual IEnumerable<NotifySynchronizationScope> PropagateSynchronization() => [];

	/// <summary>
	/// Raises a <see cref="PropertyChanged"/> events for the current sender indicating that a property value has changed.
	/// </summary>
	/// <param name="propertyName">Name of the property, injected automatically by the compiler.</param>
	/// <remarks>
	/// Empty <paramref name="propertyName"/> indicates that many or all properties have changed.
	/// </remarks>
	protected sealed override void OnPropertyChanged([CallerMemberName] string? propertyName = null)
		=> OnPropertyChanged(false, propertyName);

	protected void OnPropertyChanged(bool ignoreSuspensions, [CallerMemberName] string? propertyName = null)
		=> OnPropertyChanged(ignoreSuspensions, new PropertyChangedEventArgs(propertyName));

	/// <summary>
	/// The sealed override routes ObservableBase.SetProperty and plain OnPropertyChanged calls
	/// here, so suspensions apply unless ignoreSuspensions is set.
	/// </summary>
	protected void OnPropertyChanged(bool ignoreSuspensions, PropertyChangedEventArgs e) => Notifier.RaisePropertyChanged(ignoreSuspensions, e);

	private NotifySuspensionScope BeginNotifySuspensionScopeInternal(bool propagate, bool doLock)
	{
		// Without propagation or locking, no composite scope or lock release callback is needed.
		if (!propagate && !doLock)
		{
			return Notifier.BeginSuspensionScope();
		}

		// When taken, the lock stays held after this method returns. It is released only by the
		// callback handed to the returned scope.
		IDisposable? lck = null;
		try
		{
			if (doLock)
			{
				lck = TimedLocker.Lock(SyncLock, true);
			}
			var scopes = new List<NotifySuspensionScope>();
			if (propagate)
			{
				// Children are suspended before this object's own scope begins.
				scopes.AddRange(PropagateSuspension());
			}
			scopes.Add(Notifier.BeginSuspensionScope());
			// The lambda captures lck, transferring release of the lock to the scope.
			return new LockedNotifySuspensionScope(() => lck?.Dispose(), scopes.ToArray());
		}
		catch (Exception)
		{
			// Releases the lock if collecting or beginning scopes throws, so SyncLock is not left
			// held.
			lck?.Dispose();
			throw;
		}
	}

	protected AsyncNotifier Notifier { get; }
	/// <summary>
	/// The event's backing field is private to ObservableBase, so the delegate is read through
	/// PropertyChangedInternal.
	/// </summary>
	PropertyChangedEventHandler? ISender.PropertyChanged => PropertyChangedInternal;
	bool ISender.IsNotifyingSynchronously => Notifier.IsNotifyingSynchronously;

}

/// <summary>
/// Provides an implementation of standard <see cref="INotifyPropertyChanged"/>, using the non-thread-safe <see cref="PropertyHelper"/>.
/// </summary>
/// <remarks>
/// Functionally-equivalent to standard Microsoft WinUI Toolkit base class: https://github.com/CommunityToolkit.
/// </remarks>
public abstract class ObservableBase : EquivalenceBase, INotifyPropertyChanged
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
	protected virtual void OnPropertyChanged([CallerMemberName] string? propertyName = null)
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
	protected bool SetProperty<T>(
		ref T field,
		T value,
		bool suppressProperyChange = false,
		[CallerMemberName] string? propertyName = null)
	{
		if (!PropertyHelper.Set(ref field, value))
		{
			return false;
		}

		if (!suppressProperyChange)
		{
			// In ObservableObject this reaches the sealed override and goes through the notifier.
			OnPropertyChanged(propertyName);
		}

		return true;
	}

	/// <summary>
	/// Lets derived types read current subscribers without raising the event.
	/// </summary>
	protected PropertyChangedEventHandler? PropertyChangedInternal => PropertyChanged;
}

/// <summary>
/// Infrastructure abstract base for notifiable, equivalence-checkable objects.
/// </summary>
/// <remarks>
/// Derived types which also require change notification should derive from <see cref="ObservableBase"/>.
/// </remarks>
public abstract class EquivalenceBase : IEquivalence
{
	/// <inheritdoc/>
	public bool IsEquivalent(object? other) => IsEquivalent(other, DefaultEquivalencyTolerance);

	/// <inheritdoc/>
	public virtual bool IsEquivalent(object? other, Tolerance tolerance) => other == this;
	public override string ToString() => this.ToDiagnostic();

	protected EquivalenceBase()
	{
		// A fresh object per instance, rather than this, so locks on the instance itself never
		// contend with it.
		SyncLock = new object();
	}

	/// <summary>
	/// Virtual, so derived types may supply a shared lock; BeginNotifySuspensionScopeLocked locks
	/// whatever this returns.
	/// </summary>
	protected virtual object SyncLock { get; }

	/// <summary>
	/// Holds <see cref="SyncLock"/> until the returned locker is disposed.
	/// </summary>
	protected TimedLocker Lock() => TimedLocker.Lock(SyncLock);

	protected virtual Tolerance DefaultEquivalencyTolerance => Tolerance.DefaultOffset;
}
