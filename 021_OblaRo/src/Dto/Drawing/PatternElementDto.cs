/*
 * Converts a pattern element to a serializable form and back; BrushDto uses it for a pattern
 * brush's parts. Every element carries base and blend colours and a read-only flag. Stripe
 * elements add thickness, gap, angle and offset, and angle and offset are written only when they
 * differ from zero.
 */
using System.Xml.Serialization;
using OblaRo.Drawing;
using OblaRo.Extensions;
using OblaRo.Spatial;

namespace OblaRo.Dto.Drawing
{
    [XmlType("Part")]
    public class PatternElementDto : CreateableDto<PatternElement>
    {
        public PatternElementDto() : base("Element") { }

        public PatternElementDto( PatternElement p ) : base( p, "Element" ) {
            BaseColor = Dto.Create( p.BaseColor );
            BlendColor = Dto.Create( p.BlendColor );
            IsColorReadOnly = Dto.Create( p.IsColorReadOnly );
            if ( p is StripeElement stripe ) {
                Thickness = Dto.Create( stripe.Thickness );
                Gap = Dto.Create( stripe.Gap );
                // An angle equivalent to 0 and an offset equivalent to the zero vector are not
                // recorded, so a plain stripe serializes without them. CopyTo then keeps the
                // destination stripe's own angle and offset.
                if ( !stripe.Angle.IsEquivalent( 0 ) )
                    Angle = Dto.Create( stripe.Angle );
                if ( !stripe.Offset.IsEquivalentToZeroVector() )
                    Offset = Dto.Create( stripe.Offset );
            }
        }

        public override void CopyTo( PatternElement destination, bool deepCopy = false ) {
            // The read-only flag, angle, thickness and gap are tested for null and read through
            // Value, while the colours and offset go through TryGetValue. In both cases an absent
            // field leaves the destination's value as it is.
            if ( IsColorReadOnly != null )
                destination.IsColorReadOnly = IsColorReadOnly.Value;
            if ( BlendColor.TryGetValue( out var blendColor ) )
                destination.BlendColor = blendColor;
            if ( BaseColor.TryGetValue( out var baseColor ) )
                destination.BaseColor = baseColor;

            // A destination that is not a stripe ignores the stripe fields even if the DTO carries
            // them.
            if ( destination is StripeElement stripe ) {
                if ( Angle != null )
                    stripe.Angle = Angle.Value;
                if ( Thickness != null )
                    stripe.Thickness = Thickness.Value;
                if ( Gap != null )
                    stripe.Gap = Gap.Value;
                if ( Offset.TryGetValue( out var offset ) )
                    stripe.Offset = offset;
            }
        }

        public ValueDto<float> Angle { get; set; }
        public ValueDto<Color> BaseColor { get; set; }
        public ValueDto<Color> BlendColor { get; set; }
        public ValueDto<float> Gap { get; set; }
        public ValueDto<Vector> Offset { get; set; }
        public ValueDto<float> Thickness { get; set; }
        public ValueDto<bool> IsColorReadOnly { get; set; }
    }
}
