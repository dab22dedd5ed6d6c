using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using OblaRo.Spatial;
using OblaRo.Drawing.Shapes;
using OblaRo.Drawing.Effects;
using OblaRo.Logging;
using OblaRo.Utils;
using OblaRo.Collections;
using OblaRo.Extensions;

namespace OblaRo.Drawing.Annotations;

/// <summary>
/// Hidden, non-draggable owner of three part drawings. Source shows the magnified area, Popup is
/// the movable copy users arrange, and Connector joins them. All three are drawn as canvas overlays
/// and kept in sync by Update.
/// </summary>
public class CalloutAnnotation : AnnotatedAnnotation {
	/// <summary>
	/// Source and Connector sit below Popup. With Popup at ZIndex 5, Source gets -995 and Connector
	/// gets -1995.
	/// </summary>
	public const int SourceZIndexOffset = -1000;
	public const int ConnectorZIndexOffset = -2000;

	/// <summary>
	/// Update raises change notifications that can call Update again; this flag makes nested calls
	/// return at once.
	/// </summary>
	private bool _isUpdatingParts;

	public CalloutAnnotation() : this(new Rectangle()) {}

	public CalloutAnnotation(Shape shape) : base(new FilledStyle(), shape) {
		CanUserPan = false;
		CanUserDrag = false;
		IsVisible = false;
		IsConstrainedToLayoutBounds = true;

		Source = new AnnotationDrawing(shape, canHaveChildAnnotations: true, this) {
			Style = { DrawStrokeOverChildren = true },
			IsInteractionIgnored = true
		};

		Connector = new AnnotationDrawing(canHaveChildAnnotations: false, this);

		Popup = new AnnotationDrawing(shape, canHaveChildAnnotations: true, this) {
			CanUserArrange = true,
			CanUserPan = true,
			CanUserDrag = true,
			CanUserResize = true,
			CanUserStretch = true,
			Style = { DrawStrokeOverChildren = true }
		};
	}

	public override void CopyTo(CanvasDrawing destination, bool doNotIncludeChildren, bool doNotCopyMedia, bool copyPlatformInstanceReference, bool deepCopy) {
		// Copy the parent before the xformed children to allow the parent transforms to update
		base.CopyTo(destination, doNotIncludeChildren, doNotCopyMedia, copyPlatformInstanceReference, deepCopy);

		if (destination is CalloutAnnotation d) {
			Connector.CopyTo(d.Connector, true, true);
			d.StrokeThickness = StrokeThickness;
			d.CornerRadius = CornerRadius;
			// Update reads StrokeThickness and CornerRadius, so they are copied first.
			d.Update();
		}
	}

	private bool IsDefaultLayoutInitialized { get; set; }
	private FitLayout? DefaultLayout { get; set; }

	private AnnotationDrawing? Popup { get; }
	public AnnotationDrawing? Connector { get; }
	public AnnotationDrawing? Source { get; }

	public Size CornerRadius { get; set; }
	public float StrokeThickness { get; set; }

	public override bool CanHaveChildAnnotations => true;
	public override bool CanHaveParentAnnotation => false;
	public bool IsResizing => Popup?.CurrentInteraction is ResizeInteraction;

	public new FilledStyle Style => (FilledStyle)base.Style!;

	public override bool UpdateTransforms() {
		Update();

		var layoutable = Popup?.Transforms;
		// The callout's own transforms mirror the popup's layout size and to-parent transform.
		// This returns false when there is no popup.
		return layoutable is not null && TransformsInternal.Update(layoutable.LayoutSize, layoutable.ToParent).DidAnyChange;
	}

	protected override void BindCanvas(Canvas? canvas) {
		base.BindCanvas(canvas);

		AddOverlays(canvas!);
		Update();
	}

	protected override void UnbindCanvas(Canvas? canvas) {
		RemoveOverlays(canvas!);
		base.UnbindCanvas(canvas);
	}

	protected override void BindParent(AnnotatedDrawing parent) {
		base.BindParent(parent);
		parent.ShapeChanged += HandleParentMediaChanged;
		parent.Transforms.TransformToCanvasChanging += HandleParentTransformToCanvasChanging;
		Update();
	}

	protected override void UnbindParent(AnnotatedDrawing parent) {
		base.UnbindParent(parent);
		parent.ShapeChanged -= HandleParentMediaChanged;
		parent.Transforms.TransformToCanvasChanging -= HandleParentTransformToCanvasChanging;
	}

