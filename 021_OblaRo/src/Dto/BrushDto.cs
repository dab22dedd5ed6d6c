/*
 * Serializes several kinds of brush into one flat XML shape. The constructor tests the source
 * against ColorBrush, LinearGradientBrush, PatternBrush, IHasViewport and MediaBrush in turn, and
 * fills only the matching groups of properties. CopyTo runs the same type tests on the destination
 * and writes back only values that are present. Properties for brush kinds that don't apply stay
 * null.
 */
using OblaRo.Drawing;
using OblaRo.Extensions;
using OblaRo.Collections;
using System.Linq;
using OblaRo.Drawing.Shapes;
using System.Xml.Serialization;
using System.Diagnostics.CodeAnalysis;
using OblaRo.Dto.Drawing;

namespace OblaRo.Dto
{
    [XmlType("Brush")]
    public class BrushDto : CreateableDto<Brush>
    {
        #region Constructors

        public BrushDto() : base("Brush")
        {
        }

        /// <summary>
        /// The checks are separate ifs rather than else-ifs. A brush matching more than one test,
        /// such as a MediaBrush that also implements IHasViewport, has every matching group
        /// captured.
        /// </summary>
        public BrushDto(Brush s) : base(s, "Brush")
        {
            if (s is ColorBrush colorBrush)
            {
                BaseColor = colorBrush.BaseColor.ToDto();
                BlendColor = colorBrush.BlendColor.ToDto();
                IsColorReadOnly = colorBrush.IsColorReadOnly.ToDto();
            }

            if (s is LinearGradientBrush linearGradientBrush)
            {
                GradientBegin = linearGradientBrush.GradientBegin.ToDto();
                GradientEnd = linearGradientBrush.GradientEnd.ToDto();
                Stops = linearGradientBrush.Stops.Select(g => new GradientStopDto(g)).ToArray();
            }

            if (s is PatternBrush patternBrush)
            {
                // Parts is left null when the pattern brush has none, so no empty array is
                // written.
                if (patternBrush.Parts is not null)
                    Parts = patternBrush.Parts.Select(i => new PatternElementDto(i)).ToArray();
            }

            if (s is IHasViewport hasViewport)
            {
                Viewport = new Drawing.ViewportDto(hasViewport.Viewport);
            }

            if (s is MediaBrush mediaBrush)
            {
                RotationDegrees = mediaBrush.Rotation.ToDto();
            }
        }

        #endregion
        #region Methods

        public override void CopyTo(Brush destination, bool deepCopy = false)
        {
            // Parts and stops are appended to the destination's existing collections with
            // AddRange, not swapped in. Copying into a brush that already holds parts or stops
            // therefore adds to them.
            if (destination is PatternBrush patternBrush)
            {
                if (Parts.TryCreateEach(out var parts))
                    patternBrush.Parts.AddRange(parts.ToReadOnly());
            }

            if (destination is ColorBrush colorBrush)
            {
                if (IsColorReadOnly.TryGetValue(out var isColorReadOnly))
                    colorBrush.IsColorReadOnly = isColorReadOnly;

                if (BlendColor.TryGetValue(out var blendColor))
                    colorBrush.BlendColor = blendColor;

                if (BaseColor.TryGetValue(out var baseColor))
                    colorBrush.BaseColor = baseColor;
            }

            if (destination is LinearGradientBrush linearGradientBrush)
            {
                if (Stops.TryCreateEach(out var stops))
                    linearGradientBrush.Stops.AddRange(stops.ToReadOnly());

                if (GradientBegin.TryGetValue(out var gradientBegin))
                    linearGradientBrush.GradientBegin = gradientBegin;

                if (GradientEnd.TryGetValue(out var gradientEnd))
                    linearGradientBrush.GradientEnd = gradientEnd;
            }

            // The viewport DTO is turned into a viewport object. That object is then copied into
            // the destination's own Viewport instance instead of being assigned to it.
            if (destination is IHasViewport hasViewport)
            {
                if (Viewport.TryCreate(out var viewport))
                    viewport.CopyTo(hasViewport.Viewport);
            }

            if (destination is MediaBrush mediaBrush)
            {
                // RotationDegrees is written to MediaBrush.Rotation exactly as stored, with no
                // unit conversion in either direction.
                if (RotationDegrees.TryGetValue(out var rotationDegrees))
                    mediaBrush.Rotation = rotationDegrees;
            }
        }

        #endregion
        #region Properties

        public ValueDto<bool>? IsColorReadOnly { get; set; }
        public ValueDto<Color>? BaseColor { get; set; }
        public ValueDto<Color>? BlendColor { get; set; }
        public ValueDto<Spatial.Point>? GradientBegin { get; set; }
        public ValueDto<Spatial.Point>? GradientEnd { get; set; }
        public GradientStopDto[]? Stops { get; set; }
        public PatternElementDto[]? Parts { get; set; }
        public ValueDto<float>? RotationDegrees { get; set; }
        public Drawing.ViewportDto? Viewport { get; set; }

        #endregion
    }
}
