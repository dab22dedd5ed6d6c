/*
 * XML-serializable form of a Viewport, holding its full size and normalized bounds as optional
 * values that can be copied back onto a Viewport.
 */
using OblaRo.Drawing.Shapes;
using OblaRo.Spatial;
using System.Xml.Serialization;
using Size = OblaRo.Spatial.Size;

namespace OblaRo.Dto.Drawing;

[XmlType("Viewport")]
public class ViewportDto : CreateableDto<Viewport>
{
    public ViewportDto()
    {
    }

    public ViewportDto(Viewport s) : base(s)
    {
        FullSize = Dto.Create(s.FullSize);
        NormalizedBounds = Dto.Create(s.NormalizedBounds);
        // The inherited Type is cleared when built from a Viewport.
        Type = null;
    }

    public override void CopyTo(Viewport destination, bool deepCopy = false)
    {
        // Each value is written only when present, so an absent one leaves the destination's
        // existing value in place.
        if (FullSize.TryGetValue(out Size vFullSize))
        {
            destination.FullSize = vFullSize;
        }

        if (NormalizedBounds.TryGetValue(out Extent vNormalizedBounds))
        {
            destination.NormalizedBounds = vNormalizedBounds;
        }
    }

    public ValueDto<Size>? FullSize { get; set; }

    public ValueDto<Extent>? NormalizedBounds { get; set; }
}