	public override CanvasDrawing CloneEmpty() => new CalloutAnnotation();

	protected override bool TryGetBounds(out Extent bounds) {
		var popupBounds = Popup?.Bounds ?? default;

		// Hit bounds are the popup's whenever it has any extent.
		if (!popupBounds.IsEmpty) {
			bounds = popupBounds;
			return true;
		}
		return base.TryGetBounds(out bounds);
	}

	protected override void OnShapeChanging() {
		base.OnShapeChanging();
		Update();
	}

	protected override void OnChildCollectionChanged(ICollectionChanges<CanvasDrawing> changes, IReadOnlyArray<CanvasDrawing> items) {
		base.OnChildCollectionChanged(changes, items);

		using (BeginNotifySuspensionScope(true)) {
			SyncChildrenChanges(changes, Source!);
			SyncChildrenChanges(changes, Popup!);
		}
	}

	/// <summary>
	/// Part changes flow back into the callout, which re-syncs both parts. Clones whose Id is
	/// already present are skipped, so an add is not duplicated.
	/// </summary>
	protected void OnPartChildrenChanged(ICollectionChanges<CanvasDrawing> changes) => SyncChildrenChanges(changes, this);

	protected override void OnMediaChanged() {
		base.OnMediaChanged();
		UpdateFill();
	}

	protected override IEnumerable<NotifySuspensionScope> PropagateSuspension() {
		var scopes = base.PropagateSuspension();

		// Suspension and synchronization also cover the parts, so their notifications are held
		// together with the callout's.
		if (Popup is { } popup) {
			scopes = scopes.Append(popup.BeginNotifySuspensionScope(true));
		}
		if (Source is { } source) {
			scopes = scopes.Append(source.BeginNotifySuspensionScope(true));
		}
		if (Connector is { } connector) {
			scopes = scopes.Append(connector.BeginNotifySuspensionScope(true));
		}

		return scopes;
	}

	protected override IEnumerable<NotifySynchronizationScope> PropagateSynchronization() {
		var scopes = base.PropagateSynchronization();

		if (Popup is { } popup) {
			scopes = scopes.Append(popup.BeginNotifySynchronizationScope(true));
		}
		if (Source is { } source) {
			scopes = scopes.Append(source.BeginNotifySynchronizationScope(true));
		}
		if (Connector is { } connector) {
			scopes = scopes.Append(connector.BeginNotifySynchronizationScope(true));
		}

		return scopes;
	}

	protected sealed override Layout CreateDefaultLayout() {
		var layout = new FitLayout {
			HorizontalAlign = HorizontalAlign.Fit,
			VerticalAlign = VerticalAlign.Fit,
			Fit = Fit.Stretched
		};
		// Kept so Update can tell the default layout apart and arrange it once.
		DefaultLayout = layout;
		return layout;
	}

	protected override void OnOpacityChanged() {
		base.OnOpacityChanged();

		var opacity = Style.Opacity;
		foreach (var part in new AnnotationDrawing?[] { Connector, Source, Popup }) {
			if (part is not null) {
				part.Style.Opacity = opacity;
			}
		}
	}

	protected override void OnVisibleChanged() {
		Update();
		base.OnVisibleChanged();
	}

	protected override void OnZIndexChanged() {
		if (Popup is { } popup) {
			// Popup follows the callout; UpdateZIndex then reads the value back from Popup, so
			// both stay equal.
			popup.ZIndex = ZIndex;
		}

		base.OnZIndexChanged();
	}

	protected override void OnFirstReferenceAdded(CancellationToken token) {
		Popup!.ZIndexChanged += HandlePopupZIndexChanged;
		Popup!.ChildCollectionChanged += HandlePartChildrenChanged;
		Popup!.Children.ItemInteractionEnd += HandlePartItemInteractionEnd;
		Source!.Children.ItemInteractionEnd += HandlePartItemInteractionEnd;

		// Handlers attach only while the callout is referenced, and OnLastReferenceRemoved
		// detaches the same set.
		token.ThrowIfCancellationRequested();
		Update();
		base.OnFirstReferenceAdded(token);
	}

