using System.Collections.Immutable;
using System.Xml.Serialization;

namespace OblaRo.Dto.Graphics
{
    // MARK: MediaDto

    /// <summary>
    /// DTO for Media.
    /// </summary>
    [XmlType(Namespace = ObsidianXml.Namespace)]
    public class MediaDto
    {
        /// <summary>
        /// Gets scroll state.
        /// </summary>
        public LayoutDto? ScrollLayout { get; set; }

        /// <summary>
        /// Gets the implicit virtual layout.
        /// </summary>
        public LayoutDto? Layout { get; set; }

        /// <summary>
        /// Gets the media's clipping boundary.
        /// </summary>
        public GeometryDto? Mask { get; set; }

        /// <summary>
        /// Gets spatial layout and rendering properties.
        /// </summary>
        public CameraDto? Camera { get; set; }

        /// <summary>
        /// Gets the media's annotations.
        /// </summary>
        [XmlElement("Annotation")]
        public AnnotationDto[]? Annotations { get; set; }

        /// <summary>
        /// Gets the bounds within the pane.
        /// </summary>
        [XmlAttribute]
        public string? Viewport { get; set; }

        /// <summary>
        /// Gets the background color as a hex string or reserved value ('transparent','opaque')
        /// </summary>
        [XmlAttribute]
        public string? Background { get; set; }

        /// <summary>
        /// Gets the environment preset kind.
        /// </summary>
        [XmlAttribute]
        public string? Environment { get; set; }

        /// <summary>
        /// Gets the custom environment file name.
        /// </summary>
        [XmlAttribute]
        public string? CustomEnvironment { get; set; }

        /// <summary>
        /// Gets id's of hidden nodes
        /// </summary>
        [XmlAttribute]
        public string? HiddenNodes { get; set; }

        /// <summary>
        /// Gets a value indicating whether all fields are nil/default.
        /// </summary>
        [XmlIgnore]
        public bool IsEmpty =>
            this is { ScrollLayout: null, Layout: null, Mask: null, Camera: null, Viewport: null, Background: null } &&
            this.Environment is null && this.CustomEnvironment is null && this.HiddenNodes is null &&
            (this.Annotations is null || this.Annotations.Length == 0);
    }

    /// <summary>
    /// DTO for a virtual camera rig.
    /// </summary>
    [XmlType(Namespace = ObsidianXml.Namespace)]
    public class CameraDto
    {
        /// <summary>
        /// Gets horizontal rotation in radians.
        /// </summary>
        [XmlAttribute]
        public float Yaw { get; set; }

        /// <summary>
        /// Gets vertical rotation in radians.
        /// </summary>
        [XmlAttribute]
        public float Pitch { get; set; }

        /// <summary>
        /// Gets horizontal pan offset.
        /// </summary>
        [XmlAttribute]
        public float PanX { get; set; }

        /// <summary>
        /// Gets vertical pan offset.
        /// </summary>
        [XmlAttribute]
        public float PanY { get; set; }

        /// <summary>
        /// Gets zoom factor.
        /// </summary>
        [XmlAttribute]
        public float Distance { get; set; } = 1.0f;
    }

    /// <summary>
    /// DTO for an Annotation record.
    /// </summary>
    [XmlType(Namespace = ObsidianXml.Namespace)]
    public class AnnotationDto
    {
        /// <summary>
        /// Gets the annotation kind.
        /// </summary>
        [XmlAttribute]
        public string? Kind { get; set; }

        /// <summary>
        /// Gets the unique identifier.
        /// </summary>
        [XmlAttribute]
        public int Id { get; set; }

        /// <summary>
        /// Gets the stacking order index.
        /// </summary>
        [XmlAttribute]
        public int ZIndex { get; set; }

        /// <summary>
        /// Gets the geometry definition.
        /// </summary>
        public GeometryDto? Geometry { get; set; }

        /// <summary>
        /// Gets the visual style settings.
        /// </summary>
        public StyleDto? Style { get; set; }

        /// <summary>
        /// Gets metadata for callouts.
        /// </summary>
        public CalloutDto? Callout { get; set; }
    }

    /// <summary>
    /// DTO for Callout annotation phase display configurations.
    /// </summary>
    [XmlType(Namespace = ObsidianXml.Namespace)]
    public class CalloutDto
    {
        /// <summary>
        /// Gets the identifier of the popup window.
        /// </summary>
        [XmlAttribute]
        public string? PopupWindow { get; set; }

        /// <summary>
        /// Gets the style of the popup window.
        /// </summary>
        public StyleDto? PopupStyle { get; set; }

        /// <summary>
        /// Gets the style of the connector line.
        /// </summary>
        public StyleDto? ConnectorStyle { get; set; }

        /// <summary>
        /// Gets the style of the overlay on the source image.
        /// </summary>
        public StyleDto? SourceOverlayStyle { get; set; }

