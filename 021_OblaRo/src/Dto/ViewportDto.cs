/*
 * Serializable form of a Viewport that holds its full size and normalized bounds. The constructor
 * captures both, and CopyTo writes each one back only when the DTO holds it, so a missing element
 * keeps the destination's current value.
 */
using System.Xml.Serialization;
using System.Xml.XPath;
using OblaRo.Drawing.Shapes;
using OblaRo.Spatial;

namespace OblaRo.Dto
{
    [XmlType("Viewport")]
    public class ViewportDto : CreateableDto<Viewport>
    {
        public ViewportDto()
        {
        }

        public ViewportDto(Viewport s) : base(s)
        {
            this.FullSize = Dto.Create(s.FullSize);
            this.NormalizedBounds = Dto.Create(s.NormalizedBounds);
#pragma warning disable 612
            this.Type = null;
#pragma warning restore 612
        }

        public override void CopyTo(Viewport destination, bool deepCopy = false)
        {
            if (FullSize.TryGetValue(out var fullSize))
            {
                destination.FullSize = fullSize;
            }

            if (NormalizedBounds.TryGetValue(out var normalizedBounds))
            {
                destination.NormalizedBounds = normalizedBounds;
            }
        }

        public ValueDto<Size>? FullSize { get; set; }

        public ValueDto<Extent>? NormalizedBounds { get; set; }
    }
}