	protected override void OnLastReferenceRemoved() {
		Popup!.ZIndexChanged -= HandlePopupZIndexChanged;
		Popup!.ChildCollectionChanged -= HandlePartChildrenChanged;
		Popup!.Children.ItemInteractionEnd -= HandlePartItemInteractionEnd;
		Source!.Children.ItemInteractionEnd -= HandlePartItemInteractionEnd;
		base.OnLastReferenceRemoved();
	}

	private void Update() {
		// Does nothing without a parent or while already updating.
		if (Parent is not { } parent || _isUpdatingParts) {
			return;
		}

		try {
			_isUpdatingParts = true;

			using (BeginNotifySynchronizationScope(true))
			using (BeginNotifySuspensionScopeLocked(true)) {
				// Initialize the layout
				var layout = Layout as FitLayout ?? (FitLayout)CreateDefaultLayout();
				Layout = layout;

				// The first arrangement happens only for the default layout. InitializeLayout
				// returns false until media and bounds are known, so later Updates retry it.
				var initializeArrangment = ReferenceEquals(layout, DefaultLayout) && !IsDefaultLayoutInitialized;
				if (initializeArrangment) {
					IsDefaultLayoutInitialized = InitializeLayout(layout);
				}

				UpdatePopup(layout);
				UpdateSource(parent);
				// The connector is built from the popup and source transforms, so it must come
				// after both.
				UpdateConnector();

				if (initializeArrangment) {
					BringForward(true);
				}

				UpdateFill();
				UpdateZIndex();
			}
		} finally {
			_isUpdatingParts = false;
		}
	}

	private void UpdatePopup(FitLayout layout) {
		Popup!.Shape = Shape; // This must be done after the layout is created
		Popup.Mask = Shape;
		Popup.Style.Opacity = Style.Opacity; // Transparency management
		Popup.Layout = layout;
		var popupBounds = Popup.Transforms.LayoutBounds;

		Popup.UpdateTransforms();

		var fromCanvas = Popup.Transforms.ToCanvas.Inverse;

		// Update the stroke
		var stroke = Style.Stroke;
		// Thickness is given in canvas units and converted to popup-local units. With the popup
		// scaled 2x on the canvas, a thickness of 4 becomes 2, so it looks the same on screen. A
		// negative result drops the stroke.
		var strokeThickness = fromCanvas.Transform(StrokeThickness);

		if (stroke is not null && strokeThickness >= 0) {
			stroke = new Stroke {
				Thickness = strokeThickness,
				Brush = stroke.Brush,
				JointStyle = CornerRadius.IsEmpty ? StrokeJointStyle.Miter : StrokeJointStyle.Round
			};
			Popup.Style.Stroke = stroke;
		} else {
			Popup.Style.Stroke = null;
		}

		// General corner radius
		if (Shape is Rectangle rect) {
			// Corner radius gets the same canvas-to-local conversion.
			rect.CornerRadius = fromCanvas.Transform(CornerRadius);
		}

		// Update effects
		var effects = Effects.ReadOnly;
		// Popup effects are the parent's effects minus overlay effects, followed by the callout's
		// own. They are replaced only when the lists differ.
		var source = Parent?.Effects.Where(e => e is not OverlayEffect).ToReadOnly() ?? ReadOnlyArray<Effect>.Empty;
		var currentEffects = ReadOnlyArray.Create(source, effects);
		var readOnlyPopupEffects = Popup.Effects.ReadOnly;

		if (currentEffects.Count != readOnlyPopupEffects.Count || !currentEffects.SequenceEqual(readOnlyPopupEffects)) {
			Popup.Effects.SetItems(currentEffects);
		}
	}

