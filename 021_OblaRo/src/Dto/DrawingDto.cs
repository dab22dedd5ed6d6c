/*
 * Maps canvas drawings to DTOs that XmlSerializer can write. DrawingBaseDto captures the id,
 * z-order, shape, style, layout and effects shared by drawing kinds, and DrawingDto is the
 * concrete form for a plain CanvasDrawing. CopyTo writes these values back onto an existing
 * drawing.
 */
using System.Linq;
using System.Xml.Serialization;
using OblaRo.Drawing;
using OblaRo.Drawing.Shapes;
using OblaRo.Dto.Drawing;

namespace OblaRo.Dto
{
  [XmlType("Drawing")]
  public class DrawingDto : DrawingBaseDto<CanvasDrawing>
  {
    public DrawingDto() {}
    
    public DrawingDto(CanvasDrawing s) : base(s, null)
    {
      // Don't include the type name.
      Type = default;
    }
  }

  public abstract class DrawingBaseDto<TDrawing> : CreateableDto<TDrawing> where TDrawing : CanvasDrawing
  {
    protected DrawingBaseDto() {}
    
    protected DrawingBaseDto(string omitTypeNameSuffix) : base(omitTypeNameSuffix) {}
    
    protected DrawingBaseDto(TDrawing s, string omitTypeNameSuffix = null) : base(s, omitTypeNameSuffix)
    {
      Id = s.Id;
      Shape = new ShapeDto(s.Shape);
      Style = new StyleDto(s.Style);
      ZIndex = s.ZIndex;
      Layout = new LayoutDto(s.Layout);

      // Effects stays null when the drawing has none, so XmlSerializer writes no Effects element.
      if (s.Effects.Any())
        Effects = s.Effects.Select(e => new EffectDto(e)).ToArray();
    }

    public override void CopyTo(TDrawing destination, bool deepCopy = false)
    {
      // Id and ZIndex are plain ints and are copied unconditionally; if the XML lacks them, they
      // arrive as 0.
      destination.Id = Id;
      destination.ZIndex = ZIndex;

      // Style is copied into the destination's existing style object and passes deepCopy on, while
      // Layout and Shape are replaced outright.
      if (Style.TryCreate(out var style))
        style.CopyTo(destination.Style, deepCopy);

      if (Layout.TryCreate(out var layout))
        destination.Layout = layout;

      if (Shape.TryCreate(out var shape))
        destination.Shape = shape;

      if (Effects.TryCreateEach(out var effects, false))
        destination.Effects.SetItems(effects);
    }

    public int Id { get; set; }
    public StyleDto Style { get; set; }
    public ShapeDto Shape { get; set; }
    public int ZIndex { get; set; }
    public EffectDto[] Effects { get; set; }
    public LayoutDto Layout { get; set; }
  }
}
