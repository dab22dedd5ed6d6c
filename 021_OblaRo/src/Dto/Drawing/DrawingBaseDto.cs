/*
 * Holds the state every canvas drawing shares (id, z-order, shape, style, layout and effects) and
 * is the base that the annotation and general drawing DTOs extend. The constructor snapshots a
 * drawing into nested DTOs, and CopyTo writes them back; the derived CopyTo overrides call it
 * before their own fields.
 */
using System.Linq;
using System.Threading;
using OblaRo.Drawing;
using OblaRo.Drawing.Effects;
using OblaRo.Extensions;

namespace OblaRo.Dto.Drawing
{
    public abstract class DrawingBaseDto<TDrawing> : CreateableDto<TDrawing> where TDrawing : CanvasDrawing
    {
        protected DrawingBaseDto() { }
        protected DrawingBaseDto( string omitTypeNameSuffix ) : base( omitTypeNameSuffix ) { }

        protected DrawingBaseDto( TDrawing s, string? omitTypeNameSuffix = null ) : base( s, omitTypeNameSuffix ) {
            Id = s.Id;
            Shape = new ShapeDto( s.Shape );
            Style = new StyleDto( s.Style );
            ZIndex = s.ZIndex;
            Layout = new LayoutDto( s.Layout );

            // Effects stays null when the drawing has none.
            if ( s.Effects.Any() )
                Effects = s.Effects.Select( e => new EffectDto( e ) ).ToArray();
        }

        /// <summary>
        /// Id and ZIndex are plain values and are always overwritten. The nested DTOs are applied
        /// only when they create an object.
        /// </summary>
        public override void CopyTo( TDrawing destination, bool deepCopy = false ) {
            destination.Id = Id;
            destination.ZIndex = ZIndex;

            // The style is copied into the destination's existing style object, while layout and
            // shape are replaced outright by the newly created objects.
            if ( Style.TryCreate( out var style ) )
                style.CopyTo( destination.Style, deepCopy );

            if ( Layout.TryCreate( out var layout ) )
                destination.Layout = layout;

            if ( Shape.TryCreate( out var shape ) )
                destination.Shape = shape;

            if ( Effects.TryCreateEach( out var effects, false ) )
                destination.Effects.SetItems( effects, CancellationToken.None );
        }

        public int Id { get; set; }
        public StyleDto? Style { get; set; }
        public ShapeDto Shape { get; set; }
        public int ZIndex { get; set; }
        public EffectDto[]? Effects { get; set; }
        public LayoutDto Layout { get; set; }
    }
}