        /// <summary>
        /// Gets the style of the veil overlay.
        /// </summary>
        public StyleDto? VeilStyle { get; set; }

        /// <summary>
        /// Gets a value indicating whether the veil is hidden.
        /// </summary>
        [XmlAttribute]
        public bool IsVeilHidden { get; set; }
    }

    /// <summary>
    /// DTO for a generic geometric shape.
    /// </summary>
    [XmlType(Namespace = ObsidianXml.Namespace)]
    public class GeometryDto
    {
        /// <summary>
        /// Gets the geometry type.
        /// </summary>
        [XmlAttribute]
        public string? Kind { get; set; }

        /// <summary>
        /// Gets point coordinates as a space-delimited list.
        /// </summary>
        [XmlAttribute]
        public string? Points { get; set; }

        /// <summary>
        /// Gets the bounding box as a comma-delimited list.
        /// </summary>
        [XmlAttribute]
        public string? Bounds { get; set; }

        /// <summary>
        /// Gets the corner radius of the rectangle.
        /// </summary>
        [XmlAttribute]
        public string? CornerRadius { get; set; }

        /// <summary>
        /// Gets the row count of the ruler.
        /// </summary>
        [XmlAttribute]
        public string? Rows { get; set; }

        /// <summary>
        /// Gets the raw path geometry string.
        /// </summary>
        public string? PathData { get; set; }

        /// <summary>
        /// Gets the text metadata.
        /// </summary>
        public TextDto? Text { get; set; }
    }

    /// <summary>
    /// DTO for text style.
    /// </summary>
    [XmlType(Namespace = ObsidianXml.Namespace)]
    public class TextDto
    {
        /// <summary>
        /// Gets the font family name.
        /// </summary>
        [XmlAttribute]
        public string? FontFamily { get; set; }

        /// <summary>
        /// Gets the font size in points.
        /// </summary>
        [XmlAttribute]
        public float FontSize { get; set; }

        /// <summary>
        /// Gets the font weight kind.
        /// </summary>
        [XmlAttribute]
        public string? Weight { get; set; }

        /// <summary>
        /// Gets whether the text is italic.
        /// </summary>
        [XmlAttribute]
        public bool IsItalic { get; set; }

        /// <summary>
        /// Gets whether the text is barred.
        /// </summary>
        [XmlAttribute]
        public bool IsStrikeThrough { get; set; }

        /// <summary>
        /// Gets whether the text is underlined.
        /// </summary>
        [XmlAttribute]
        public bool IsUnderlined { get; set; }

        /// <summary>
        /// Gets the text alignment kind.
        /// </summary>
        [XmlAttribute]
        public string? Alignment { get; set; }

        /// <summary>
        /// Gets the text content.
        /// </summary>
        public string? Content { get; set; }
    }

    /// <summary>
    /// DTO for a complete visual style.
    /// </summary>
    [XmlType(Namespace = ObsidianXml.Namespace)]
    public class StyleDto
    {
        /// <summary>
        /// Gets the overall opacity [0.0, 1.0].
        /// </summary>
        [XmlAttribute]
        public float Opacity { get; set; } = 1.0f;

        /// <summary>
        /// Gets the blend mode kind.
        /// </summary>
        [XmlAttribute]
        public string? BlendMode { get; set; }

        /// <summary>
        /// Gets the fill configuration.
        /// </summary>
        public BrushDto? Fill { get; set; }

        /// <summary>
        /// Gets the stroke configuration.
        /// </summary>
        public StrokeDto? Stroke { get; set; }

        /// <summary>
        /// Gets the head arrowhead decoration.
        /// </summary>
        public ArrowheadDto? HeadDecoration { get; set; }

        /// <summary>
        /// Gets the tail arrowhead decoration.
        /// </summary>
        public ArrowheadDto? TailDecoration { get; set; }

        /// <summary>
        /// Gets the underlay effect.
        /// </summary>
        public UnderlayDto? Underlay { get; set; }
    }

    /// <summary>
    /// DTO for a drop-shadow underlay effect.
    /// </summary>
    [XmlType(Namespace = ObsidianXml.Namespace)]
    public class UnderlayDto
    {
        /// <summary>
        /// Gets the underlay kind.
        /// </summary>
        [XmlAttribute]
        public string? Kind { get; set; }

        /// <summary>
        /// Gets the shadow color in "RRGGBBAA" format.
        /// </summary>
        [XmlAttribute]
        public string? Color { get; set; }

        /// <summary>
        /// Gets the blur amount.
        /// </summary>
        [XmlAttribute]
        public float Blur { get; set; }

        /// <summary>
        /// Gets the comma-delimited x,y offset.
        /// </summary>
        [XmlAttribute]
        public string? Offset { get; set; }

        /// <summary>
        /// Gets the spread size.
        /// </summary>
        [XmlAttribute]
        public float Spread { get; set; }
    }

