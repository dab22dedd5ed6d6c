using OblaRo.Collections;
using OblaRo.Data;
using OblaRo.Drawing;
using OblaRo.Models;
using OblaRo.Spatial;
using OblaRo.Drawing.Annotations;
using OblaRo.Drawing.Shapes;
using OblaRo.Extensions;
using CommunityToolkit.Mvvm.ComponentModel;

namespace OblaRo.Settings;

/// <summary>
/// Provides settings for a exhibit sticker.
/// </summary>
public class ExhibitStickerSettings : FilledAnnotationSettings
{
	private Size _roundedCornerRadius;

	/// <summary>
	/// Initializes a new instance of the <see cref="ExhibitStickerSettings"/> class.
	/// </summary>
	public ExhibitStickerSettings()
	{
		// SetDefaults is sealed, so this virtual call cannot reach an override in a derived type
		// whose constructor has not run yet. The Fields initializer has already run by this point,
		// so clearing the list inside SetDefaults is valid.
		SetDefaults();
	}

	/// <summary>
	/// Gets the collection of fields to render into the exhibit sticker.
	/// </summary>
	public ObservableList<ExhibitLabelField> Fields { get; } = [];

	/// <summary>
	/// Gets or sets the anchor point of offset.
	/// </summary>
	public AnchorPoint ReferencePoint { get; set; }

	/// <summary>
	/// Gets or sets the offset from the anchor point, where object is positioned.
	/// </summary>
	public Vector Offset { get; set; }

	/// <summary>
	/// Gets or sets the size of the sticker.
	/// </summary>
	public Size Size { get; set; }

	/// <summary>
	/// Gets or sets the extra scale of the sticker.
	/// </summary>
	public Vector Scale { get; set; }

	/// <summary>
	/// Gets or sets the radius in each corner of the rounded rectangle.
	/// </summary>
	public Size RoundedCornerRadius
	{
		get => _roundedCornerRadius;
		set => Notifier.SetProperty(ref _roundedCornerRadius, value);
	}

	/// <summary>
	/// Perform an equivalence check with the specified object.
	/// </summary>
	/// <param name="other">The object to check equivalence with.</param>
	/// <param name="tolerance">The tolerance level used for floating point comparisons (defaults to <see cref="Tolerance.DefaultOffset"/>).</param>
	/// <returns><c>true</c> if two are equivalent; otherwise, <c>false</c>.</returns>
	public sealed override bool IsEquivalent(object? other, Tolerance tolerance) => IsEquivalent(other, false, tolerance);

	/// <summary>
	/// Perform an equivalence check with the specified object.
	/// </summary>
	/// <param name="other">The object to check equivalence with.</param>
	/// <param name="ignoreSize"><b>true</b> to not compare the size property; otherwise, <b>false</b> to compare the size property.</param>
	/// <returns><c>true</c> if two are equivalent; otherwise, <c>false</c>.</returns>
	public bool IsEquivalent(object? other, bool ignoreSize) => IsEquivalent(other, ignoreSize, Tolerance.DefaultOffset);

	/// <summary>
	/// Perform an equivalence check with the specified object.
	/// </summary>
	/// <param name="other">The object to check equivalence with.</param>
	/// <param name="ignoreSize"><b>true</b> to not compare the size property; otherwise, <b>false</b> to compare the size property.</param>
	/// <param name="tolerance">The tolerance level used for floating point comparisons (defaults to <see cref="Tolerance.DefaultOffset"/>).</param>
	/// <returns><c>true</c> if two are equivalent; otherwise, <c>false</c>.</returns>
	public bool IsEquivalent(object? other, bool ignoreSize, Tolerance tolerance)
	{
		// Inherited settings are compared first; the sticker values below are checked only when
		// those match.
		if (!base.IsEquivalent(other, tolerance))
		{
			return false;
		}

		if (other is not ExhibitStickerSettings dynamicsOther)
		{
			return false;
		}

		// Ignoring size also skips ReferencePoint and Offset, so two stickers that differ only in
		// size or placement count as equivalent.
		if (!ignoreSize)
		{
			if (!Size.IsEquivalent(dynamicsOther.Size, tolerance))
			{
				return false;
			}

			if (ReferencePoint != dynamicsOther.ReferencePoint)
			{
				return false;
			}

			if (!Offset.IsEquivalent(dynamicsOther.Offset, tolerance))
			{
				return false;
			}
		}

		if (!Scale.IsEquivalent(dynamicsOther.Scale, tolerance))
		{
			return false;
		}

		if (!RoundedCornerRadius.IsEquivalent(dynamicsOther.RoundedCornerRadius, tolerance))
		{
			return false;
		}

		if (!Fields.IsSequenceEquivalent(dynamicsOther.Fields, tolerance, false))
		{
			return false;
		}

		return true;
	}

