/*
 * Records edits to one drawing as before and after snapshots and can write either one back. Each
 * change serializes the drawing's current state as its final value when it is built. The initial
 * value comes from the caller or, if none is given, is the final one, so an omitted previous value
 * counts as unchanged. Layout changes extend style changes and apply style, then layout, then
 * shape. The static Apply helpers rebuild typed objects from a snapshot and copy them onto the
 * drawing.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using OblaRo.Data;
using OblaRo.Drawing.Shapes;

namespace OblaRo.Drawing;

public class DrawingLayoutChange : DrawingStyleChange
{
  public DrawingLayoutChange(CanvasDrawing drawing, IDataObject? previousLayout = null, 
      IDataObject? previousShape = null, IDataObject? previousStyle = null)
    : base(drawing, previousStyle)
  {
    FinalLayout = drawing.Layout.ToDataObject();
    FinalShape = drawing.Shape.ToDataObject();

    InitialLayout = previousLayout ?? FinalLayout;
    InitialShape = previousShape ?? FinalShape;

    var shapeHasChanged = !InitialShape.IsEquivalent(FinalShape);
    var layoutHasChanged = !InitialLayout.IsEquivalent(FinalLayout);
    // HasChanges already holds the base class's style comparison, so a difference in any one of
    // style, shape or layout is enough.
    HasChanges = HasChanges || shapeHasChanged ||  layoutHasChanged;
  }
  
  public IDataObject InitialLayout { get; }
  public IDataObject InitialShape { get; }
  public IDataObject FinalLayout { get; }
  public IDataObject FinalShape { get; }

  protected override async Task OnApplyInitial(ICanvasList content)
  {
    await base.OnApplyInitial(content);
    ApplyLayout(InitialLayout, Drawing);
    ApplyShape(InitialShape, Drawing);
  }

  protected override async Task OnApplyFinal(ICanvasList content)
  {
    await base.OnApplyFinal(content);
    ApplyLayout(FinalLayout, Drawing);
    ApplyShape(FinalShape, Drawing);
  }
}

public class DrawingStyleChange : DrawingChange
{
  public DrawingStyleChange(CanvasDrawing drawing, IDataObject? previousStyle) : base(drawing)
  {
    FinalStyle = drawing.Style.ToDataObject();
    InitialStyle = previousStyle ?? FinalStyle;
    HasChanges = !InitialStyle.IsEquivalent(FinalStyle);
  }
  
  public IDataObject InitialStyle { get; }
  public IDataObject FinalStyle { get; }
  
  protected override Task OnApplyInitial(ICanvasList content)
  {
    ApplyStyle(InitialStyle, Drawing);
    return Task.CompletedTask;
  }

  protected override Task OnApplyFinal(ICanvasList content)
  {
    ApplyStyle(FinalStyle, Drawing);
    return Task.CompletedTask;
  }
}

public class DrawingPropertyChange : DrawingChange
{
  public DrawingPropertyChange(CanvasDrawing drawing,
    bool? previousVisibility = null, int? previousZIndex = null)
    : base(drawing)
  {
    // A null drawing gives hidden and z-index 0 as its final values.
    FinalVisibility = drawing?.IsVisible ?? false;
    FinalZIndex = drawing?.ZIndex ?? 0;

    InitialVisibility = previousVisibility ?? FinalVisibility;
    InitialZIndex = previousZIndex ?? FinalZIndex;
    HasChanges = FinalVisibility != InitialVisibility || FinalZIndex != InitialZIndex;
  }

  protected bool InitialVisibility { get; }
  protected bool FinalVisibility { get; }
  
  protected int InitialZIndex { get; }
  protected int FinalZIndex { get; }

  protected override Task OnApplyInitial(ICanvasList content)
  {
    Drawing.ZIndex = InitialZIndex;
    Drawing.IsVisible = InitialVisibility;
    return Task.CompletedTask;
  }

  protected override Task OnApplyFinal(ICanvasList content)
  {
    Drawing.ZIndex = FinalZIndex;
    Drawing.IsVisible = FinalVisibility;
    return Task.CompletedTask;
  }
}

public class DrawingChange : CanvasChange
{
  public DrawingChange(CanvasDrawing drawing)
  {
    Drawing = drawing;
  }
  
  protected CanvasDrawing Drawing { get; }
  
  /// <summary>
  /// This is 0 when there is no drawing.
  /// </summary>
  public int DrawingId => Drawing?.Id ?? 0;

  public static void ApplyStyle(IDataObject style, CanvasDrawing target)
  {
    // If the snapshot cannot be turned into a Style, the drawing's style is left as it is.
    if (style.TryCreateInstance<Style>(out var typedStyle))
    {
      // A filled snapshot copied onto a filled target uses the FilledStyle overload; any other
      // pairing copies through the base Style, even when the types differ.
      if (typedStyle is FilledStyle fStyle && target.Style is FilledStyle fTargetStyle)
      {
        fStyle.CopyTo(fTargetStyle, true, true);
      }
      else
      {
        typedStyle.CopyTo(target.Style, true);
      }
    }
  }

  public static void ApplyLayout(IDataObject layout, CanvasDrawing target)
  {
    if (layout.TryCreateInstance<Layout>(out var typedLayout))
    {
      // When the runtime types match, values are copied into the existing layout instance;
      // otherwise the instance itself is replaced. A snapshot that fails to deserialize changes
      // nothing.
      if (typedLayout.GetType() == target.Layout.GetType())
      {
        typedLayout.CopyTo(target.Layout, true);
      }
      else
      {
        target.Layout = typedLayout;
      }
    }
  }

  public static void ApplyShape(IDataObject shape, CanvasDrawing target)
  {
    if (shape.TryCreateInstance<Shape>(out var typedShape))
    {
      // Shapes follow the same rule as layouts: copy into the existing shape when the types match,
      // otherwise swap in the new instance.
      if (typedShape.GetType() == target.Shape.GetType())
      {
        typedShape.CopyTo(target.Shape, true, false);
      }
      else
      {
        target.Shape = typedShape;
      }
    }
  }
}