    /// <summary>
    /// DTO for a content fill paint component.
    /// </summary>
    [XmlType(Namespace = ObsidianXml.Namespace)]
    public class BrushDto
    {
        /// <summary>
        /// Gets the brush kind.
        /// </summary>
        [XmlAttribute]
        public string? Kind { get; set; }

        /// <summary>
        /// Gets the solid color in "RRGGBBAA" format.
        /// </summary>
        [XmlAttribute]
        public string? Color { get; set; }

        /// <summary>
        /// Gets the gradient strength.
        /// </summary>
        [XmlAttribute]
        public float Strength { get; set; }

        /// <summary>
        /// Gets whether the gradient is inverted.
        /// </summary>
        [XmlAttribute]
        public bool Invert { get; set; }

        /// <summary>
        /// Gets the gradient begin coordinate.
        /// </summary>
        [XmlAttribute]
        public string? GradientBegin { get; set; }

        /// <summary>
        /// Gets the gradient end coordinate.
        /// </summary>
        [XmlAttribute]
        public string? GradientEnd { get; set; }

        /// <summary>
        /// Gets the gradient stop parameters.
        /// </summary>
        [XmlElement("Stop")]
        public GradientStopDto[]? Stops { get; set; }
    }

    /// <summary>
    /// DTO for a single gradient color stop.
    /// </summary>
    [XmlType(Namespace = ObsidianXml.Namespace)]
    public class GradientStopDto
    {
        /// <summary>
        /// Gets the color in "RRGGBBAA" format.
        /// </summary>
        [XmlAttribute]
        public string? Color { get; set; }

        /// <summary>
        /// Gets the normalized offset [0.0, 1.0].
        /// </summary>
        [XmlAttribute]
        public float Offset { get; set; }
    }

    /// <summary>
    /// DTO for a path outline treatment.
    /// </summary>
    [XmlType(Namespace = ObsidianXml.Namespace)]
    public class StrokeDto
    {
        /// <summary>
        /// Gets the line thickness.
        /// </summary>
        [XmlAttribute]
        public float Thickness { get; set; }

        /// <summary>
        /// Gets the joint style kind.
        /// </summary>
        [XmlAttribute]
        public string? JointStyle { get; set; }

        /// <summary>
        /// Gets the stroke brush.
        /// </summary>
        public BrushDto? Brush { get; set; }
    }

    /// <summary>
    /// DTO for an Annotation arrowhead.
    /// </summary>
    [XmlType(Namespace = ObsidianXml.Namespace)]
    public class ArrowheadDto
    {
        /// <summary>
        /// Gets width ratio.
        /// </summary>
        [XmlAttribute]
        public float WidthScale { get; set; }

        /// <summary>
        /// Gets length ratio.
        /// </summary>
        [XmlAttribute]
        public float LengthScale { get; set; }

        /// <summary>
        /// Gets notch indentation ratio.
        /// </summary>
        [XmlAttribute]
        public float IndentRatio { get; set; }

        /// <summary>
        /// Gets the max length percentage.
        /// </summary>
        [XmlAttribute]
        public float MaxLengthPercent { get; set; }
    }

    /// <summary>
    /// DTO for a layout configuration.
    /// </summary>
    [XmlType(Namespace = ObsidianXml.Namespace)]
    public class LayoutDto
    {
        /// <summary>
        /// Gets the layout kind.
        /// </summary>
        [XmlAttribute]
        public string? Kind { get; set; }

        /// <summary>
        /// Gets bounding box as a comma-delimited list.
        /// </summary>
        [XmlAttribute]
        public string? Bounds { get; set; }

        /// <summary>
        /// Gets the fitting coordinates comma-delimited list.
        /// </summary>
        [XmlAttribute]
        public string? FitRange { get; set; }

        /// <summary>
        /// Gets the scale mode kind.
        /// </summary>
        [XmlAttribute]
        public string? ScaleMode { get; set; }

        /// <summary>
        /// Gets the horizontal alignment kind.
        /// </summary>
        [XmlAttribute]
        public string? HorizontalAlign { get; set; }

        /// <summary>
        /// Gets the vertical alignment kind.
        /// </summary>
        [XmlAttribute]
        public string? VerticalAlign { get; set; }

        /// <summary>
        /// Gets the layout orientation.
        /// </summary>
        [XmlAttribute]
        public string? Orientation { get; set; }

        /// <summary>
        /// Gets the tile index.
        /// </summary>
        [XmlAttribute]
        public int Index { get; set; }

        /// <summary>
        /// Gets the column count.
        /// </summary>
        [XmlAttribute]
        public int Count { get; set; }

        /// <summary>
        /// Gets the gap size.
        /// </summary>
        [XmlAttribute]
        public float GapSize { get; set; }

        /// <summary>
        /// Gets the comma-delimited begin,end temporal range.
        /// </summary>
        [XmlAttribute]
        public string? Range { get; set; }
    }
}
