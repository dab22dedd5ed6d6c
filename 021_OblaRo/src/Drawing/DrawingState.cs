/*
 * Captures a drawing with a read-only view of its children, and for a ScriptCanvas also its scene,
 * timeline position, active media element, container layouts and visibility flags. Create picks
 * the most specific state type for the drawing at hand.
 */
using OblaRo.Collections;
using OblaRo.Data;
using System;

namespace OblaRo.Drawing {
  public class ScriptCanvasState : DrawingState {
    public ScriptCanvasState(Animation.ScriptCanvas drawing)
      : base(drawing) {

      // With no current scene the index falls back to 0.
      SceneIndex = drawing.CurrentScene?.Index
        ?? 0;

      ScenePosition = drawing.SceneTimeline.Position;
      ActiveMediaElement = drawing.Elements.GetActiveElement(drawing.MediaElementContainer);
      // Layouts are stored as data objects rather than as the live layout objects.
      MediaLayout = drawing.MediaElementContainer.Layout.ToDataObject();
      TextLayout = drawing.TextElementContainer.Layout.ToDataObject();
      VideoLayout = drawing.VideoElementContainer.Layout.ToDataObject();
      IsTextVisible = drawing.TextElementContainer.IsVisible;
      HideAllLinks = drawing.HideAllLinks;
    }

    public bool HideAllLinks { get; }
    public int SceneIndex { get; }
    public TimeSpan ScenePosition { get; }
    public Animation.ScriptElement ActiveMediaElement { get; }
    public IDataObject MediaLayout { get; }
    public IDataObject TextLayout { get; }
    public IDataObject VideoLayout { get; }
    public bool IsTextVisible { get; }

    /// <summary>
    /// The cast holds because the only constructor takes a ScriptCanvas.
    /// </summary>
    public new Animation.ScriptCanvas Drawing
      => (Animation.ScriptCanvas)base.Drawing;
  }

  public class DrawingState {
    //
    // Constructor
    //
    protected DrawingState(CanvasDrawing drawing) {
      Drawing = drawing;
      Children = drawing.Children.ReadOnly;
    }

    public static DrawingState Create(CanvasDrawing d) {
      // Specialized types are tested first; anything else gets the plain state.
      if (d is Animation.ScriptCanvas as_)
        return new ScriptCanvasState(as_);

      // If there are more specializations then list them here in descending order, most-specific first.
      return new DrawingState(d);
    }

    public IReadOnlyArray<CanvasDrawing> Children { get; }
    public CanvasDrawing Drawing { get; }
  }
}
