// Stand-in for Microsoft.Xaml.Behaviors.Wpf (not served here): the behaviors of one element. A
// behavior added is attached to the element, one removed is detached.
using System.Collections.Specialized;
using System.Windows;

namespace Microsoft.Xaml.Behaviors;

public sealed class BehaviorCollection : FreezableCollection<Behavior>
{
	private readonly List<Behavior> _attached = [];

	internal BehaviorCollection()
	{
		((INotifyCollectionChanged)this).CollectionChanged += OnCollectionChanged;
	}

	/// <summary>The element the behaviors are attached to, or null.</summary>
	internal DependencyObject? AssociatedObject { get; private set; }

	internal void Attach(DependencyObject element)
	{
		if (ReferenceEquals(element, AssociatedObject))
			return;

		if (AssociatedObject is not null)
			throw new InvalidOperationException("The behavior collection is already attached to another element.");

		AssociatedObject = element;
		OnCollectionChanged(this, new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Reset));
	}

	protected override Freezable CreateInstanceCore() => new BehaviorCollection();

	private void OnCollectionChanged(object? sender, NotifyCollectionChangedEventArgs e)
	{
		foreach (var removed in _attached.Where(b => !Contains(b)).ToList())
		{
			removed.Detach();
			_attached.Remove(removed);
		}

		if (AssociatedObject is null)
			return;

		foreach (var added in this.Where(b => !_attached.Contains(b)).ToList())
		{
			added.Attach(AssociatedObject);
			_attached.Add(added);
		}
	}
}
