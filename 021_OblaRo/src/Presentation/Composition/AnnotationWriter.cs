/*
 * Turns a composed pane into sidecar DTOs and sets them on a treatment. Write maps the pane
 * layout, then each media through WriteMedia. WriteMedia writes plain annotations one by one and
 * gathers callout parts by owner id for WriteCallout. All three share the helpers WriteGeometry,
 * WriteStyle, WriteBrush, WriteArrowhead and WriteLayout. Each helper returns null for a kind it
 * has no case for, so that field is left out of the sidecar and the write carries on. The
 * fingerprint is taken from the treatment before the new sidecar is set on it.
 */
using OblaRo.Graphics;
using OblaRo.Graphics.Text;
using OblaRo.Spatial;
using GeometryDto = OblaRo.Dto.Graphics.GeometryDto;
using LayoutDto = OblaRo.Dto.Graphics.LayoutDto;
using MediaDto = OblaRo.Dto.Graphics.MediaDto;
using ObsidianXml = OblaRo.Dto.Graphics.ObsidianXml;
using PaneDto = OblaRo.Dto.Graphics.PaneDto;
using SidecarAnnotationDto = OblaRo.Dto.Graphics.AnnotationDto;
using SidecarBrushDto = OblaRo.Dto.Graphics.BrushDto;
using SidecarStyleDto = OblaRo.Dto.Graphics.StyleDto;
using TreatmentDto = OblaRo.Dto.Drawing.TreatmentDto;

namespace OblaRo.Presentation.Composition;

/// <summary>
/// Writes a pane's annotations into the obsidian sidecar of a treatment file, the form that
/// <see cref="AnnotationLoader"/> reads back: the pane layout, and for each media its layouts,
/// mask, model settings and annotations. A callout is written as one annotation whose source sits
/// with the media and whose popup, connector and source overlay sit among the overlays.
/// </summary>
public class AnnotationWriter
{
    /// <summary>
    /// Sets <paramref name="dto"/>'s sidecar from <paramref name="context"/>, fingerprinted
    /// against the treatment's v4 subtree so a reader knows the sidecar is current.
    /// </summary>
    public void Write(TreatmentDto dto, AnnotationWriterContext context)
    {
        // Media are written in the order context.Media gives them. Every media gets the same
        // overlay list, and WriteCallout picks from it only the parts owned by the callout being
        // written.
        var sidecar = new PaneDto
        {
            PaneLayout = WriteLayout(context.Pane.Layout),
            Media = [.. context.Media.Select(m => WriteMedia(m, context.OverlayParts))]
        };

        // The fingerprint is computed from dto while dto.Obsidian still holds its previous value,
        // and it is stored on the new sidecar before that sidecar is assigned.
        sidecar.Fingerprint = ObsidianXml.ComputeV4Fingerprint(dto);
        dto.Obsidian = sidecar;
    }

