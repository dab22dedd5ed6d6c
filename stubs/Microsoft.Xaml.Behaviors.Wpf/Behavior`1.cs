// Stand-in for Microsoft.Xaml.Behaviors.Wpf (not served here): a behavior for elements of type T.
using System.Windows;

namespace Microsoft.Xaml.Behaviors;

public abstract class Behavior<T> : Behavior
	where T : DependencyObject
{
	protected Behavior()
		: base(typeof(T))
	{
	}

	/// <summary>The element this behavior is attached to, or null.</summary>
	protected new T AssociatedObject => (T)base.AssociatedObject!;
}
