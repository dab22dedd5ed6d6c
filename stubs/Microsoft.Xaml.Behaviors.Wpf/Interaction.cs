// Stand-in for Microsoft.Xaml.Behaviors.Wpf (not served here): the attached Behaviors collection of
// an element (i:Interaction.Behaviors in XAML).
using System.Windows;

namespace Microsoft.Xaml.Behaviors;

public static class Interaction
{
	private static readonly DependencyProperty BehaviorsProperty = DependencyProperty.RegisterAttached(
		"ShadowBehaviors", typeof(BehaviorCollection), typeof(Interaction), new FrameworkPropertyMetadata(null));

	/// <summary>The element's behaviors, made on first use and attached to the element.</summary>
	public static BehaviorCollection GetBehaviors(DependencyObject obj)
	{
		if (obj.GetValue(BehaviorsProperty) is not BehaviorCollection behaviors)
		{
			behaviors = new BehaviorCollection();
			obj.SetValue(BehaviorsProperty, behaviors);
			behaviors.Attach(obj);
		}

		return behaviors;
	}
}
