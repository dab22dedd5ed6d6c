/*
 * Converts an effect to a serializable form and back, covering drop shadow, blur and overlay
 * effects plus an optional owner id. The constructor fills the fields of each effect kind that
 * matches. CopyTo applies back only the fields that have values, so a DTO built from one kind
 * leaves the other kinds' fields null and unused.
 */
using System.Xml.Serialization;
using OblaRo.Drawing;
using OblaRo.Drawing.Effects;
using OblaRo.Extensions;

namespace OblaRo.Dto.Drawing
{
    [XmlType("Effect")]
    public class EffectDto : CreateableDto<Effect>
    {
        public EffectDto() : base("Effect") { }

        /// <summary>
        /// Some fields are shared between kinds: drop shadow and blur both use BlurRadius, and drop
        /// shadow and overlay both use Color.
        /// </summary>
        public EffectDto( Effect effect ) : base( effect, "Effect" ) {
            if ( effect is DropShadowEffect shadow ) {
                BlurRadius = Dto.Create( shadow.BlurRadius );
                Direction = Dto.Create( shadow.Direction );
                Color = Dto.Create( shadow.Color );
                Depth = Dto.Create( shadow.Depth );
            }

            if ( effect is BlurEffect blur ) {
                BlurChildren = Dto.Create( blur.BlurChildren );
                BlurRadius = Dto.Create( blur.BlurRadius );
                UseFeatheredEdges = Dto.Create( blur.UseFeatheredEdges );
            }

            if ( effect is OverlayEffect overlay )
                Color = Dto.Create( overlay.Color );

            // The effect's owner id is nullable and is recorded only when it has a value.
            if ( effect.OwnerId != null )
                OwnerId = Dto.Create( effect.OwnerId.Value );
        }

        public override void CopyTo( Effect destination, bool deepCopy = false ) {
            // The owner id is applied to every kind of destination before the kind-specific
            // fields.
            if ( OwnerId.TryGetValue( out var ownerId ) )
                destination.OwnerId = ownerId;

            if ( destination is DropShadowEffect shadow ) {

                if ( Depth.TryGetValue( out var shadowDepth ) )
                    shadow.Depth = shadowDepth;
                if ( Direction.TryGetValue( out var direction ) )
                    shadow.Direction = direction;
                if ( BlurRadius.TryGetValue( out var blurRadius ) )
                    shadow.BlurRadius = blurRadius;
                if ( Color.TryGetValue( out var color ) )
                    shadow.Color = color;
            }

            if ( destination is BlurEffect blur ) {
                if ( BlurRadius.TryGetValue( out var blurRadius ) )
                    blur.BlurRadius = blurRadius;
                if ( BlurChildren.TryGetValue( out var blurChildren ) )
                    blur.BlurChildren = blurChildren;
                if ( UseFeatheredEdges.TryGetValue( out var useFeatheredEdges ) )
                    blur.UseFeatheredEdges = useFeatheredEdges;
            }

            // An overlay reads the same Color field that a drop shadow writes and reads.
            if ( destination is OverlayEffect overlay && Color.TryGetValue( out var overlayColor ) )
                overlay.Color = overlayColor;
        }

        public ValueDto<bool> UseFeatheredEdges { get; set; }
        public ValueDto<float> BlurRadius { get; set; }
        public ValueDto<bool> BlurChildren { get; set; }
        public ValueDto<Color> Color { get; set; }
        public ValueDto<float> Depth { get; set; }
        public ValueDto<float> Direction { get; set; }
        public ValueDto<int> OwnerId { get; set; }
    }
}