	/// <summary>
	/// Copies to the specified destination.
	/// </summary>
	/// <param name="destination">The destination to contain the cloned property values.</param>
	/// <param name="copyPosition"><b>true</b> to also copy the position related properties to the specified <paramref name="destination"/>; otherwise, <b>false</b>.</param>
	/// <param name="deepCopy"><b>true</b> to make a copy of properties that contain reference items; otherwise, <b>false</b> to simply copy the reference.</param>
	public virtual void CopyTo(AnnotationSettings destination, bool copyPosition, bool deepCopy)
	{
		base.CopyTo(destination, deepCopy);

		// When the destination is not a sticker, only the inherited settings are copied.
		if (destination is ExhibitStickerSettings exhibitStickerSettings)
		{
			// Without deepCopy, both lists hold the same field objects, so a change to a field
			// through one settings instance shows in the other. With deepCopy, each field is
			// cloned.
			exhibitStickerSettings.Fields.SetItems(deepCopy ? Fields.ReadOnly.SelectClonesToReadOnly(true) : Fields.ReadOnly);
			exhibitStickerSettings.RoundedCornerRadius = RoundedCornerRadius;
			exhibitStickerSettings.Scale = Scale;
			exhibitStickerSettings.Size = Size;

			// ReferencePoint and Offset are copied only when copyPosition is true; otherwise the
			// destination keeps its own placement. The two-argument overload always passes false.
			if (copyPosition)
			{
				exhibitStickerSettings.ReferencePoint = ReferencePoint;
				exhibitStickerSettings.Offset = Offset;
			}
		}
	}

	/// <summary>
	/// Copies this one to the specified destination.
	/// </summary>
	/// <param name="destination">The destination to contain the cloned property values.</param>
	/// <param name="deepCopy"><c>true</c> to make a copy of properties that contain reference items; otherwise, <c>false</c> to simply copy the reference.</param>
	public sealed override void CopyTo(AnnotationSettings destination, bool deepCopy = false) => CopyTo(destination, false, deepCopy);

	/// <summary>
	/// Copies the values of each property to the specified destination.
	/// </summary>
	/// <param name="destination">The destination to contain the cloned property values.</param>
	/// <param name="deepCopy"><c>true</c> to make a copy of properties that contain reference items; otherwise, <c>false</c> to simply copy the reference.</param>
	public override void CopyTo(Annotation destination, bool deepCopy = false)
	{
		// we need to update the rounded corner radius if the destination has this option
		base.CopyTo(destination, deepCopy);

		// Only a rectangle shape with a sticker style receives the radius; any other annotation
		// keeps its own corners.
		if (destination.Style is ExhibitStickerStyle && destination.Shape is Rectangle rectY)
		{
			rectY.CornerRadius = RoundedCornerRadius;
		}
	}

	/// <summary>
	/// Fill the fields for the serialized value using the <see cref="IDataFields" /> object provided.
	/// </summary>
	/// <param name="fields">A data fields used for de* that keeps track of each field's value and populated to a named field or list.</param>
	protected override void FillSerializableFields(IDataFields fields)
	{
		// Inherited fields are registered before the sticker fields. The names below are the
		// stored keys, so renaming one means values saved under the old name no longer map to the
		// property.
		base.FillSerializableFields(fields);

		// add our fields
		fields.ForType<ExhibitStickerSettings>()
			.Add<Size>("Size", r => r.Size, (r, v) => r.Size = v)
			.Add<Vector>("Scale", r => r.Scale, (r, v) => r.Scale = v)
			.Add<Size>("RoundedCornerRadius", r => r.RoundedCornerRadius, (r, v) => r.RoundedCornerRadius = v)
			.Add<AnchorPoint>("ReferencePoint", r => r.ReferencePoint, (r, v) => r.ReferencePoint = v)
			.Add<Vector>("Offset", r => r.Offset, (r, v) => r.Offset = v)
			.AddListField<ObservableList<ExhibitLabelField>>("Fields", r => r.Fields);
	}

	/// <summary>
	/// Begins a copy to a new object instance, which includes copying settings over to the cloned result
	/// of this object instance.
	/// </summary>
	/// <returns>An empty clone object.</returns>
	public override AnnotationSettings CloneEmpty() => new ExhibitStickerSettings();

	/// <summary>
	/// Sets default values.
	/// </summary>
	public sealed override void SetDefaults()
	{
		base.SetDefaults();

		// These assignments come after the base defaults, so the stroke and fill values here
		// override whatever the base sets.
		StrokePattern = default;
		StrokeColor = Colors.Black;
		StrokeThickness = 12;
		FillColor = Colors.Yellow;
		// For example, the default 12 by 12 corner radius is one eighth of the 96 width and one
		// sixth of the 72 height. Scale (1, 1) adds no extra scaling.
		Size = new Size(96, 72);
		Scale = new Vector(1, 1);
		RoundedCornerRadius = new Size(12, 12);

		// Defaults have no label fields. The same list instance is emptied rather than replaced,
		// because Fields has no setter.
		Fields.Clear();
	}
}
