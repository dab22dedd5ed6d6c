/*
 * Canvas drawing with a default filled style whose layout is a PositionedLayout, exposed typed so
 * owners can shift it by X.
 */
using OblaRo.Spatial;

namespace OblaRo.Drawing;

public class TimelineContentContainer : CanvasDrawing<FilledStyle>
{
   public TimelineContentContainer(ICanvasContext ctx)
      : base(new FilledStyle(), ctx)
   {
   }

   protected override Layout CreateDefaultLayout()
   {
      return new PositionedLayout();
   }

   public PositionedLayout Layout
   {
      get => (PositionedLayout)base.Layout;
   }
}
