/*
 * Converts a gradient stop's colours, read-only flag and offset into value holders and writes them
 * back onto an existing stop; BrushDto uses it for linear gradient stops.
 */
using System.Xml.Serialization;
using OblaRo.Drawing;

namespace OblaRo.Dto.Drawing
{
    [XmlType("GradientStop")]
    public class GradientStopDto : CreateableDto<GradientStop>
    {
        /// <summary>
        /// Unlike the other DTOs here, neither constructor passes a type-name suffix to the base.
        /// </summary>
        public GradientStopDto() { }

        public GradientStopDto( GradientStop s ) {
            BaseColor = Dto.Create( s.BaseColor );
            BlendColor = Dto.Create( s.BlendColor );
            IsColorReadOnly = Dto.Create( s.IsColorReadOnly );
            Offset = Dto.Create( s.Offset );
        }

        /// <summary>
        /// Each field is applied only when it yields a value, so missing fields leave the stop
        /// unchanged. The read-only flag is set before the colours.
        /// </summary>
        public override void CopyTo( GradientStop destination, bool deepCopy = false ) {
            if ( IsColorReadOnly.TryGetValue( out var c ) )
                destination.IsColorReadOnly = c;
            if ( BaseColor.TryGetValue( out var baseColor ) )
                destination.BaseColor = baseColor;
            if ( BlendColor.TryGetValue( out var blendColor ) )
                destination.BlendColor = blendColor;
            if ( Offset.TryGetValue( out var offset ) )
                destination.Offset = offset;
        }

        public ValueDto<Color> BaseColor { get; set; }
        public ValueDto<Color> BlendColor { get; set; }
        public ValueDto<bool> IsColorReadOnly { get; set; }
        public ValueDto<float> Offset { get; set; }
    }
}
