/*
 * Provides a drawing whose shape starts as a rectangle and whose foreground bounds are the union
 * of its children's foreground bounds, mapped into this drawing's space and clipped to its mask.
 * When it binds to a canvas or its layout bounds change, the shape is fitted to the layout bounds.
 * While AutoGenerateMask is on, the mask follows the shape each time the shape changes. The
 * generic subclass lets CloneEmpty create an instance of the concrete type through its
 * parameterless constructor.
 */
using OblaRo.Collections;
using OblaRo.Drawing.Shapes;
using OblaRo.Extensions;
using OblaRo.Spatial;
using System;
using System.Linq;

namespace OblaRo.Drawing {
  /// <summary>
  /// Acts as a container for other substructure drawings.
  /// </summary>
  public abstract class DrawingContainer<TSelf> : DrawingContainer where TSelf : DrawingContainer<TSelf>, new() {
    //
    // Constructors
    //
    protected DrawingContainer() { }
    protected DrawingContainer(Shape shape) : base(shape) { }
    protected DrawingContainer(ICanvasContext canvasContext) : base(canvasContext) { }

    public override CanvasDrawing CloneEmpty() => new TSelf();
  }

  /// <summary>
  /// Acts as a container for other substructure drawings.
  /// </summary>
  public class DrawingContainer : CanvasDrawing<FilledStyle>, IDrawingContainer {
    //
    // Constructors
    //
    public DrawingContainer(ICanvasContext canvasContext)
      : base(canvasContext) {
      Initialize();
    }

    public DrawingContainer(FilledStyle style, ICanvasContext canvasContext)
      : base(style, canvasContext) {
      Initialize();
    }

    protected DrawingContainer(Shape shape) : base(shape) {
      Initialize();
    }

    protected DrawingContainer() {
      Initialize();
    }

    private void Initialize() {
      Shape = new Rectangle();
    }

    /// <summary>
    /// Each child's bounds pass through its ToParent transform before the union. Example: children
    /// at (0,0,10,10) and (5,5,10,10) give left 0, top 0, right 15, bottom 15; a mask of (2,2,8,8)
    /// then narrows this to (2,2,8,8).
    /// </summary>
    public override Extent GetForegroundBounds() {
      // Without a canvas context, and below when no child has non-empty bounds, the default extent
      // is returned.
      if (CanvasContext == null)
        return default;

      var bounds = Children
        .Select(c => c
          .GetForegroundBounds()
          .Transform(c.Transforms.ToParent))
        .Where(b => !b.IsEmpty)
        .ToReadOnly();

      if (bounds.Count == 0)
        return default;

      var current = bounds[0];

      // Min/Max Union
      float left = current.Left;
      float top = current.Top;
      float right = current.Right;
      float bottom = current.Bottom;

      foreach (var bound in bounds.Skip(1)) {
        if (bound.IsEmpty)
          continue;

        left = Math.Min(bound.Left, left);
        top = Math.Min(bound.Top, top);
        right = Math.Max(bound.Right, right);
        bottom = Math.Max(bound.Bottom, bottom);
      }

      // A missing mask yields the default extent, so the union is returned unclipped.
      var maskBounds = Mask?.Bounds ?? default;

      if (!maskBounds.IsEmpty) {
        left = Math.Max(left, maskBounds.Left);
        top = Math.Max(top, maskBounds.Top);
        right = Math.Min(right, maskBounds.Right);
        bottom = Math.Min(bottom, maskBounds.Bottom);
      }

      return new Extent(left, top, right - left, bottom - top);
    }

    /// <summary>
    /// Called to give this drawing an opportunity to reset its shape.
    /// </summary>
    /// <returns>True if the shape was modified.</returns>
    public override bool ResetShape() {
      var originalShape = Shape
        ?? new Rectangle();

      var bounds = Transforms.LayoutBounds;

      if (bounds.IsEmpty || !originalShape.FitWithinBounds(bounds))
        return false;

      Shape = originalShape;
      return true;
    }

    protected override void BindCanvas(Canvas canvas) {
      base.BindCanvas(canvas);
      // The shape is reset after the base binding has run.
      ResetShape();
    }

    protected override void OnTransformChanged(LayoutTransformChanges changes) {
      // Only a change of layout bounds triggers a reshape, and it happens before the base class is
      // notified.
      if (changes.DidLayoutBoundsChange)
        ResetShape();

      base.OnTransformChanged(changes);
    }

    protected override void OnShapeChanging() {
      // The mask is updated before the base handler runs.
      if (AutoGenerateMask)
        Mask = Shape;

      base.OnShapeChanging();
    }

    public bool AutoGenerateMask {
      get { return _autoGenerateMask; }
      set {
        var _ = Notifier.SetProperty(
          ref _autoGenerateMask,
          value,
          nameof(AutoGenerateMask));
      }
    }

    /// <summary>
    /// Defaults to on, so new containers clip to their own shape unless this is turned off.
    /// </summary>
    private bool _autoGenerateMask = true;
  }
}
