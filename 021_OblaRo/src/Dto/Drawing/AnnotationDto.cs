/*
 * Converts an annotation to a serializable form and back. The constructor lets the base class
 * capture the shared drawing state and then fills extra fields by testing which annotation
 * subtypes the object is. CopyTo runs the base copy and then writes those fields onto an existing
 * annotation. Callout corner radius and stroke thickness live inside the Shape and Style DTOs that
 * the base constructor builds, so the base constructor has to run before the callout code.
 */
using System.Linq;
using System.Xml.Serialization;
using OblaRo.Drawing;
using OblaRo.Drawing.Annotations;
using OblaRo.Drawing.Effects;
using OblaRo.Extensions;

namespace OblaRo.Dto.Drawing
{
    [XmlType("Annotation")]
    public class AnnotationDto : DrawingBaseDto<Annotation>
    {
        public AnnotationDto() : base("Annotation") { }

        /// <summary>
        /// The subtype checks are separate ifs rather than else-ifs, so an object that matches
        /// several annotation types records the fields of each.
        /// </summary>
        public AnnotationDto( Annotation annotation ) : base( annotation, "Annotation" ) {
            if ( annotation is CalloutAnnotation callout ) {
                Source = new DrawingDto( callout.Source );
                // Children are converted recursively: each child becomes its own AnnotationDto and
                // gets the same subtype handling.
                Annotations = callout.Children.Annotations.ReadOnly.SelectToArray( a => new AnnotationDto( a ) );
                IsSyncingAnnotationsWithMedia = Dto.Create( callout.IsSyncingAnnotationsWithMedia );
                if ( callout.Connector != null )
                    Connector = new DrawingDto( callout.Connector );
                // Corner radius and stroke thickness have no fields of their own and are stored on
                // the Shape and Style DTOs. When Style or its Stroke is null, the thickness is not
                // recorded.
                if ( Shape != null )
                    Shape.CornerRadius = Dto.Create( callout.CornerRadius );
                if ( Style?.Stroke != null )
                    Style.Stroke.Thickness = Dto.Create( callout.StrokeThickness );
            }

            if ( annotation is TextAnnotation textAnnotation )
                Text = Dto.Create( textAnnotation.Text );

            // MediaEffects stays null, rather than becoming an empty array, when the annotation
            // has no media effects.
            if ( annotation.MediaEffects.Any() ) {
                MediaEffects = annotation.MediaEffects.Select( e => new EffectDto( e ) ).ToArray();
            }
        }

        /// <summary>
        /// The base copy runs first, so Id, z-order, style, layout, shape and effects are in place
        /// before the subtype fields are applied.
        /// </summary>
        public override void CopyTo( Annotation destination, bool deepCopy = false ) {
            base.CopyTo( destination, deepCopy );

            if ( destination is TextAnnotation textAnnotation && Text.TryGetValue( out var text ) )
                textAnnotation.Text = text;

            if ( destination is CalloutAnnotation callOut ) {
                // Connector and Source are copied into the callout's existing connector and source
                // objects instead of replacing them.
                if ( Connector.TryCreate( out var connector ) )
                    connector.CopyTo( callOut.Connector );
                if ( Source.TryCreate( out var source ) )
                    source.CopyTo( callOut.Source );
                // These read back from Shape and Style, where the constructor put them. The
                // comparison with true treats a missing Shape, Style or Stroke as no value.
                if ( Shape?.CornerRadius.TryGetValue( out var cornerRadius ) == true )
                    callOut.CornerRadius = cornerRadius;
                if ( Style?.Stroke?.Thickness.TryGetValue( out var strokeThickness ) == true )
                    callOut.StrokeThickness = strokeThickness;
            }

            // The sync flag is set before the children are considered. While the annotation syncs
            // its annotations with media, the serialized children are not added.
            if ( destination is AnnotatedAnnotation annotatedAnnotation ) {
                if ( IsSyncingAnnotationsWithMedia != null )
                    annotatedAnnotation.IsSyncingAnnotationsWithMedia = IsSyncingAnnotationsWithMedia.Value;
                if ( !annotatedAnnotation.IsSyncingAnnotationsWithMedia
                    && Annotations.TryCreateEach( out var annotations, false ) )
                    annotatedAnnotation.Children.AddRange( annotations );
            }

            // Media effects, like the children above, are appended with AddRange to whatever the
            // destination already holds.
            if ( MediaEffects.TryCreateEach( out var mediaEffects, false ) )
                destination.MediaEffects.AddRange( mediaEffects );
        }

        public EffectDto[] MediaEffects { get; set; }
        public ValueDto<bool> IsSyncingAnnotationsWithMedia { get; set; }
        public DrawingDto Connector { get; set; }
        public DrawingDto Source { get; set; }
        public AnnotationDto[] Annotations { get; set; }
        public StringDto Text { get; set; }
    }
}