	private void UpdateSource(CanvasDrawing parent) {
		var source = Source!;
		source.Style.Stroke = null; // Post processors must mask stroke over children
		var shape = Shape;
		var mask = Mask ?? shape;

		// Assume content transforms for rectangular shapes is intentional, making
		// the matching mask callout rectangular also
		if (shape.IsRectangular) {
			shape = new Rectangle(shape.Bounds);
			mask = shape;
		}

		// callout is dereferenced only when overlay is non-null, which implies callout is non-null
		// too.
		var callout = parent.Parent!;
		var overlay = parent.Parent?.Parent;

		// Set the transforms
		var adjustSourceTransforms = false;
		if (overlay is not null) { // In case this is the zoom and pan overlay
			// In maintaining the same local transforms for source and shape, change the source's layout arranged and layout
			if ((source.Layout as ProxyLayout)?.Source != parent.Transforms) {
				source.Layout = new ProxyLayout(parent.Transforms);
				adjustSourceTransforms = true;
			}

			// Update the source to parent transform
			var layout = parent.Transforms.ToParent;
			var calloutLayout = callout.Transforms.ToParent;
			var sourceToParent = layout.Apply(calloutLayout);
			((ProxyLayout)source.Layout!).ToParentOverride = sourceToParent;

			// The callout shape is a keystone copy of the source
			mask = shape;
		} // Else the zoom/pan/keystone overlay's from-canvas matrix will have been asynchronously updated already!

		// Some fields are only consistently updated in the UI, so do not compare with those
		if (source.Shape?.IsEquivalent(shape) != true) {
			source.Shape = shape;
		}

		if (source.Mask?.IsEquivalent(mask) != true) {
			source.Mask = mask;
		}

		if (!adjustSourceTransforms) {
			source.UpdateTransforms();
		}
	}

	private void UpdateConnector() {
		var connector = Connector!;
		connector.UpdateTransforms();
		// 64 segments are used when there is no canvas context.
		var segments = CanvasContext?.Settings.RoundedShapeSegments ?? Constants.RoundedShapeSegmentsDefault;

		var overlayToParent = Popup!.Transforms.ToParent;
		var overlayFromParent = Source!.Transforms.ToParent;

		// Both outlines are taken into their shared parent space so the connector lies in the same
		// coordinates.
		var overlayShape = Popup.ToOutline(segments).Transform(overlayToParent);
		var mediaShape = Source.ToOutline(segments).Transform(overlayFromParent);
		var connectorShape = BuildConnectorShape(mediaShape, overlayShape);

		// When either outline is empty, the previous connector shape is left in place.
		if (connectorShape is not null) {
			if (connector.Shape?.IsEquivalent(connectorShape) != true) {
				connector.Shape = connectorShape;
			}

			UpdateConnectorBrush(connector.Style.Fill, mediaShape, overlayShape, connectorShape);
			UpdateConnectorBrush(connector.Style.Stroke?.Brush, mediaShape, overlayShape, connectorShape);
		}
	}

	/// <summary>
	/// Returns null if either outline has no points. Uses a convex hull when point counts differ or
	/// both shapes are rectangular. Otherwise it builds a triangle strip pairing point i of each
	/// shape, closed by repeating point 0; two 4-point outlines give 10 strip points.
	/// </summary>
	private Shape? BuildConnectorShape(Shape source, Shape popup) {
		var popupPoints = popup.Points;
		var sourcePoints = source.Points;

		if (popupPoints.Count == 0 || sourcePoints.Count == 0) {
			return null; // Nothing to connect
		}

		if (popupPoints.Count != sourcePoints.Count) {
			return Polygon.CreateConvexHull(source, popup); // Different shapes. Use a convex hull so rectangles connect as expected.
		}

		// Given the expected point appearance order in popupPoints and sourcePoints, if the
		// popup and source shapes are both rectangular, we can simply take their convex hull
		if (source is RectangularShape && popup is RectangularShape) {
			return Polygon.CreateConvexHull(source, popup);
		}

		// Add a trapezoid between each corresponding point. Every 2 steps around the perimeter equals a convex shape (where
		// two edges per shape won't be converted to fill triangles), otherwise there are n - 1 trapezoids.
		// This TriangleStrip will be expected to have no self-intersections.
		var trapezoids = new List<Point>();

		for (int i = 0; i < popupPoints.Count; ++i) {
			trapezoids.Add(popupPoints[i]);
			trapezoids.Add(sourcePoints[i]);
		}

		// Close the shape between the first popup and source points
		trapezoids.Add(popupPoints[0]);
		trapezoids.Add(sourcePoints[0]);

		return new TriangleStrip(trapezoids.AsReadOnlyArray());
	}

