/*
 * Converts a brush to a serializable form and back. The constructor tests the brush against each
 * brush kind and interface it handles and fills only the matching fields, leaving the others null.
 * CopyTo applies the fields that carry values to an existing brush, checked against the
 * destination's own kinds, so each destination receives only the fields its kinds use.
 */
using System.Linq;
using System.Xml.Serialization;
using OblaRo.Drawing;
using OblaRo.Drawing.Shapes;
using OblaRo.Extensions;
using OblaRo.Spatial;

namespace OblaRo.Dto.Drawing
{
    [XmlType("Brush")]
    public class BrushDto : CreateableDto<Brush>
    {
        public BrushDto() : base("Brush") { }

        /// <summary>
        /// The checks are independent ifs, so a brush that matches several kinds or interfaces
        /// records the fields of every match.
        /// </summary>
        public BrushDto( Brush s ) : base( s, "Brush" ) {
            if ( s is ColorBrush cb ) {
                BaseColor = Dto.Create( cb.BaseColor );
                BlendColor = Dto.Create( cb.BlendColor );
                IsColorReadOnly = Dto.Create( cb.IsColorReadOnly );
            }

            if ( s is LinearGradientBrush gb ) {
                GradientBegin = Dto.Create( gb.GradientBegin );
                GradientEnd = Dto.Create( gb.GradientEnd );
                Stops = gb.Stops.Select( g => new GradientStopDto( g ) ).ToArray();
            }

            // Parts is checked for null on the source brush. A pattern brush without parts leaves
            // the Parts array null.
            if ( s is PatternBrush pb && pb.Parts != null )
                Parts = pb.Parts.Select( i => new PatternElementDto( i ) ).ToArray();

            if ( s is IHasViewport viewportBrush )
                Viewport = new ViewportDto( viewportBrush.Viewport );

            if ( s is MediaBrush mediaBrush )
                RotationDegrees = Dto.Create( mediaBrush.Rotation );
        }

        /// <summary>
        /// No base CopyTo is called here; only the kind-specific fields are applied, each one only
        /// when it yields a value, so absent fields leave the destination's current setting
        /// untouched.
        /// </summary>
        public override void CopyTo( Brush destination, bool deepCopy = false ) {
            // Pattern parts and gradient stops are appended with AddRange to the destination's
            // existing collections rather than replacing them.
            if ( destination is PatternBrush patternBrush )
                if ( Parts.TryCreateEach( out var parts, false ) )
                    patternBrush.Parts.AddRange( parts.ToReadOnly() );

            if ( destination is ColorBrush colorBrush ) {
                if ( IsColorReadOnly.TryGetValue( out var isReadOnly ) )
                    colorBrush.IsColorReadOnly = isReadOnly;
                if ( BlendColor.TryGetValue( out var c1 ) )
                    colorBrush.BlendColor = c1;
                if ( BaseColor.TryGetValue( out var c2 ) )
                    colorBrush.BaseColor = c2;
            }

            if ( destination is LinearGradientBrush linearGradient ) {
                if ( Stops.TryCreateEach( out var stops, false ) )
                    linearGradient.Stops.AddRange( stops.ToReadOnly() );
                if ( GradientBegin.TryGetValue( out var begin ) )
                    linearGradient.GradientBegin = begin;
                if ( GradientEnd.TryGetValue( out var end ) )
                    linearGradient.GradientEnd = end;
            }

            // The viewport is copied into the destination's existing Viewport object rather than
            // assigned.
            if ( destination is IHasViewport destinationViewport && Viewport.TryCreate( out var viewport ) )
                viewport.CopyTo( destinationViewport.Viewport );

            // The media brush's Rotation is stored under the name RotationDegrees and written back
            // to Rotation.
            if ( destination is MediaBrush mediaBrush && RotationDegrees.TryGetValue( out var rotationDegrees ) )
                mediaBrush.Rotation = rotationDegrees;
        }

        public ValueDto<bool> IsColorReadOnly { get; set; }
        public ValueDto<Color> BaseColor { get; set; }
        public ValueDto<Color> BlendColor { get; set; }
        public ValueDto<Point> GradientBegin { get; set; }
        public ValueDto<Point> GradientEnd { get; set; }
        public GradientStopDto[] Stops { get; set; }
        public PatternElementDto[] Parts { get; set; }
        public ValueDto<float> RotationDegrees { get; set; }
        public ViewportDto Viewport { get; set; }
    }
}
