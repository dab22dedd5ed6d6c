/*
 * Holds settable drawing options, four flags defaulting to false and a region collection that
 * stays null until assigned.
 */
using OblaRo.Spatial;

namespace OblaRo.Drawing;

public class SkiaDrawingParameters
{

   public bool            DoNotTransformRoot    { get; set; }
   public ExtentCollection InvalidatedRegions    { get; set; }
   public bool            ForceAll              { get; set; }
   public bool            UseClipRectForMedia   { get; set; }
   public bool            ApplyTextLayoutOffset { get; set; }

}