	/// <summary>
	/// Only linear gradients are adjusted. Ends are normalized to the connector's size, so a source
	/// center 50 units in on a 200-wide connector gives x 0.25.
	/// </summary>
	private void UpdateConnectorBrush(Brush? brush, Shape source, Shape popup, Shape connector) {
		if (brush is not LinearGradientBrush gradient) {
			return;
		}

		var width = connector.Width;
		var height = connector.Height;

		// Locate the relevant extent relations between the connector and each part of the callout
		var sourceRelative = new Extent(
			source.Left - connector.Left, source.Top - connector.Top,
			source.Width, source.Height
		);

		var popupRelative = new Extent(
			popup.Left - connector.Left, popup.Top - connector.Top,
			popup.Width, popup.Height
		);

		var beginX = sourceRelative.Center.X;
		var beginY = sourceRelative.Center.Y;

		var endX = popupRelative.Center.X;
		var endY = popupRelative.Center.Y;

		// Calculate the gradient direction
		// Expect that the source and popup rectangles are always disjoint.
		if (Math.Abs(sourceRelative.Top - popupRelative.Bottom) > Math.Abs(sourceRelative.Bottom - popupRelative.Top)) { // From top to bottom
			beginY = sourceRelative.Top;
			endY = popupRelative.Bottom;
		} else {
			beginY = sourceRelative.Bottom;
			endY = popupRelative.Top;
		}

		gradient.GradientBegin = new Point(beginX / width, beginY / height);
		gradient.GradientEnd = new Point(endX / width, endY / height);
	}

	private void UpdateFill() {
		var f1 = Style.Fill as MediaBrush;
		if (f1 is null) {
			// The callout's fill must be a MediaBrush.
			Guard.Throw(new Exception("Callout must have a media brush"));
		}

		// Skip updating early if the sizes of the viewport or the media are empty
		var bounds = Shape.Bounds;
		if (!f1!.Viewport.FullSize.IsEquivalentToZero() && !f1.MediaSize.IsEquivalentToZero()) {
			// Runs only when both sizes are non-zero. Source and Popup take the callout's fill
			// only if theirs is not already a MediaBrush, and their media is filled in only when
			// null.
			f1.Viewport.FullSize = f1.MediaSize;
			f1.Viewport.Bounds = bounds;

			if (Popup!.Style.Fill is not OblaRo.Drawing.MediaBrush) {
				Popup.Style.Fill = Style.Fill; // Important that fill is duplicated first, so media is not duplicated
			}

			if (Popup?.Style.Fill is MediaBrush f2) {
				f2.Viewport.Bounds = bounds;

				if (f2.Media == null) {
					f2.Media = f1.Media;
				}
			}

			if (Source!.Style.Fill is not OblaRo.Drawing.MediaBrush) {
				Source.Style.Fill = Style.Fill;
			}

			if (Source?.Style.Fill is MediaBrush fs) {
				fs.Viewport.Bounds = bounds;

				if (fs.Media == null) {
					fs.Media = f1.Media;
				}
			}
		}
	}

	private void UpdateZIndex() {
		var source = Source!;
		var connector = Connector!;
		// Popup is what users arrange, so its ZIndex drives the callout's.
		ZIndex = Popup!.ZIndex;

		if (source is not null) {
			source.ZIndex = ZIndex + SourceZIndexOffset;
		}
		if (connector is not null) {
			connector.ZIndex = ZIndex + ConnectorZIndexOffset;
		}
	}

	private void AddOverlays(Canvas canvas) {
		var overlays = canvas?.MediaContainer?.Overlays;
		Guard.IsNotNull(overlays);

		// Sync our existing children to the overlay children
		var existingChildren = ReadOnlyChildren;

		// Existing children are cloned into the parts before the parts join the overlays.
		if (existingChildren.Count > 0) {
			SyncChildrenChanges(ItemChange.Adds(existingChildren), Source!);
			SyncChildrenChanges(ItemChange.Adds(existingChildren), Popup!);
		}

		overlays.AddRange(new[] { Source!, Connector!, Popup! }.AsReadOnlyArray());
	}

	private void RemoveOverlays(Canvas canvas) {
		var overlays = canvas?.MediaContainer?.Overlays;
		Guard.IsNotNull(overlays);
		overlays.RemoveRange(new[] { Source!, Connector!, Popup! }.AsReadOnlyArray());
	}

