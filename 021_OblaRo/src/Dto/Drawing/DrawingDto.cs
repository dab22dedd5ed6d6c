/*
 * Serializes any canvas drawing using only the shared base fields, and sets the inherited Type to
 * null.
 */
using System.Xml.Serialization;
using OblaRo.Drawing;

namespace OblaRo.Dto.Drawing
{
    [XmlType("Drawing")]
    public class DrawingDto : DrawingBaseDto<CanvasDrawing>
    {
        public DrawingDto() { }
        public DrawingDto( CanvasDrawing s ) : base( s ) => Type = null;
    }
}
