// Stand-in for Microsoft.Xaml.Behaviors.Wpf (not served here): a piece of behaviour attached to one
// element. Attach and Detach call OnAttached and OnDetaching; a behavior belongs to one element at a time.
using System.Windows;
using System.Windows.Media.Animation;

namespace Microsoft.Xaml.Behaviors;

public abstract class Behavior : Animatable
{
	private readonly Type _associatedType;
	private DependencyObject? _associatedObject;

	internal Behavior(Type associatedType) => _associatedType = associatedType;

	/// <summary>The element this behavior is attached to, or null.</summary>
	protected DependencyObject? AssociatedObject
	{
		get
		{
			ReadPreamble();
			return _associatedObject;
		}
	}

	public void Attach(DependencyObject dependencyObject)
	{
		if (ReferenceEquals(dependencyObject, _associatedObject))
			return;

		if (_associatedObject is not null)
			throw new InvalidOperationException("The behavior is already attached to another element.");

		if (dependencyObject is not null && !_associatedType.IsInstanceOfType(dependencyObject))
			throw new InvalidOperationException($"{GetType().Name} can only be attached to a {_associatedType.Name}, not to a {dependencyObject.GetType().Name}.");

		WritePreamble();
		_associatedObject = dependencyObject;
		WritePostscript();
		OnAttached();
	}

	public void Detach()
	{
		OnDetaching();
		WritePreamble();
		_associatedObject = null;
		WritePostscript();
	}

	protected virtual void OnAttached()
	{
	}

	protected virtual void OnDetaching()
	{
	}

	protected override Freezable CreateInstanceCore() => (Freezable)Activator.CreateInstance(GetType())!;
}
