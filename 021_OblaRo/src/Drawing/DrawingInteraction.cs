/*
 * Records a drawing's shape, layout and style as data objects when an interaction begins, so that
 * cancelling restores them and ending yields one change that holds the starting state. OnEnd
 * clears the snapshots; if any of the three was missing, no change is produced.
 */
using OblaRo.Data;
using OblaRo.Extensions;
using System;

namespace OblaRo.Drawing {
  public class DrawingInteraction : Interaction<CanvasDrawing> {
    public override void Begin(CanvasDrawing target, ICanvasContext canvasContext, Action<bool> endedCallback) {
      // Snapshots are taken before the base Begin runs, so they hold the state from before any
      // base-level begin handling.
      _targetInitialShape = target.Shape?.ToDataObject();
      _targetInitialLayout = target.Layout?.ToDataObject();
      _targetInitialStyle = target.Style?.ToDataObject();

      base.Begin(target, canvasContext, endedCallback);
    }

    protected override void OnCancel() {
      var target = Target;

      if (target is null)
        return;

      var style = _targetInitialStyle;
      var layout = _targetInitialLayout;
      var shape = _targetInitialShape;

      // Style, then layout, then shape are reapplied, each only when a snapshot exists.
      if (style is not null)
        DrawingChange.ApplyStyle(style, target);

      if (layout is not null)
        DrawingChange.ApplyLayout(layout, target);

      if (shape is not null)
        DrawingChange.ApplyShape(shape, target);
    }

    protected override CanvasChange OnEnd() {
      var target = Target;
      var style = _targetInitialStyle;
      var layout = _targetInitialLayout;
      var shape = _targetInitialShape;

      _targetInitialShape = null;
      _targetInitialLayout = null;
      _targetInitialStyle = null;

      // A missing target or any missing snapshot yields CanvasChange.None instead of a partial
      // change.
      return target is null ||
        style is null ||
        shape is null ||
        layout is null
          ? CanvasChange.None
          : new DrawingLayoutChange(
            target,
            layout,
            shape,
            style);
    }

    private IDataObject _targetInitialStyle;
    private IDataObject _targetInitialShape;
    private IDataObject _targetInitialLayout;
  }
}