    /// <summary>
    /// Plain annotations are written first, then one entry per callout, and the list is sorted by
    /// ZIndex at the end. The media's model settings come from its fill only when that fill is a
    /// Content brush.
    /// </summary>
    private static MediaDto WriteMedia(PaneMedia media, IReadOnlyList<Visual> overlayParts)
    {
        var visual = media.Media;
        var annotations = new List<SidecarAnnotationDto>();

        // A plain annotation is written even when WriteGeometry has no case for its geometry; its
        // Geometry is then null.
        foreach (var child in visual.Children.Where(c => c.IsAnnotation()))
        {
            annotations.Add(new SidecarAnnotationDto
            {
                Kind = child.AnnotationKind(),
                Id = child.ReferenceId,
                ZIndex = child.ZIndex,
                Geometry = WriteGeometry(child.Geometry),
                Style = WriteStyle(child.Style)
            });
        }

        // The parts of one callout share the owner id in their keys; the lowest one with the media
        // is its source, any other its veil.
        var callouts = visual.Children
            .Where(c => c.IsAnnotationPart() && c.Key.TryGetOwnerId(out _))
            .GroupBy(c => c.Key.TryGetOwnerId(out var owner) ? owner : default);
        // Each group's key is the owner id the Where already checked for. Sorting a group
        // ascending by ZIndex is what puts the source at index 0 for WriteCallout.
        foreach (var parts in callouts)
        {
            annotations.Add(WriteCallout(parts.Key, [.. parts.OrderBy(p => p.ZIndex)], overlayParts));
        }

        // Any fill that is not a Content brush makes fill null, so Camera, Background,
        // Environment, CustomEnvironment and HiddenNodes all come out null for that media.
        var fill = visual.Style.Fill as Brush.Content;
        // Mask is left out for an empty clipping mask, and Viewport for empty bounds. OrderBy is
        // stable, so annotations with equal ZIndex keep their order: plain ones before callouts,
        // then callouts in group order.
        return new MediaDto
        {
            Layout = WriteLayout(visual.Layout),
            ScrollLayout = media.Scroller is { } scroller ? WriteLayout(scroller.Layout) : null,
            Mask = visual.ClippingMask is Geometry.Empty ? null : WriteGeometry(visual.ClippingMask),
            Viewport = media.Bounds.IsEmpty ? null : ObsidianXml.Format(media.Bounds),
            Camera = fill?.Camera is { } camera
                ? new Dto.Graphics.CameraDto
                {
                    Yaw = camera.Yaw,
                    Pitch = camera.Pitch,
                    Distance = camera.Distance,
                    PanX = camera.PanX,
                    PanY = camera.PanY
                }
                : null,
            Background = fill?.Background?.ToString(),
            // The default environment and an empty node set are left out, as a reader takes them
            // for unset.
            Environment = fill is { Environment: not default(ModelEnvironment) } ? fill.Environment.ToString() : null,
            CustomEnvironment = string.IsNullOrWhiteSpace(fill?.CustomEnvironment) ? null : fill.CustomEnvironment,
            HiddenNodes = fill is { HiddenNodes.IsEmpty: false } ? fill.HiddenNodes.ToString() : null,
            Annotations = [.. annotations.OrderBy(a => a.ZIndex)]
        };
    }

    /// <summary>
    /// Only the first two media parts are read, as source and veil. The popup, connector and source
    /// overlay are looked up among the overlays by owner and role, and any of them may be absent.
    /// </summary>
    private static SidecarAnnotationDto WriteCallout(Id<Visual> owner, IReadOnlyList<Visual> mediaParts, IReadOnlyList<Visual> overlayParts)
    {
        var source = mediaParts[0];
        var veil = mediaParts.Count > 1 ? mediaParts[1] : null;
        // Overlay parts of other callouts are skipped by comparing owner ids. When several parts
        // share a role, FirstOrDefault takes the first in overlayParts order.
        var overlays = overlayParts.Where(p => p.Key.TryGetOwnerId(out var id) && id == owner).ToList();
        var popup = overlays.FirstOrDefault(p => ZIndexBands.RoleOf(p) == CalloutPartRole.Popup);
        var connector = overlays.FirstOrDefault(p => ZIndexBands.RoleOf(p) == CalloutPartRole.Connector);
        var sourceOverlay = overlays.FirstOrDefault(p => ZIndexBands.RoleOf(p) == CalloutPartRole.SourceOverlay);

        // The popup's place among the popups is kept as the offset within the callout source band.
        var offset = popup is null ? source.ZIndex - ZIndexBands.BandOf(source.ZIndex) : popup.ZIndex - ZIndexBands.BandOf(popup.ZIndex);

        // Example: a popup at ZIndex 2003 whose BandOf is 2000 gives an offset of 3, so the
        // callout is written at CalloutSource + 3. Without a popup, the source's own offset is
        // used. Id comes from the source part, so the callout is read back under the source's
        // reference id. IsVeilHidden is true only when a veil exists and is not visible; with no
        // veil it is false and VeilStyle is null.
        return new SidecarAnnotationDto
        {
            Kind = "Callout",
            Id = source.ReferenceId,
            ZIndex = ZIndexBands.CalloutSource + offset,
            Geometry = WriteGeometry(source.Geometry),
            Style = WriteStyle(source.Style),
            Callout = new Dto.Graphics.CalloutDto
            {
                PopupWindow = popup?.Layout is Layout.Anchored anchored ? ObsidianXml.Format(anchored.NormalizedBounds) : null,
                // The popup and source overlay show the source through a portal that the reader
                // makes again, so their fills are not written.
                PopupStyle = popup is null ? null : WriteStyle(popup.Style with { Fill = Brush.Empty.Instance }),
                ConnectorStyle = connector is null ? null : WriteStyle(connector.Style),
                SourceOverlayStyle = sourceOverlay is null ? null : WriteStyle(sourceOverlay.Style with { Fill = Brush.Empty.Instance }),
                VeilStyle = veil is null ? null : WriteStyle(veil.Style),
                IsVeilHidden = veil is { IsVisible: false }
            }
        };
    }