	/// <summary>
	/// Returns false when there is no parent or media size, or when shape, canvas or media bounds
	/// are empty.
	/// </summary>
	private bool InitializeLayout(FitLayout layout) {
		// Note we need the source and shape data type to be in the same
		// bounds and not just the same aspect ratio
		if (Parent is not { } parent || !parent.TryGetMediaSize(out var mediaSize)) {
			return false;
		}

		var shapeBounds = Bounds;
		var canvasBounds = Canvas?.Bounds ?? default;

		if (shapeBounds.IsEmpty || canvasBounds.IsEmpty || mediaSize.IsEmpty) {
			return false;
		}

		Guard.IsNotNull(Canvas);

		// Initial arrangement of the popup based on the grid bounds and media grid size
		var settings = Canvas.CanvasContext.Settings.ToolSettings.CalloutSettings;
		var margin = settings.PopupMargin;
		var arrangement = shapeBounds;

		// Fit in the canvas if it exceeds the canvas bounds, in which case it should
		// be scaled similarly to media in the media container. While it won't be exactly
		// the same, it mimics media above and beyond the canvas.
		if (arrangement.Aspect.Ratio > canvasBounds.Aspect.Ratio) {
			var height = arrangement.Width / canvasBounds.Aspect.Ratio;
			arrangement = new Extent(arrangement.X, arrangement.Center.Y - height / 2, arrangement.Width, height);
		} else {
			var width = arrangement.Height * canvasBounds.Aspect.Ratio;
			arrangement = new Extent(arrangement.Center.X - width / 2, arrangement.Y, width, arrangement.Height);
		}

		// The margin is given in canvas units and scaled to the arrangement. A margin of 20 on a
		// 1920-wide canvas becomes about 1.85 on a 178-wide arrangement.
		var arrangedMargin = new Thickness(
			margin.Left / canvasBounds.Width * arrangement.Width,
			margin.Top / canvasBounds.Height * arrangement.Height,
			margin.Right / canvasBounds.Width * arrangement.Width,
			margin.Bottom / canvasBounds.Height * arrangement.Height
		);

		arrangement = arrangement.Expand(arrangedMargin);

		// Layout the popup
		using (layout.BeginNotifySuspensionScope(true)) {
			layout.FitRange.FullSize = mediaSize;
			// The fit range is the largest square inside the expanded arrangement.
			layout.FitRange.Bounds = arrangement.LargestInsideSquare;
		}

		return true;
	}

	/// <summary>
	/// Only annotations are synced. Removals go first; adds are cloned unless the target cannot
	/// hold them or already has that Id.
	/// </summary>
	private static void SyncChildrenChanges(ICollectionChanges<CanvasDrawing> changes, AnnotatedDrawing to) {
		var ids = to.ReadOnlyChildren.Select(c => c.Id).ToArray();
		var added = changes.Added.ToReadOnlyWhereOfType<Annotation>();
		var removed = changes.Removed.ToReadOnlyWhereOfType<Annotation>();

		var addedClones = added.Where(a => to.CanHaveAnnotation(a) && !ids.Contains(a.Id)).SelectClonesToReadOnly(false).ToReadOnly();

		to.Children.RemoveRange(removed);
		to.Children.AddRange(addedClones);
	}

	private void HandlePartChildrenChanged(object sender, CollectionChangeEventArgs<CanvasDrawing> e) => OnPartChildrenChanged(e.Changes);

	private void HandlePopupZIndexChanged(object sender, EventArgs e) => UpdateZIndex();

	private void HandleParentMediaChanged(object sender, EventArgs e) => Update();

	private void HandleParentTransformToCanvasChanging(object sender, EventArgs e) => Source.UpdateTransforms();

	private void HandlePartItemInteractionEnd(object sender, ItemEventArgs<CanvasDrawing> e) {
		// Sync the part with the others
		var source = this.FindFirstMedia()?.Children.ReadOnly.Where(c => c.Id == e.Item.Id) ?? ReadOnlyArray<CanvasDrawing>.Empty;
		var popup = Popup?.Children.ReadOnly.Where(c => c.Id == e.Item.Id);
		var callout = Children.ReadOnly.Where(c => c.Id == e.Item.Id);
		var source2 = Source?.Children.ReadOnly.Where(c => c.Id == e.Item.Id);

		// Every other drawing sharing the interacted item's Id, across the media, callout, popup
		// and source children, receives a copy of its state.
		foreach (var drawing in source.Concat(callout).Concat(popup!).Concat(source2!).Where(a => a != e.Item).ToReadOnly()) {
			// Use Copy instead of Update, which will discard shape and layout properties, etc.
			e.Item.CopyTo(drawing, false);
		}
	}
};
