using System.Diagnostics.CodeAnalysis;
using OblaRo.Data;
using OblaRo.Drawing.Animation;
using OblaRo.Spatial;

namespace OblaRo.Drawing;

/// <summary>
/// Represents the spatial arrangement of a child relative to its parent,
/// including its transform calculation behavior.
/// </summary>
public abstract class Layout<TSelf> : Layout, ICanInterpolate<TSelf> where TSelf : Layout<TSelf>, new()
{
	public abstract TSelf Interpolate(float percent, TSelf final);

	/// <summary>
	/// Relies on the new() constraint; returns a default TSelf with no settings copied.
	/// </summary>
	public override Layout CloneEmpty()
	{
		return new TSelf();
	}
}

public abstract class Layout : SerializableBase<Layout>
{
	public event EventHandler? Changed;

	protected Layout() : base(DataObjectType.Layout)
	{
	}

	/// <summary>
	/// Determines how the object is positioned and oriented relative to its parent.
	/// </summary>
	public virtual LayoutTransformChanges UpdateTransforms(ILayoutTransforms? parentTransforms, LayoutTransforms result)
	{
		// With no parent or a zero-size parent, nothing is updated and None is returned, so the
		// previous size and transform stay in place.
		var layoutSize = parentTransforms?.LayoutSize ?? default;
		return layoutSize.IsEquivalentToZero()
			? LayoutTransformChanges.None
			: result.Update(layoutSize, ScaleTranslateMatrix.Identity);
	}

	protected virtual void OnChanged()
	{
		Notifier.RaiseEvent(Changed);
	}
}