    /// <summary>
    /// Each known geometry is written under a Kind string with its own fields. Corner radii are
    /// left out when empty, and a Line becomes a two-point list, head then tail.
    /// </summary>
    private static GeometryDto? WriteGeometry(Geometry geometry)
    {
        switch (geometry)
        {
            case Geometry.Rectangle rectangle:
                return new GeometryDto
                {
                    Kind = "Rectangle",
                    Bounds = ObsidianXml.Format(rectangle.Bounds),
                    CornerRadius = rectangle.CornerRadius.IsEmpty ? null : ObsidianXml.Format(rectangle.CornerRadius)
                };
            case Geometry.Ellipse ellipse:
                return new GeometryDto { Kind = "Ellipse", Bounds = ObsidianXml.Format(ellipse.Bounds) };
            case Geometry.Line line:
                return new GeometryDto { Kind = "Line", Points = ObsidianXml.FormatPoints([line.Head, line.Tail]) };
            case Geometry.Polygon polygon:
                return new GeometryDto { Kind = "Polygon", Points = ObsidianXml.FormatPoints(polygon.Vertices) };
            case Geometry.Polyline polyline:
                return new GeometryDto { Kind = "Polyline", Points = ObsidianXml.FormatPoints(polyline.Vertices) };
            case Geometry.TriangleStrip strip:
                return new GeometryDto { Kind = "TriangleStrip", Points = ObsidianXml.FormatPoints(strip.Vertices) };
            case Geometry.RectangleUnion union:
                return new GeometryDto
                {
                    Kind = "RectangleUnion",
                    Rows = ObsidianXml.FormatExtents(union.Rows),
                    CornerRadius = union.CornerRadius.IsEmpty ? null : ObsidianXml.Format(union.CornerRadius)
                };
            case Geometry.Path path:
                return new GeometryDto { Kind = "Path", PathData = path.Data, Bounds = ObsidianXml.Format(path.Bounds) };
            // Text keeps its format as plain values: the font by its persisted name, and weight
            // and alignment by their enum names.
            case Geometry.TextBoundary text:
                return new GeometryDto
                {
                    Kind = "TextBoundary",
                    Bounds = ObsidianXml.Format(text.Bounds),
                    Text = new Dto.Graphics.TextDto
                    {
                        Content = text.Text,
                        FontFamily = text.Format.FontFamily.PersistedName,
                        FontSize = text.Format.FontSize,
                        Weight = text.Format.Weight.ToString(),
                        IsItalic = text.Format.IsItalic,
                        IsStrikeThrough = text.Format.IsStrikeThrough,
                        IsUnderlined = text.Format.IsUnderlined,
                        Alignment = text.Format.Alignment.ToString()
                    }
                };
            default:
                // A geometry the reader cannot make again is not written.
                return null;
        }
    }

    /// <summary>
    /// The fill, arrowheads and underlay are each null when their helper or switch has no case for
    /// them. A style can therefore be written with only opacity and blend mode.
    /// </summary>
    private static SidecarStyleDto WriteStyle(Style style)
    {
        var dto = new SidecarStyleDto
        {
            Opacity = style.Opacity,
            BlendMode = style.BlendMode.ToString(),
            Fill = WriteBrush(style.Fill),
            HeadDecoration = WriteArrowhead(style.LineDecorations.Head),
            TailDecoration = WriteArrowhead(style.LineDecorations.Tail),
            Underlay = style.Underlay switch
            {
                Underlay.Shadow shadow => new Dto.Graphics.UnderlayDto
                {
                    Kind = "Shadow",
                    Color = shadow.Color.ToString(),
                    Blur = shadow.Blur,
                    Offset = ObsidianXml.Format(shadow.Offset.X) + "," + ObsidianXml.Format(shadow.Offset.Y)
                },
                Underlay.Glow glow => new Dto.Graphics.UnderlayDto
                {
                    Kind = "Glow",
                    Color = glow.Color.ToString(),
                    Blur = glow.Blur,
                    Spread = glow.Spread
                },
                _ => null
            }
        };

        // Only a stroke that draws is written; a reader keeps the default stroke without one.
        if (style.HasStroke)
        {
            // Thickness and joint style are written next to the stroke brush, which WriteBrush may
            // still turn into null.
            dto.Stroke = new Dto.Graphics.StrokeDto
            {
                Brush = WriteBrush(style.Stroke.Brush),
                Thickness = style.Stroke.Thickness,
                JointStyle = style.Stroke.JointStyle.ToString()
            };
        }

        return dto;
    }

