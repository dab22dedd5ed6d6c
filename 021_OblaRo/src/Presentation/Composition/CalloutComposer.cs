using OblaRo.Graphics;
using OblaRo.Graphics.Composition;
using OblaRo.Graphics.Media;
using OblaRo.Settings;
using OblaRo.Spatial;

namespace OblaRo.Presentation.Composition;

/// <summary>
/// The built-in callout anatomy: the visuals one callout annotation is made of, produced by one call to
/// <see cref="Create"/>.
/// </summary>
public static class CalloutComposer {
    /// <summary>
    /// The anatomy for one callout: the source outline, the popup that magnifies the media through a portal
    /// onto the source region, the connector and the source effect (both only when the settings show the
    /// source region), and the dim mask (only when the settings show it).
    /// </summary>
    public static CalloutAnatomy Create(
        CalloutAnnotationSettings settings,
        Id<Visual> mediaId,
        Id<Visual> calloutId,
        MediaDescriptor? media,
        Geometry sourceGeometry,
        Geometry popupGeometry) {
        // With a media descriptor the key carries it, so the outline, popup, source effect and
        // mask are tied to that media; the connector always uses the plain part key.
        SemanticKey key = media is null ? SemanticKeys.AnnotationPart(calloutId) : SemanticKeys.AnnotationPart(calloutId, media);

        // The popup and the source outline share one stroke, so both outlines always match in
        // color and thickness.
        Stroke outlineStroke = new Stroke(
            new Brush.SolidColor(settings.PopupStrokeColor.ToObsidian()),
            settings.PopupStrokeThickness);

        bool showsSource = settings.ShowSourceRegion;
        // The ids are taken before any visual is built because the portal fills, the connector and
        // the proxy layout all refer to them.
        Id<Visual> sourceGeometryId = Id<Visual>.NextId();
        Id<Visual> popupGeometryId = Id<Visual>.NextId();

        // The source geometry is also the connector's origin.
        Visual sourceGeometryVisual = new() {
            Id = sourceGeometryId,
            Key = key,
            Geometry = sourceGeometry,
            Style = showsSource ? new Style { Stroke = outlineStroke } : Style.Empty,
            Layout = Layout.Inherited.Instance,
            IsInteractive = false,
            ZIndex = ZIndexBands.FirstSlot(800000),
        };

        // The popup shows the media beneath the source geometry through a portal.
        Visual popupGeometryVisual = new() {
            Id = popupGeometryId,
            Key = key,
            Geometry = popupGeometry,
            Style = new Style {
                Fill = new Brush.Portal(mediaId, sourceGeometryId, "annotationPart"),
                Stroke = outlineStroke,
                Underlay = settings.PopupEffect.ToObsidian(),
            },
            Layout = Layout.Inherited.Instance,
            ZIndex = ZIndexBands.FirstSlot(500000),
        };

        // Both stay null when the source region is hidden, so the anatomy then has only the
        // outline, the popup and perhaps the mask.
        Visual? connectorVisual = null;
        Visual? sourceRegionVisual = null;
        if (showsSource) {
            connectorVisual = new Visual {
                Id = Id<Visual>.NextId(),
                Key = SemanticKeys.AnnotationPart(calloutId),
                Geometry = new Geometry.Connector(sourceGeometryId, popupGeometryId),
                Style = settings.Connector?.Style.ToObsidian() ?? Style.Empty,
                Layout = Layout.Inherited.Instance,
                IsInteractive = false,
                ZIndex = ZIndexBands.FirstSlot(100000),
            };
            // The source effect: the media seen through the source region, placed as a proxy of the source geometry.
            sourceRegionVisual = new Visual {
                Id = Id<Visual>.NextId(),
                Key = key,
                Geometry = sourceGeometry,
                Style = new Style {
                    Fill = new Brush.Portal(mediaId, sourceGeometryId, "annotationPart"),
                    Stroke = Stroke.None,
                    Underlay = settings.SourceEffect.ToObsidian(),
                },
                Layout = new Layout.Proxy(sourceGeometryId),
                IsInteractive = false,
                ZIndex = ZIndexBands.FirstSlot(300000),
            };
        }

        // With the source shown, the blur covers only the source geometry on a hard backing;
        // otherwise it covers the whole layout bounds.
        Visual? maskVisual = settings.IsMaskVisible
            ? new Visual {
                Id = Id<Visual>.NextId(),
                Key = key,
                Geometry = showsSource ? sourceGeometry : Geometry.LayoutBounds.Instance,
                Style = new Style {
                    Fill = new Brush.Blur(
                        settings.MaskBlurRadius,
                        settings.MaskColor.ToObsidian().MultiplyOpacity(settings.MaskOpacity)),
                },
                Layout = Layout.Inherited.Instance,
                IsInteractive = false,
                ZIndex = ZIndexBands.FirstSlot(900000),
            }
            : null;

        // The optional parts are passed as null when their settings turn them off.
        return new CalloutAnatomy(sourceGeometryVisual, popupGeometryVisual, connectorVisual, sourceRegionVisual, maskVisual);
    }
}
