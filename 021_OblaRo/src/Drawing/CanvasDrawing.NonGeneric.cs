/*
 * Models one drawable node in a tree of drawings. Each node carries a shape, a style, effects, a
 * lazily built layout and lazily built children, and it works out its own bounds from the shape
 * and stroke. Setting Parent makes the node take on the parent's Canvas, and the Canvas setter
 * binds or unbinds the node, which adds or removes a reference. The first and last reference
 * subscribe the node to its media brush and release it again. Siblings are ordered by ZIndex and
 * then by Id, and that order drives both the hit order and the forward and backward arrange
 * operations. Cloning copies style, effects, shape, layout and children, and serialization fields
 * come from a per-type field provider.
 */
using System.Diagnostics.CodeAnalysis;
using OblaRo.Collections;
using OblaRo.Data;
using OblaRo.Drawing.Annotations;
using OblaRo.Drawing.Effects;
using OblaRo.Drawing.Shapes;
using OblaRo.Editing;
using OblaRo.Extensions;
using OblaRo.Logging;
using OblaRo.Media;
using OblaRo.Spatial;
using OblaRo.Utils;

namespace OblaRo.Drawing;

/// <summary>
/// A base class for any object that can be drawn on a <see cref="Canvas"/>.
/// </summary>
public class CanvasDrawing :
	PlatformBase<CanvasDrawing>,
	ICanvasDrawing,
	IAncestor<CanvasDrawing>,
	IChild<CanvasDrawing>,
	IReferenceCounter,
	ISerializable
{
	#region Attributes

	/// <summary>
	/// Built in the constructor from the runtime type, with FillSerializableFields as the callback
	/// that lists the fields. It backs the three ISerializable members at the end of the class.
	/// </summary>
	private readonly IDataFieldProvider _fieldProvider;

	/// <summary>
	/// Use to automatically generate unique Ids per application session.
	/// </summary>
	private static int _nextId;

	private float _rotationDegrees;

	private Shape? _shape;

	/// <summary>
	/// Holds the last result of a successful TryGetBounds. RecalculateBounds replaces it only on
	/// success, so a shape of zero size keeps the previous bounds.
	/// </summary>
	private Extent _bounds;

	/// <summary>
	/// These last-seen style values let OnStyleChanged raise events only on a real change. They
	/// start at zero, so the first style change with an opacity other than zero raises
	/// OpacityChanged.
	/// </summary>
	private float _lastOpacity;

	private float _lastStrokeThickness;

	private BlendMode _lastBlendMode;

	/// <summary>
	/// Set only by OnFillChanged, and only for a brush whose media has not failed. Its Changed
	/// subscription and its reference are owned by the first-reference and last-reference
	/// callbacks.
	/// </summary>
	private MediaBrush? _mediaBrush;

	/// <summary>
	/// Zero means no Id has been assigned yet, and the Id getter then assigns one lazily.
	/// </summary>
	private int _id;

	/// <summary>
	/// The child list is built on first access to Children. ChildCount, Clear and ReadOnlyChildren
	/// check IsValueCreated so that they never build it.
	/// </summary>
	private readonly Lazy<DrawingChildList> _children;

	private ICanvasContext? _canvasContext;

	/// <summary>
	/// The sort key among siblings. Ties are broken by Id in GetArrangedChildren and in
	/// IsBehindOther.
	/// </summary>
	private int _zIndex;

	private Shape? _mask;

	/// <summary>
	/// Null until the Layout getter or setter runs. The getter then creates CreateDefaultLayout.
	/// </summary>
	private Layout? _layout;

	private Canvas? _canvas;

	private CanvasDrawing? _parent;

	private CanvasDrawingRenderState _renderState;

	private bool _isVisible = true;

	/// <summary>
	/// Reset to false in UnbindParent whenever the drawing leaves a parent.
	/// </summary>
	private bool _isRemoving;
	private string _displayName = string.Empty;

	#endregion

	#region Constructors

	/// <summary>
	/// Pre-increments the static counter shared by every instance, so each read hands out a new
	/// value; the first read returns 1.
	/// </summary>
	public static int NextId => _nextId = ++_nextId;

	/// <summary>
	/// Uses an equivalence comparer. The constructor subscribes to ItemsAdded and ItemsRemoved so
	/// that each effect's Changed event is hooked while the effect is in the list.
	/// </summary>
	[AllowNotifySuspension]
	public ObservableList<Effect> Effects { get; } = new(Comparers.EquivalenceComparer<Effect>.Default);

	/// <summary>
	/// Chains to a FilledStyle and, through the next constructor, to a default Rectangle shape.
	/// </summary>
	public CanvasDrawing()
		: this(new FilledStyle()) { }

	public CanvasDrawing(Style style)
		: this(style, new Rectangle()) { }

	/// <summary>
	/// The order of these steps matters. Style is set before Shape because the Shape setter
	/// recalculates bounds, and that reads the stroke thickness from Style. TransformsInternal and
	/// ReferenceCounter must exist before Canvas is assigned, because BindCanvas calls AddReference
	/// and UpdateTransforms. A drawing that is itself a Canvas becomes its own canvas.
	/// </summary>
	public CanvasDrawing(Style style, Shape? shape)
	{
		_fieldProvider = DataFieldProvider.Create(GetType(), DataObjectType.CanvasDrawing, FillSerializableFields);
		_children = new Lazy<DrawingChildList>(CreateChildListInternal);
		Notifier.SynchronizeNotificationsPermanently();
		Guard.IsNotNull(style);
		Style = style;
		Shape = shape ?? new Rectangle();
		DisplayName = this.ToDiagnostic();
		Style.Changed += HandleStyleChanged;
		// Only a FilledStyle exposes FillChanged, so only this kind of style can feed a MediaBrush
		// through OnFillChanged.
		if (Style is FilledStyle fill)
			fill.FillChanged += HandleFillChanged;
		Effects.ItemsAdded += HandleEffectsAdded;
		Effects.ItemsRemoved += HandleEffectsRemoved;
		TransformsInternal = new(this);

		ReferenceCounter =
			new(OnFirstReferenceAdded, OnLastReferenceRemoved);
		Canvas = this as Canvas;
	}

	/// <summary>
	/// Runs after the whole public constructor chain, including any canvas self-binding, so this
	/// context overrides whatever BindCanvas copied.
	/// </summary>
	protected CanvasDrawing(Style style, ICanvasContext? canvasContext)
		: this(style)
	{
		CanvasContext = canvasContext;
	}

	#endregion

	#region Public Events

	/// <summary>
	/// Occurs when the object's render-related properties have changed.
	/// </summary>
	public event EventHandler<ValueChangeEventArgs<CanvasDrawingRenderState>>? RenderStateChanged;

	/// <summary>
	/// Occurs when <see cref="Style.BlendMode"/> has changed.
	/// </summary>
	public event EventHandler? BlendModeChanged;

	public event EventHandler? OpacityChanged;

	public event EventHandler? ShapeChanged;

	public event EventHandler? EffectsChanged;

	/// <summary>
	/// Occurs when <see cref="ZIndex"/> has changed.
	/// </summary>
	public event EventHandler? ZIndexChanged;

	public event EventHandler? VisibleChanged;

	public event EventHandler? CanvasChanged;

	public event EventHandler<CollectionChangeEventArgs<CanvasDrawing>>? ChildCollectionChanged;

	public event EventHandler<CollectionChangeEventArgs<CanvasDrawing>>? DescendantCollectionChanged;

	/// <summary>
	/// Occurs when the media has changed.
	/// </summary>
	/// <remarks>
	/// DO NOT automatically forward child media change event to this event, since
	/// we need to maintain proper MediaReference reference counts.
	/// </remarks>
	public event EventHandler? MediaChanged;

	/// <remarks>
	/// DO NOT automatically forward child media change event to this event, since
	/// we need to maintain proper MediaReference reference counts.
	/// </remarks>
	public event EventHandler<CollectionChangeEventArgs<IMedia>>? DescendantMediaChanged;

	public event EventHandler<TransitionEventArgs>? ChildrenTransitionBegin;

	/// <summary>
	/// The non-generic interface events go to private backing events. OnChildCollectionChanged and
	/// OnDescendantCollectionChanged raise those alongside the generic ones.
	/// </summary>
	event EventHandler<CollectionChangeEventArgs>? IHasChildren.ChildCollectionChanged
	{
		add => ChildCollectionBaseChanged += value;
		remove => ChildCollectionBaseChanged -= value;
	}

	event EventHandler<CollectionChangeEventArgs>? IHasDescendants.DescendantCollectionChanged
	{
		add => DescendantCollectionBaseChanged += value;
		remove => DescendantCollectionBaseChanged -= value;
	}

	private event EventHandler<CollectionChangeEventArgs>? ChildCollectionBaseChanged;

	private event EventHandler<CollectionChangeEventArgs>? DescendantCollectionBaseChanged;

	/// <summary>
	/// Occurs immediately after the interaction has begun. Interactions include drag and resize.
	/// </summary>
	public event EventHandler? InteractionBegin;

	public event EventHandler? InteractionEnd;

	public event EventHandler? InteractionEnding;

	public event EventHandler? InteractionCancel;
	#endregion

	/// <summary>
	/// Leaves Bounds unchanged when the shape or the stroke gives zero size.
	/// </summary>
	public void RecalculateBounds()
	{
		if (TryGetBounds(out var bounds))
			Bounds = bounds;
	}

	/// <summary>
	/// Clears only a child list that already exists, so an empty drawing never builds one.
	/// </summary>
	public void Clear()
	{
		if (_children.IsValueCreated)
			Children.Clear();
	}

	/// <summary>
	/// Uses IsLayoutCreated so that printing a drawing does not create its default layout as a side
	/// effect.
	/// </summary>
	public override string ToString()
	{
		string layout = IsLayoutCreated ? Layout.ToString() : "(not initialized)";

		return this.ToDiagnostic($"P={Parent}; L={layout}; C={ChildCount}");
	}

	/// <summary>
	/// Starts from Bounds, which include the stroke. It clips to the mask unless the bounds lie
	/// completely inside it; for example, bounds (0,0,100,100) with mask (50,50,100,100) become
	/// (50,50,50,50). It then grows the result on each side by the largest drop-shadow thickness on
	/// that side. Empty bounds give the default extent.
	/// </summary>
	public virtual Extent GetForegroundBounds()
	{
		Extent bounds = Bounds;

		if (bounds.IsEmpty)
			return default;

		Extent maskBounds = Mask?.Bounds ?? default;

		if (!maskBounds.IsEmpty && !bounds.IsOverlapping(maskBounds, OverlapCriteria.CompletelyInside))
		{
			float left = Math.Max(bounds.Left, maskBounds.Left);
			float top = Math.Max(bounds.Top, maskBounds.Top);
			float right = Math.Min(bounds.Right, maskBounds.Right);
			float bottom = Math.Min(bounds.Bottom, maskBounds.Bottom);

			// A mask that misses the bounds leaves nothing of the drawing shown.
			if (right <= left || bottom <= top)
				return default;

			bounds = new Extent(left, top, right - left, bottom - top);
		}

		var dropShadowEffects =
			ReadOnlyArray.ToReadOnlyWhereOfType<DropShadowEffect>
				(Effects.ReadOnly);

		if (dropShadowEffects.Any())
		{
			// The maximum is taken per side. For example, shadows of (2,0,4,0) and (1,3,1,3) give
			// (2,3,4,3).
			var thicknesses =
				dropShadowEffects.SelectToReadOnly(s => s.Thickness);

			var thickness =
				new Thickness
				(
					thicknesses.Max(t => t.Left),
					thicknesses.Max(t => t.Top),
					thicknesses.Max(t => t.Right),
					thicknesses.Max(t => t.Bottom)
				);

			// Reduce this by the scale factor from canvas points to just points.
			thickness = thickness.Transform(Transforms.ToCanvas.Inverse);

			bounds = bounds.Expand(thickness);
		}

		return bounds;
	}

	/// <summary>
	/// Returns whether this object is rendered behind the other object.
	/// </summary>
	public bool IsBehindOther(CanvasDrawing other)
	{
		if (this == other)
			return false;

		if (other.Parent == Parent)
		{
			if (other.ZIndex == ZIndex)
				return Id < other.Id;

			return ZIndex < other.ZIndex;
		}

		var thisAncestors = this.FindAncestors();

		// Check if this object is a descendant of the other object.
		if (other.FindAncestors().Contains(this))
			return true;

		// Check if other object is a descendant of this object.
		if (thisAncestors.Contains(other))
			return false;

		// Find the first parent shared by the two objects.
		var sharedParent = this.FindCommonAncestors(other).FirstOrDefault();

		if (sharedParent == null)
			return false;

		var thisAncestorInSharedParent =
			(CanvasDrawing?) sharedParent.Children.Where(c => this.HasAncestor(c))
				.FirstOrDefault();

		var otherAncestorInSharedParent =
			(CanvasDrawing?) sharedParent.Children.Where(c => other.HasAncestor(c))
				.FirstOrDefault();

		if (thisAncestorInSharedParent == null || otherAncestorInSharedParent == null)
			return false;

		if (thisAncestorInSharedParent.ZIndex == otherAncestorInSharedParent.ZIndex)
			return thisAncestorInSharedParent.Id < otherAncestorInSharedParent.Id;
		else
			return thisAncestorInSharedParent.ZIndex < otherAncestorInSharedParent.ZIndex;
	}

	/// <summary>
	/// Moves this object above the next sibling, or in front of all its siblings.
	/// </summary>
	/// <param name="toFront">
	/// Whether to move the object in front of all its siblings.
	/// </param>
	public CanvasChange BringForward(bool toFront = false)
	{
		using (BeginArrangedSiblingsLockScope(out var siblings, out CanvasDrawing? parent))
		{
			if (!CanArrangeForwardInternal(this, siblings))
				return CanvasChange.None;

			if (toFront)
			{
				if (parent?.Children.TryGetArrangedZIndexRange(out _, out int max) != true)
					return CanvasChange.None;

				int previousZIndex = ZIndex;

				ZIndex = max.ConstrainedAdd(1, 0, 999999);

				return CanvasChange.CreateZIndexChange(this, previousZIndex);
			}

			// IndexOf must find this drawing, and the drawing must not be last, which
			// CanArrangeForwardInternal has already ensured.
			int index = siblings.IndexOf(this);

			Guard.IsBetween(0, siblings.Count - 2, index, nameof(index));

			// Swap the fields so that will sort by just changing one object's ZIndex, which
			// will be quicker than changing both objects' ZIndexes to force a resort.

			int newZIndex;

			// Example: [A:0, B:1, C:2, D:3] with this drawing as B. B becomes 3, C becomes 2, and
			// D is pushed to 4, giving A0 C2 B3 D4. Each step is kept within 0 to 999999.
			newZIndex = ZIndex;

			ZIndex = newZIndex + 2;
			siblings[index + 1].ZIndex = newZIndex + 1;

			// The returned change records the previous ZIndex of each sibling shifted in the loop
			// below.
			var changes = new List<CanvasChange>();

			newZIndex += 2;

			for (int i = index + 2; i < siblings.Count; i++)
			{
				newZIndex = newZIndex.ConstrainedAdd(1, 0, 999999);

				changes.Add(CanvasChange.CreateZIndexChange(siblings[i], siblings[i].ZIndex));

				siblings[i].ZIndex = newZIndex;
			}

			return CanvasChange.Create(changes);
		}
	}

	/// <summary>
	/// Moves this object behind the previous sibling, or behind all its siblings.
	/// </summary>
	/// <param name="toBack">
	/// Whether to move the object behind all its siblings.
	/// </param>
	public CanvasChange SendBackward(bool toBack = false)
	{
		using (BeginArrangedSiblingsLockScope(out var siblings, out CanvasDrawing? parent))
		{
			if (!CanArrangeBackwardInternal(this, siblings))
				return CanvasChange.None;

			if (toBack)
			{
				if (parent?.Children.TryGetArrangedZIndexRange(out int min, out _) != true)
					return CanvasChange.None;

				int previousZIndex = ZIndex;

				ZIndex = min.ConstrainedAdd(-1, 0, 999999);

				return CanvasChange.CreateZIndexChange(this, previousZIndex);
			}

			int index = siblings.IndexOf(this);

			// The drawing must not be first among the arranged siblings, which
			// CanArrangeBackwardInternal has already ensured.
			Guard.IsBetween(1, siblings.Count - 1, index, nameof(index));

			// Swap the fields so that will sort by just changing one object's ZIndex, which
			// will be quicker than changing both objects' ZIndexes to force a resort.

			int newZIndex;

			newZIndex = ZIndex;

			ZIndex = newZIndex - 2;
			siblings[index - 1].ZIndex = newZIndex - 1;

			var changes = new List<CanvasChange>();

			newZIndex -= 2;

			for (int i = index - 2; i >= 0; i--)
			{
				newZIndex = newZIndex.ConstrainedAdd(-1, 0, 999999);

				changes.Add(CanvasChange.CreateZIndexChange(siblings[i], siblings[i].ZIndex));

				siblings[i].ZIndex = newZIndex;
			}

			return CanvasChange.Create(changes);
		}
	}

	/// <summary>
	/// Returns a clone of this <see cref="CanvasDrawing"/>, with every field resolved
	/// to an absolute value using the given <paramref name="matrix"/> as the transformation to
	/// match that.
	/// </summary>
	public virtual CanvasDrawing Transform(ITransform matrix)
	{
		var clone = Clone(true);

		clone.Shape = clone.Shape.Transform(matrix);
		Style.Transform(matrix).CopyTo(clone.Style);

		var effects =
			Effects.ReadOnly.Select(e => e.Transform(matrix)).ToReadOnly();

		clone.Effects.SetItems(effects);

		return clone;
	}

	/// <summary>
	/// Arrows are outlined using the stroke thickness. Rectangles and ellipses are split into the
	/// given number of segments. A freeform shape is cloned so that the caller does not share it,
	/// and any other shape becomes a polygon through its points.
	/// </summary>
	public FreeformShape ToOutline(int roundedShapeSegments)
	{
		var shape = Shape;

		return
			shape switch
			{
				Arrow arrow => arrow.ToOutline(this.GetStrokeThickness()),
				Rectangle rectangle => rectangle.ToOutline(roundedShapeSegments),
				Ellipse ellipse => ellipse.ToOutline(roundedShapeSegments),
				FreeformShape freeform => (FreeformShape) freeform.Clone(),
				_ => new Polygon(shape.Points)
			};
	}

	/// <summary>
	/// Tries to convert a rectangle or ellipse shape into a flattened freeform shape.
	/// </summary>
	public bool TryFlatten(int roundedShapeSegments, out FreeformShape? flattened)
	{
		if (!CanFlatten)
		{
			flattened = null;
			return false;
		}

		var shape = Shape;
		float strokeThickness = this.GetStrokeThickness(out var strokeJoint);

		switch (shape)
		{
			case Rectangle rectangle:
				flattened = rectangle.ToFlattened(strokeThickness, strokeJoint, roundedShapeSegments);
				return true;
			case Ellipse ellipse:
				flattened = ellipse.ToFlattened(strokeThickness, roundedShapeSegments);
				return true;
		}

		flattened = null;
		return false;
	}

	/// <summary>
	/// Prefers flattening and falls back to ToOutline for shapes that cannot be flattened.
	/// </summary>
	public FreeformShape FlattenOrOutline(int roundedShapeSegments)
	{
		return TryFlatten(roundedShapeSegments, out var flattened) ? flattened! : ToOutline(roundedShapeSegments);
	}

	/// <summary>
	/// Keeps the Id and includes children and media, but not the platform instance reference.
	/// </summary>
	public sealed override CanvasDrawing Clone(bool deepCopy = false)
	{
		return Clone(false, false, false, deepCopy);
	}

	/// <summary>
	/// Starts from CloneEmpty and fills the copy through CopyTo. The copy shares this drawing's Id
	/// unless assignNewId draws a fresh one from NextId.
	/// </summary>
	public virtual CanvasDrawing Clone(bool assignNewId, bool doNotIncludeChildren, bool doNotIncludeMedia, bool deepCopy)
	{
		var copy = (CanvasDrawing) CloneEmpty();

		CopyTo(copy, doNotIncludeChildren, doNotIncludeMedia, false, deepCopy);

		if (assignNewId)
			copy.SetNewId();

		return copy;
	}

	/// <summary>
	/// Notifications on the destination are suspended for the whole copy. CanvasContext is copied
	/// only when this drawing has one. Without deepCopy, the effects, shape and layout instances
	/// are shared rather than cloned. Id and ZIndex are copied, so a copy sorts beside its source
	/// until it gets a new Id.
	/// </summary>
	public virtual void CopyTo(CanvasDrawing destination, bool doNotIncludeChildren,
		bool doNotCopyMedia, bool copyPlatformInstanceReference, bool deepCopy)
	{
		Guard.IsNotNull(destination);

		base.CopyTo(destination, copyPlatformInstanceReference, deepCopy);

		Guard.IsNotNull(destination);

		using var _ = destination.BeginNotifySuspensionScope(false);
		var canvasContext = CanvasContext;

		if (canvasContext is not null)
			destination.CanvasContext = canvasContext;

		using (destination.Style.BeginNotifySuspensionScope())
		{
			// A FilledStyle copy can skip the media brush when doNotCopyMedia is set; other styles
			// are always copied whole.
			if (Style is FilledStyle filledStyle)
				filledStyle.CopyTo(destination.Style, doNotCopyMedia, deepCopy);
			else
				Style.CopyTo(destination.Style, deepCopy);

			destination.Effects.SetItems
			(
				deepCopy
				? Effects.ReadOnly.SelectClonesToReadOnly(deepCopy)
				: Effects.ReadOnly
			);

			destination.Shape = deepCopy ? Shape!.Clone(true) : Shape;
			destination.RotationDegrees = RotationDegrees;
			destination.Id = Id;
			destination.ZIndex = ZIndex;
			destination.Layout = deepCopy ? Layout.Clone(true) : Layout;
			destination.IsConstrainedToLayoutBounds = IsConstrainedToLayoutBounds;
		}

		if (doNotIncludeChildren)
			return;

		// AnnotationDrawing children are never copied. Without deepCopy, the same child instances
		// are placed into the destination's list.
		var childrenCopies =
			ReadOnlyChildren
				.Where(c => c is not AnnotationDrawing)
				.Select(c => deepCopy ? c.Clone(false, false, doNotCopyMedia, deepCopy) : c)
				.ToReadOnly();

		// When nothing is copied, any children already on the destination are removed, so the
		// destination ends up matching the source's child set.
		if (childrenCopies.Count > 0)
		{
			destination.Children.SetItems
			(
				childrenCopies
			);
		}
		else if (destination.ChildCount > 0)
		{
			destination.Children.Clear();
		}
	}

	public sealed override void CopyTo(CanvasDrawing destination, bool copyPlatformInstanceReference, bool deepCopy = false)
	{
		CopyTo(destination, false, false, copyPlatformInstanceReference, deepCopy);
	}

	/// <summary>Copies children and media too, without the platform instance.</summary>
	public void CopyTo(CanvasDrawing destination, bool deepCopy = false)
	{
		CopyTo(destination, false, false, false, deepCopy);
	}

	/// <summary>
	/// Creates a fresh interaction of the given type and starts it through the overload below.
	/// </summary>
	public TInteraction BeginInteraction<TInteraction>(ICanvasContext canvasContext)
		where TInteraction : Interaction<CanvasDrawing>, new()
	{
		return (TInteraction) BeginInteraction(new TInteraction(), canvasContext);
	}

	/// <summary>
	/// Cancels any running interaction first, so at most one is current. The interaction receives
	/// EndInteraction as its completion callback, and InteractionBegin is raised after Begin
	/// returns.
	/// </summary>
	public Interaction BeginInteraction(Interaction<CanvasDrawing> interaction,
		ICanvasContext? canvasContext)
	{
		CurrentInteraction?.Cancel();

		CurrentInteraction = interaction;

		interaction.Begin(this, canvasContext, EndInteraction);

		Notifier.RaiseEvent(InteractionBegin);

		return interaction;
	}

	/// <summary>
	/// Clears CurrentInteraction before raising events, so handlers see IsInteracting as false.
	/// InteractionCancel is raised only when changes are discarded, and it comes before Ending and
	/// End.
	/// </summary>
	protected void EndInteraction(bool keepChanges)
	{
		CurrentInteraction = null;

		if (!keepChanges)
			Notifier.RaiseEvent(InteractionCancel);

		Notifier.RaiseEvent(InteractionEnding);
		Notifier.RaiseEvent(InteractionEnd);
	}

	/// <summary>
	/// Resets Shape to its default.
	/// </summary>
	/// <returns>Whether the change was successful. Should only return false if not supported.</returns>
	public virtual bool ResetShape()
	{
		return false;
	}

	/// <summary>
	/// Consumes the next value of the shared counter.
	/// </summary>
	public void SetNewId()
	{
		Id = NextId;
	}

	/// <summary>
	/// Compares style, whether a shape is present, effects in sequence, the shape itself, rotation
	/// and ZIndex. Id, layout, mask and children take no part, and anything that is not a
	/// CanvasDrawing is never equivalent.
	/// </summary>
	public override bool IsEquivalent(object? other, Tolerance tolerance)
	{
		var self = this;
		var that = other as CanvasDrawing;

		if (that is null)
			return false;

		if (!self.Style.IsEquivalent(that?.Style, tolerance))
			return false;

		if (self.Shape is null && that?.Shape is not null ||
			that.Shape is null && self?.Shape is not null)
			return false;

		if (!that.Effects.ReadOnly.IsSequenceEquivalent(Effects.ReadOnly, tolerance, false))
			return false;

		if (self.Shape is not null)
		{
			if (that.Shape?.IsEquivalent(self.Shape, tolerance) != true)
				return false;
		}

		if (!that.RotationDegrees.IsEquivalent(self.RotationDegrees, tolerance))
			return false;

		if (self.ZIndex != that.ZIndex)
			return false;

		return true;
	}

	#region IReferenceCounter

	/// <summary>
	/// Calls OnFirstReferenceAdded when the count first rises and OnLastReferenceRemoved when it
	/// falls back.
	/// </summary>
	private ReferenceCounter ReferenceCounter { get; }

	public void AddReference(CancellationToken token = default)
	{
		ReferenceCounter.AddReference(token);
	}

	public void RemoveReference()
	{
		ReferenceCounter.RemoveReference();
	}

	public IDisposable? HoldReference(CancellationToken token = default)
	{
		return ReferenceCounter.HoldReference(token);
	}

	/// <summary>
	/// Takes a hold only if a reference already exists, so it never triggers OnFirstReferenceAdded.
	/// </summary>
	public bool TryHoldReferenceIfAny([NotNullWhen(true)] out IDisposable? held)
	{
		return ReferenceCounter.TryHoldReferenceIfAny(out held);
	}
	#endregion

	/// <summary>
	/// Builds a new drawing from an empty clone of the style, with the default Rectangle shape from
	/// the constructor chain.
	/// </summary>
	public override CanvasDrawing CloneEmpty()
	{
		return new
		(
			Style.CloneEmpty()
		);
	}

	/// <summary>
	/// Maps both corners into the chosen space, converts each coordinate to a whole number there,
	/// and maps back. For example, under a scale of 2, corners land on half-point steps in local
	/// space. None returns the extent unchanged, and LocalPoints rounds to whole local points.
	/// </summary>
	public virtual Extent AlignExtent
	(
		Extent extent,
		CoordinateSpaceRounding alignTo = CoordinateSpaceRounding.LocalPoints
	)
	{
		if (alignTo == CoordinateSpaceRounding.None)
			return extent;

		var matrix = GetAlignmentTransform(alignTo);

		var topLeft = extent.TopLeft.Transform(matrix);
		var bottomRight = extent.BottomRight.Transform(matrix);

		topLeft = new(topLeft.X.ToInt32(), topLeft.Y.ToInt32());
		bottomRight = new(bottomRight.X.ToInt32(), bottomRight.Y.ToInt32());

		topLeft = topLeft.Transform(matrix.Inverse);
		bottomRight = bottomRight.Transform(matrix.Inverse);

		return new(topLeft, bottomRight);
	}

	/// <summary>
	/// Skipped while the context reports an empty resolution. Layout computes the new transforms
	/// from the parent's transforms, and only when something actually changed does the change
	/// cascade through OnTransformChanged to media and children.
	/// </summary>
	public virtual bool UpdateTransforms()
	{
		if (CanvasContext?.Resolution.IsEmpty is true)
			return false;

		var changes = Layout.UpdateTransforms(Parent?.Transforms, TransformsInternal);

		if (!changes.DidAnyChange)
			return false;

		OnTransformChanged(changes);

		return true;
	}

	/// <summary>
	/// Reads the size only when the fill is a MediaBrush; an empty size counts as failure.
	/// </summary>
	public bool TryGetMediaSize(out Size size)
	{
		size = (this.GetFill() as MediaBrush)?.MediaSize ?? default;

		return !size.IsEmpty;
	}

	/// <summary>
	/// Scales the media size through the canvas-to-resolution transform to get a pixel size.
	/// </summary>
	public bool TryGetMediaResolution(out SizeI size)
	{
		if (TryGetMediaSize(out var mediaSize))
		{
			var matrix = Transforms.ToResolution;

			size = mediaSize.Transform(matrix).ToSizeI();

			return true;
		}

		size = default;
		return false;
	}

	/// <summary>
	/// Returns the matrix whose integer grid AlignExtent snaps to. MediaPoints shares the identity
	/// with LocalPoints. MediaResolution scales by the media's pixels per point and falls back to
	/// the identity outside an AnnotatedDrawing or when there is no media.
	/// </summary>
	private IScaleTranslateMatrix GetAlignmentTransform(CoordinateSpaceRounding alignTo)
	{
		switch (alignTo)
		{
			case CoordinateSpaceRounding.None:
			case CoordinateSpaceRounding.LocalPoints:
			case CoordinateSpaceRounding.MediaPoints:
				return ScaleTranslateMatrix.Identity;
			case CoordinateSpaceRounding.ParentPoints:
				return Transforms.ToParent;
			case CoordinateSpaceRounding.MediaResolution:
				{
					var media = (this as AnnotatedDrawing)?.Media;

					if (media is null)
						return ScaleTranslateMatrix.Identity;

					return new ScaleTranslateMatrix((Vector)(media.Resolution.ToSize() / media.Size));
				}
			case CoordinateSpaceRounding.CanvasPoints:
				return Transforms.ToCanvas;
			case CoordinateSpaceRounding.CanvasResolution:
				return Transforms.ToResolution;
			case CoordinateSpaceRounding.CanvasResolutionWithoutQualityEnhancement:
				{
					// Removes the context's ResolutionScale factor from the resolution transform;
					// a scale of 1 is used when there is no canvas.
					var matrix = new ScaleTranslateMatrix(new Vector(Canvas?.CanvasContext.ResolutionScale ?? 1));

					return new ScaleTranslateMatrix(Transforms.ToResolution).Apply(matrix.Inverse);
				}
			default:
				Guard.ThrowUnexpected();
				return ScaleTranslateMatrix.Identity;
		}
	}

	#region Protected

	protected bool IsLayoutCreated => _layout is not null;
	protected bool IsChildrenCreated => _children.IsValueCreated;

	/// <summary>
	/// Style has no setter, so it is registered with a reader only.
	/// </summary>
	protected virtual void FillSerializableFields(IDataFields fields)
	{
		fields.ForType<CanvasDrawing>()
			.Add("Shape", r => r.Shape, (r, v) => r.Shape = v)
			.Add("Layout", r => r.Layout, (r, v) => r.Layout = v)
			.Add("Style", r => r.Style);
	}

	protected virtual Layout CreateDefaultLayout() => new FullLayout();

	/// <summary>
	/// A drawing with neither stroke nor fill ends up with HittablePart.None.
	/// </summary>
	protected virtual void UpdateHitMode()
	{
		HitMode =
			(this.HasStroke() ? HittablePart.Stroke : HittablePart.None) |
			(this.HasFill() ? HittablePart.Fill : HittablePart.None);
	}

	/// <summary>
	/// Includes Layout only when it already exists, so that suspending notifications does not
	/// create the default layout.
	/// </summary>
	protected override IEnumerable<NotifySuspensionScope> PropagateSuspension()
	{
		var scopes = base.PropagateSuspension();

		if (IsLayoutCreated)
			scopes = scopes.Append(Layout.BeginNotifySuspensionScope());

		scopes = scopes.Concat
		(
			new[]
			{
				Shape.BeginNotifySuspensionScope(),
				Style.BeginNotifySuspensionScope()
			}
		);

		return scopes.WhereNotNull();
	}

	/// <summary>
	/// Unlike suspension, this path reads Layout and Children directly, which creates both if they
	/// are missing.
	/// </summary>
	protected override IEnumerable<NotifySynchronizationScope> PropagateSynchronization()
	{
		var scopes = new List<NotifySynchronizationScope>();

		scopes.AddRange(base.PropagateSynchronization());

		scopes.Add(Shape.BeginNotifySynchronizationScope());
		scopes.Add(Style.BeginNotifySynchronizationScope());
		scopes.Add(Transforms.BeginNotifySynchronizationScope());

		scopes.Add(Layout.BeginNotifySynchronizationScope());
		scopes.Add(Children.BeginNotifySynchronizationScope(false));

		return scopes.WhereNotNull();
	}

	protected virtual DrawingChildList CreateChildList()
	{
		return new DrawingChildList(this);
	}

	/// <summary>
	/// Forwards the list's transition and descendant-media events to this drawing.
	/// </summary>
	protected virtual void InitializeChildList(DrawingChildList children)
	{
		children.ItemsTransitionBegin += HandleItemsTransitionBegin;
		children.DescendantMediaChanged += HandleDescendantMediaChanged;
	}

	/// <summary>
	/// The drawing follows its parent's canvas until UnbindParent removes this handler.
	/// </summary>
	protected virtual void BindParent(CanvasDrawing parent)
	{
		parent.CanvasChanged += HandleParentCanvasChanged;
	}

	protected virtual void UnbindParent(CanvasDrawing parent)
	{
		IsRemoving = false;

		parent.CanvasChanged -= HandleParentCanvasChanged;
	}

	/// <summary>
	/// Being on a canvas holds one reference, so joining the first canvas can run
	/// OnFirstReferenceAdded. Transforms are recomputed against the new context.
	/// </summary>
	protected virtual void BindCanvas(Canvas canvas)
	{
		AddReference();
		CanvasContext = canvas.CanvasContext;
		UpdateTransforms();
	}

	protected virtual void UnbindCanvas(Canvas canvas)
	{
		RemoveReference();
	}

	/// <summary>
	/// Hooks and references the brush under SyncLock. OnMediaChanged and UpdateHitMode run after
	/// the lock is released.
	/// </summary>
	protected virtual void OnFirstReferenceAdded(CancellationToken token)
	{
		using (TimedLocker.Lock(SyncLock))
		{
			if (MediaBrush is MediaBrush mediaBrush)
			{
				Guard.IsNotNull(mediaBrush.Media, "media");
				mediaBrush.Changed += HandleMediaChanged;

				// OnLastReferenceRemoved() will remove this reference.
				mediaBrush.AddReference(token);
			}
		}

		if (MediaBrush != null)
			OnMediaChanged();

		UpdateHitMode();
	}

	/// <summary>
	/// Undoes OnFirstReferenceAdded and drops this drawing's and its style's platform instances.
	/// </summary>
	protected virtual void OnLastReferenceRemoved()
	{
		using (TimedLocker.Lock(SyncLock))
		{
			if (MediaBrush is MediaBrush mediaBrush)
			{
				mediaBrush.Changed -= HandleMediaChanged;
				try
				{
					mediaBrush.RemoveReference();
				}
				catch (InvalidOperationException) { } // Reduced to zero. Just ignore this
			}
		}

		InvalidatePlatformInstance(true);
		Style.InvalidatePlatformInstances(true);
	}

	/// <summary>
	/// Raises the non-generic interface event first, then the generic one, then OnChanged.
	/// </summary>
	protected virtual void OnChildCollectionChanged
	(
		ICollectionChanges<CanvasDrawing> changes,
		IReadOnlyArray<CanvasDrawing> items
	)
	{
		Notifier.RaiseEvent(ChildCollectionBaseChanged, new CollectionChangeEventArgs(changes));
		Notifier.RaiseEvent(ChildCollectionChanged, CollectionChangeEventArgs.Create(changes));
		OnChanged();
	}

	protected virtual void OnDescendantCollectionChanged
	(
		ICollectionChanges<CanvasDrawing> changes,
		IReadOnlyArray<CanvasDrawing> items
	)
	{
		Notifier.RaiseEvent(DescendantCollectionBaseChanged, new CollectionChangeEventArgs(changes));
		Notifier.RaiseEvent(DescendantCollectionChanged, CollectionChangeEventArgs.Create(changes));
		OnChanged();
	}

	protected void OnChildrenTransitionBegin(TransitionEventArgs e)
	{
		Notifier.RaiseEvent(ChildrenTransitionBegin, e, true).HandleFaulted();
	}

	protected virtual void OnZIndexChanged()
	{
		Notifier.RaiseEvent(ZIndexChanged);
		OnChanged();
	}

	protected virtual void OnVisibleChanged()
	{
		Notifier.RaiseEvent(VisibleChanged);
		OnChanged();
	}

	/// <summary>
	/// Media resolution is refreshed only while someone holds a reference, and only when the
	/// resolution transform moved. Children are always updated so that they follow this drawing.
	/// </summary>
	protected virtual void OnTransformChanged(LayoutTransformChanges changes)
	{
		if (TryHoldReferenceIfAny(out var reference))
		{
			using (reference)
			{
				if (changes.DidTransformToResolutionChange)
				{
					UpdateMediaResolution();
				}
			}
		}

		foreach (var child in ReadOnlyChildren)
			child.UpdateTransforms();
	}

	/// <summary>
	/// Runs under one suspension scope so that hit mode, bounds, opacity and blend-mode updates
	/// notify together. Bounds are recalculated only when the stroke thickness actually changed.
	/// </summary>
	protected virtual void OnStyleChanged()
	{
		using (BeginNotifySuspensionScope())
		{
			UpdateHitMode();

			float thickness = this.GetStrokeThickness();

			if (!thickness.IsEquivalent(_lastStrokeThickness))
			{
				_lastStrokeThickness = thickness;
				RecalculateBounds();
			}

			float opacity = Style.Opacity;

			if (opacity != _lastOpacity)
			{
				_lastOpacity = opacity;
				OnOpacityChanged();
			}

			var blendMode = Style.BlendMode;

			if (blendMode != _lastBlendMode)
			{
				_lastBlendMode = blendMode;
				Notifier.RaiseEvent(BlendModeChanged);
			}

			OnChanged();
		}
	}

	/// <summary>
	/// Only drawings with media take part. The stroke viewport tracks Bounds, which include the
	/// stroke, while the fill viewport tracks the bare shape bounds. Both are grown by Overscan,
	/// and a FitLayout's full size is kept equal to the media size.
	/// </summary>
	protected virtual void OnBoundsChanged()
	{
		if (!TryGetMediaSize(out var mediaSize))
			return;

		var strokeBounds = Bounds;
		var strokeViewport = this.GetStroke()?.Brush as IHasViewport;

		var fillBounds = Shape.Bounds;
		var fillViewport = this.GetFill() as IHasViewport;

		var fullMediaSize = mediaSize;
		var fitLayout = Layout as FitLayout;
		var overscan = Overscan;

		if (!overscan.IsEquivalentToZero())
		{
			strokeBounds = strokeBounds.Expand(overscan);
			fillBounds = fillBounds.Expand(overscan);
		}

		if (strokeViewport == null && fillViewport == null && fitLayout == null)
			return;

		using (BeginNotifySuspensionScope())
		{
			if (strokeViewport != null)
			{
				strokeViewport.Viewport.FullSize = fullMediaSize;
				strokeViewport.Viewport.Bounds = strokeBounds;
			}

			if (fillViewport != null)
			{
				fillViewport.Viewport.FullSize = fullMediaSize;
				fillViewport.Viewport.Bounds = fillBounds;
			}

			if (Layout is FitLayout fitLayout2)
			{
				if (!fitLayout2.FitRange.FullSize.IsEquivalent(mediaSize))
					fitLayout2.FitRange.FullSize = mediaSize;
			}
		}
	}

	protected virtual void OnShapeChanging()
	{
		RecalculateBounds();
	}

	protected virtual void OnOpacityChanged()
	{
		Notifier.RaiseEvent(OpacityChanged);
		OnChanged();
	}

	protected virtual void OnEffectsChanged()
	{
		Notifier.RaiseEvent(EffectsChanged);
		OnChanged();
	}

	/// <summary>
	/// A non-media brush or a brush with failed media leaves MediaBrush as it was. The render cache
	/// is marked invalid either way.
	/// </summary>
	protected virtual void OnFillChanged(ChangeEventArgs<Brush> e)
	{
		if (e.Value is MediaBrush brush && brush.Media is { IsFailed: false, } )
			MediaBrush = brush;

		IsRenderCacheInvalidated = true;
	}

	#endregion

	#region Private

	private void OnShapeChanged()
	{
		using (BeginNotifySuspensionScope())
		{
			OnShapeChanging();

			Notifier.RaiseEvent(ShapeChanged);
			OnChanged();
		}
	}

	/// <summary>
	/// Raises MediaChanged at once and runs the resolution update on the thread pool.
	/// </summary>
	protected virtual void OnMediaChanged()
	{
		Notifier.RaiseEvent(MediaChanged);

		Task.Run(UpdateMediaResolution).HandleFaulted();
	}

	/// <summary>
	/// Arrows use their stroked outline. Other shapes use Shape.Bounds grown by half the stroke
	/// thickness, so a stroke of 4 adds 2. Zero size before or after growing returns false.
	/// </summary>
	protected virtual bool TryGetBounds(out Extent bounds)
	{
		float strokeThickness = this.GetStrokeThickness();
		var shape = Shape;

		bounds = shape?.Bounds ?? default;

		if (shape is Arrow arrow)
			bounds = arrow.ToOutline(strokeThickness).Bounds;

		if (bounds.Size.IsEquivalentToZero())
			return false;

		bounds = bounds.Inflate(strokeThickness / 2);

		if (bounds.Size.IsEquivalentToZero())
			return false;

		return true;
	}

	#region Initialization	

	/// <summary>
	/// Lets subclasses supply the list through CreateChildList and hook it through
	/// InitializeChildList before first use.
	/// </summary>
	private DrawingChildList CreateChildListInternal()
	{
		var children = CreateChildList();

		InitializeChildList(children);

		return children;
	}

	#endregion

	/// <summary>
	/// A root drawing gets an empty sibling array and a disposable that does nothing. Otherwise the
	/// parent's child-list SyncRoot stays locked until the scope is disposed.
	/// </summary>
	private IDisposable BeginArrangedSiblingsLockScope(out IReadOnlyArray<CanvasDrawing> siblings, out CanvasDrawing? parent)
	{
		parent = Parent;
		siblings = GetArrangedChildren(parent);

		if (parent == null)
			return EmptyDisposable.Instance;

		return TimedLocker.Lock(parent.Children.SyncRoot);
	}

	/// <summary>
	/// Asks the brush to provide media at least at the pixel size this drawing currently needs on
	/// the canvas.
	/// </summary>
	private void UpdateMediaResolution()
	{
		if (this.MediaBrush is MediaBrush mediaBrush &&
			TryGetMediaResolution(out var resolution))
			mediaBrush.EnsureResolution(resolution);
	}

	private void HandleShapeChanged(object? sender, EventArgs e)
	{
		OnShapeChanged();
	}

	private void HandleEffectChanged(object? sender, EventArgs e)
	{
		OnEffectsChanged();
	}

	/// <summary>
	/// Unhooks the removed effects so that they stop raising EffectsChanged here.
	/// </summary>
	private void HandleEffectsRemoved(object? sender, ItemsEventArgs<Effect> e)
	{
		foreach (var item in e.Items)
			item.Changed -= HandleEffectChanged;

		OnEffectsChanged();
	}

	private void HandleEffectsAdded(object? sender, ItemsEventArgs<Effect> e)
	{
		foreach (var item in e.Items)
			item.Changed += HandleEffectChanged;

		OnEffectsChanged();
	}

	private void HandleStyleChanged(object? sender, EventArgs e)
	{
		OnStyleChanged();
	}

	private void HandleFillChanged(object? sender, ChangeEventArgs<Brush> e)
	{
		OnFillChanged(e);
	}

	private void HandleMediaChanged(object? sender, EventArgs e)
	{
		OnMediaChanged();
	}

	/// <summary>
	/// Child lists forward media changes of their descendants here through
	/// HandleDescendantMediaChanged.
	/// </summary>
	protected virtual void OnDescendantMediaChanged(ICollectionChanges<IMedia> changes)
	{
		Notifier.RaiseEvent(DescendantMediaChanged, CollectionChangeEventArgs.Create(changes));
		OnChanged();
	}

	private void HandleParentCanvasChanged(object? sender, EventArgs e)
	{
		// If the parent moves to another canvas, then move to that canvas too.
		Canvas = Parent?.Canvas;
	}

	private void HandleItemsTransitionBegin(object? sender, TransitionEventArgs e)
	{
		OnChildrenTransitionBegin(e);
	}

	private void HandleLayoutChanged(object? sender, EventArgs e)
	{
		UpdateTransforms();
	}

	private void HandleParentTransformToCanvasChanged(object? sender, EventArgs e)
	{
		UpdateTransforms();
	}

	private void HandleDescendantMediaChanged(object? sender, CollectionChangeEventArgs<IMedia> e)
	{
		OnDescendantMediaChanged(e.Changes);
	}

	#endregion

	#region Class Methods

	/// <summary>
	/// Only children with CanUserArrange take part, ordered by ZIndex and then Id. A null parent
	/// yields an empty array.
	/// </summary>
	private static IReadOnlyArray<CanvasDrawing> GetArrangedChildren(CanvasDrawing? parent)
	{
		return
			parent?.ReadOnlyChildren
				.Where(s => s.CanUserArrange)
				.OrderBy(s => s.ZIndex)
				.ThenBy(s => s.Id)
				.ToReadOnly<CanvasDrawing>() ??
			ReadOnlyArray<CanvasDrawing>.Empty;
	}

	/// <summary>
	/// False when the drawing cannot be arranged, when fewer than two siblings can be arranged, or
	/// when the drawing is already last.
	/// </summary>
	private static bool CanArrangeForwardInternal(CanvasDrawing drawing, IReadOnlyArray<CanvasDrawing> arrangedSiblings)
	{
		if (!drawing.CanUserArrange || arrangedSiblings is null || arrangedSiblings.Count <= 1)
			return false;

		return !ReferenceEquals(arrangedSiblings.Last(), drawing);
	}

	private static bool CanArrangeBackwardInternal(CanvasDrawing drawing, IReadOnlyArray<CanvasDrawing> arrangedSiblings)
	{
		if (!drawing.CanUserArrange || arrangedSiblings is null || arrangedSiblings.Count <= 1)
			return false;

		return !ReferenceEquals(arrangedSiblings.First(), drawing);
	}

	#endregion

	#region ICanvasDrawing

	#region Layout

	protected LayoutTransforms TransformsInternal { get; }

	/// <summary>
	/// The swap happens under SyncLock, and OnMediaChanged runs outside it and only on a real
	/// change. Assigning null when the brush is already null returns early.
	/// </summary>
	protected MediaBrush? MediaBrush
	{
		get => _mediaBrush;
		set
		{
			if (value is null && _mediaBrush is null)
				return;

			MediaBrush? oldValue = default;

			using (TimedLocker.Lock(SyncLock))
			{
				if (!Notifier.SetProperty(ref _mediaBrush, value, ref oldValue))
					return;
			}

			OnMediaChanged();
		}
	}

	public ICanvasContext? CanvasContext
	{
		get => _canvasContext;
		set => Notifier.SetProperty(ref _canvasContext, value);
	}

	[AllowNotifySuspension]
	public int Id
	{
		// An unset Id is assigned from NextId on first read, so reading Id can change the shared
		// counter.
		get => _id == 0 ? (_id = NextId) : _id;
		set => Notifier.SetProperty(ref _id, value);
	}

	public ILayoutTransforms Transforms => TransformsInternal;

	public bool HasParent => Parent is not null;

	/// <summary>
	/// Unconstrained drawings report Extent.Max.
	/// </summary>
	public virtual Extent ConstraintBounds =>
		IsConstrainedToLayoutBounds ?
			Transforms.LayoutBounds :
			Extent.Max;

	/// <summary>
	/// While swapping canvases, an existing reference is held temporarily. Unbinding the old canvas
	/// removes one reference and binding the new canvas adds one, so the hold keeps the count from
	/// reaching zero in between and avoids a needless release and re-acquire of media.
	/// </summary>
	public Canvas? Canvas
	{
		get => _canvas;
		private set
		{
			Canvas? oldValue = default;

			using (TimedLocker.Lock(SyncLock))
			{
				if (!Notifier.SetProperty(ref _canvas, value, ref oldValue))
					return;

				bool isReferenceHeld = TryHoldReferenceIfAny(out var reference);

				try
				{
					if (oldValue != null)
						UnbindCanvas(oldValue);

					if (value != null)
						BindCanvas(value);
				}
				finally
				{
					if (isReferenceHeld && reference != null)
						reference.Dispose();
				}
			}

			Notifier.RaiseEvent(CanvasChanged);
			OnPropertyChanged();
		}
	}

	/// <summary>
	/// The canvas always follows the parent; clearing the parent clears the canvas. Parent and
	/// canvas bindings change under SyncLock.
	/// </summary>
	public CanvasDrawing? Parent
	{
		get => _parent;
		set
		{
			CanvasDrawing? oldValue = default;

			using (TimedLocker.Lock(SyncLock))
			{
				if (!Notifier.SetProperty(ref _parent, value, ref oldValue))
					return;

				if (oldValue != null)
					UnbindParent(oldValue);

				if (value != null)
				{
					BindParent(value);

					Canvas = value.Canvas;
				}
				else
				{
					Canvas = null;
				}
			}

			OnPropertyChanged();
		}
	}

	IParent? IHasParent.Parent => Parent;

	public Layout Layout
	{
		// Reading Layout creates and assigns the default layout, which also subscribes to it and
		// runs UpdateTransforms.
		get => _layout ?? (Layout = CreateDefaultLayout());
		set
		{
			Layout? oldValue = default;

			// The setter moves the Changed subscription from the old layout to the new one and
			// recomputes transforms.
			if (!Notifier.SetProperty(ref _layout, value, ref oldValue))
				return;

			if (oldValue != null)
				oldValue.Changed -= HandleLayoutChanged;

			value.Changed += HandleLayoutChanged;

			UpdateTransforms();

			OnPropertyChanged();
		}
	}

	[AllowNotifySuspension]
	public Shape? Mask
	{
		get => _mask;
		set
		{
			Shape? oldValue = default;

			if (!Notifier.SetProperty(ref _mask, value, ref oldValue, false))
				return;

			OnPropertyChanged();
		}
	}

	[AllowNotifySuspension]
	public int ZIndex
	{
		get => _zIndex;
		set
		{
			int oldValue = default;

			if (!Notifier.SetProperty(ref _zIndex, value, ref oldValue))
				return;

			OnZIndexChanged();
			OnPropertyChanged();
		}
	}

	public bool IsVisible
	{
		get => _isVisible;
		set
		{
			bool oldValue = default;

			if (!Notifier.SetProperty(ref _isVisible, value, ref oldValue))
				return;

			OnVisibleChanged();
			OnPropertyChanged();
		}
	}

	public bool IsRemoving
	{
		get => _isRemoving;
		set
		{
			bool oldValue = default;

			if (!Notifier.SetProperty(ref _isRemoving, value, ref oldValue))
				return;

			OnPropertyChanged();
		}
	}

	[AllowNotifySuspension]
	public string DisplayName
	{
		get => _displayName;
		set => Notifier.SetProperty(ref _displayName, value);
	}

	/// <summary>
	/// Takes the largest blur radius among non-feathered blur effects. For example, a feathered
	/// blur of 5 and a plain blur of 8 give 8, and no blur gives 0.
	/// </summary>
	public virtual Thickness Overscan =>
		new
		(
			Effects
				.OfType<BlurEffect>()
				.Select(e => e.UseFeatheredEdges ? 0 : e.BlurRadius)
				.DefaultIfEmpty()
				.Max()
		);

	public bool CanFlatten => Shape.IsOfAnyType<Rectangle, Ellipse>();
	#endregion

	#region Style

	public Style Style { get; }

	public Shape? Shape
	{
		get => _shape;
		set
		{
			Shape? oldValue = default;

			// Moves the Changed subscription to the new shape. The shape-changed work and the
			// property notification run under one suspension scope.
			if (!Notifier.SetProperty(ref _shape, value, ref oldValue))
				return;

			if (oldValue is not null)
				oldValue.Changed -= HandleShapeChanged;

			if (value is not null)
				value.Changed += HandleShapeChanged;

			using (BeginNotifySuspensionScope())
			{
				OnShapeChanged();

				OnPropertyChanged();
			}
		}
	}

	/// <summary>
	/// Use this to add custom fields that should affect rendering.
	/// </summary>
	public CanvasDrawingRenderState RenderState
	{
		get => _renderState;
		set
		{
			CanvasDrawingRenderState oldValue = default;

			if (!Notifier.SetProperty(ref _renderState, value, ref oldValue))
				return;

			Notifier.RaiseEvent(RenderStateChanged, ValueChangeEventArgs.Create(value, oldValue));
			OnPropertyChanged();
		}
	}

	public Aspect Aspect => Bounds.Aspect;

	public float RotationDegrees
	{
		get => _rotationDegrees;
		set
		{
			float oldValue = default;

			if (!Notifier.SetProperty(ref _rotationDegrees, value, ref oldValue))
				return;

			OnPropertyChanged();
		}
	}

	/// <summary>
	/// Only pertains to this instance - not the Children.
	/// </summary>
	public Extent Bounds
	{
		get => _bounds;
		private set
		{
			Extent oldValue = default;

			// OnBoundsChanged runs before the Aspect and Bounds notifications, so media viewports
			// are updated by the time listeners see the new values.
			if (!Notifier.SetProperty(ref _bounds, value, ref oldValue))
				return;

			OnBoundsChanged();

			OnPropertyChanged(nameof(Aspect));
			OnPropertyChanged();
		}
	}

	public bool IsRenderCacheInvalidated { get; set; }

	/// <summary>
	/// Requires a shape of non-zero size and at least a fill or a stroke.
	/// </summary>
	public virtual bool IsValid =>
		!Shape.Bounds.Size.IsEquivalentToZero() &&
		(this.HasFill() || this.HasStroke());

	public bool CanArrangeForward => CanArrangeForwardInternal(this, GetArrangedChildren(Parent));

	public bool CanArrangeBackward => CanArrangeBackwardInternal(this, GetArrangedChildren(Parent));
	#endregion

	#region Interaction

	public Interaction? CurrentInteraction { get; private set; }

	public bool IsInteracting => CurrentInteraction is not null;

	/// <summary>
	/// A MediaPane counts as interactive even with every capability flag off.
	/// </summary>
	public bool IsInteractive => CanUserDrag || CanUserPan || CanUserEditVertices || CanUserResize ||
		CanUserSelect || CanUserArrange || CanUserZoom || CanUserCrop || CanUserStretch || this is MediaPane;

	public bool CanUserZoom { get; set; }

	public bool CanUserCrop { get; set; }

	public bool CanUserSelect { get; set; }

	public bool CanUserDrag { get; set; }
	public bool CanUserPan { get; set; }

	public bool CanUserEditVertices { get; set; }

	public bool CanUserResize { get; set; }

	public bool CanUserStretch { get; set; }

	public bool CanUserArrange { get; set; }
	public HittablePart HitMode { get; protected set; }

	public bool IsConstrainedToLayoutBounds { get; set; }
	#endregion

	#region ICompositeRoot, ICompositeReference

	[ListenToFields(false)]
	public IMedia? Media => MediaBrush?.Media;
	#endregion

	#region ICompositeChild, ICompositeReferencer

	public bool HasChildren => ChildCount > 0;

	/// <summary>
	/// Reports zero without building the child list.
	/// </summary>
	public int ChildCount => _children?.IsValueCreated == true ? Children.Count : 0;

	/// <remarks>
	/// This is the generic version.
	/// </remarks>
	public DrawingChildList Children => _children.Value;

	IReadOnlyArray<CanvasDrawing> IParent<CanvasDrawing>.Children => ReadOnlyChildren;

	IReadOnlyArray<IChild> IHasChildren.Children => ReadOnlyChildren;

	IReadOnlyArray<IChild> IHasDescendants.Descendants => Descendants;

	/// <summary>
	/// A read-only view of <see cref="Children"/>.
	/// </summary>
	public IReadOnlyArray<CanvasDrawing> ReadOnlyChildren =>
		ChildCount == 0 ? ReadOnlyArray<CanvasDrawing>.Empty : Children.ReadOnly;

	public IReadOnlyArray<CanvasDrawing> Descendants =>
		ChildCount == 0 ? ReadOnlyArray<CanvasDrawing>.Empty : Children.Descendants;
	#endregion

	#region IList

	/// <summary>
	/// Forwards the end of each batch of changes, and each descendant change, to the owning
	/// drawing. The owner then raises its events and OnChanged.
	/// </summary>
	public abstract class DrawingChildListInternal<TChild> : DescendantList<CanvasDrawing, TChild, CanvasDrawing>
		where TChild : CanvasDrawing
	{
		protected DrawingChildListInternal(CanvasDrawing owner)
			: base(owner) { }
		protected DrawingChildListInternal(CanvasDrawing owner, Func<IndexedList<TChild>, ListIndex<TChild>>? indexFactory)
			: base(owner, indexFactory) { }
		protected DrawingChildListInternal() { }
		protected DrawingChildListInternal(Func<IndexedList<TChild>, ListIndex<TChild>>? indexFactory)
			: base(indexFactory) { }

		protected override void OnEndChangingOverride(ICollectionChanges<TChild> items)
		{
			base.OnEndChangingOverride(items);

			Owner?.OnChildCollectionChanged(items, ReadOnly);
		}

		protected override void OnDescendantCollectionChanged(ICollectionChanges<CanvasDrawing> items)
		{
			base.OnDescendantCollectionChanged(items);

			Owner?.OnDescendantCollectionChanged(items, Descendants);
		}
	}
	#endregion

	#region ISerializable

	DataObjectType ISerializable.Type => _fieldProvider.SerializingType;
	string? ISerializable.SubType => _fieldProvider.SerializingSubType;
	IReadOnlyArray<DataField> ISerializable.DataFields => _fieldProvider.Fields;

	#endregion

	#endregion
}