    /// <summary>
    /// A Content brush is written by kind alone; its camera and scene settings go on the media in
    /// WriteMedia instead. Blur and Pixelate share Strength, holding the blur radius or the cell
    /// size, and Color, holding the tint.
    /// </summary>
    private static SidecarBrushDto? WriteBrush(Brush brush) => brush switch
    {
        Brush.SolidColor solid => new SidecarBrushDto { Kind = "SolidColor", Color = solid.Color.ToString() },
        Brush.Content => new SidecarBrushDto { Kind = "Content" },
        Brush.Blur blur => new SidecarBrushDto { Kind = "Blur", Strength = blur.BlurRadius, Color = blur.Tint.ToString(), Invert = blur.Invert },
        Brush.Pixelate pixelate => new SidecarBrushDto { Kind = "Pixelate", Strength = pixelate.CellSize, Color = pixelate.Tint.ToString(), Invert = pixelate.Invert },
        Brush.LinearGradient gradient => new SidecarBrushDto
        {
            Kind = "LinearGradient",
            GradientBegin = ObsidianXml.Format(gradient.Begin),
            GradientEnd = ObsidianXml.Format(gradient.End),
            Stops = [.. gradient.Stops.Select(s => new Dto.Graphics.GradientStopDto { Color = s.Color.ToString(), Offset = s.Offset })]
        },
        // An empty brush and the portals a reader makes again are not written.
        _ => null
    };

    /// <summary>
    /// Only an Arrowhead decoration is written; a missing head or tail, or any other decoration,
    /// gives null.
    /// </summary>
    private static Dto.Graphics.ArrowheadDto? WriteArrowhead(LineDecoration? decoration) =>
        decoration is LineDecoration.Arrowhead arrowhead
            ? new Dto.Graphics.ArrowheadDto
            {
                WidthScale = arrowhead.WidthScale,
                LengthScale = arrowhead.LengthScale,
                IndentRatio = arrowhead.IndentRatio,
                MaxLengthPercent = arrowhead.MaxLengthPercent
            }
            : null;

    /// <summary>
    /// Anchored and Scrolling layouts keep their normalized bounds or range, and Fit keeps its
    /// normalized view bounds. A null result leaves the pane or media layout unset in the sidecar.
    /// </summary>
    private static LayoutDto? WriteLayout(Layout layout) => layout switch
    {
        Layout.Fit fit => new LayoutDto
        {
            Kind = "Fit",
            FitRange = ObsidianXml.Format(fit.FitRange.NormalizedViewBounds),
            ScaleMode = fit.ScaleMode.ToString(),
            HorizontalAlign = fit.HorizontalAlign.ToString(),
            VerticalAlign = fit.VerticalAlign.ToString()
        },
        Layout.UniformSplit split => new LayoutDto
        {
            Kind = "UniformSplit",
            Orientation = split.Orientation.ToString(),
            Index = split.Index,
            Count = split.Count,
            GapSize = split.GapSize
        },
        Layout.Anchored anchored => new LayoutDto { Kind = "Anchored", Bounds = ObsidianXml.Format(anchored.NormalizedBounds) },
        Layout.Scrolling scrolling => new LayoutDto { Kind = "Scrolling", Range = ObsidianXml.Format(scrolling.NormalizedRange) },
        Layout.Inherited => new LayoutDto { Kind = "Inherited" },
        // Other layouts are made by the composer, not kept with the treatment.
        _ => null
    };
}
