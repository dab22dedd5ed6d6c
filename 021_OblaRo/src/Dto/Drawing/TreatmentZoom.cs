/*
 * Moves a treatment's zoom between a treatment and a CopiedZoom. The zoom is a fit range, a
 * stretch flag and an optional mask shape. Extract reads the Obsidian sidecar when its stored
 * fingerprint equals one freshly computed from the V4 data, and reads the V4 media otherwise. It
 * converts the mask so the result carries both the V4 shape and the sidecar geometry. Apply always
 * writes the V4 layout and shape, rewrites the sidecar's first media only if the sidecar was
 * preferred beforehand, then re-stamps its fingerprint so it stays preferred.
 */
using OblaRo.Drawing;
using OblaRo.Dto.Graphics;
using OblaRo.Extensions;
using OblaRo.Services;
using OblaRo.Spatial;
using System.Collections.Generic;
using System.Linq;
using Extent = OblaRo.Spatial.Extent;
using Point = OblaRo.Spatial.Point;
using Size = OblaRo.Spatial.Size;

namespace OblaRo.Dto.Drawing;

/// <summary>
/// Reads and writes a treatment's zoom (the media's Fit layout + mask),
/// keeping the Obsidian sidecar in step with the V4 data.
/// </summary>
public static class TreatmentZoom
{
    private const string FitType = "Fit";
    private const string StretchedScaleMode = "Stretched";
    private const string UniformScaleMode = "Uniform";
    private const string FitAlign = "Fit";

    public static CopiedZoom Extract(TreatmentDto dto, string sourceLabel)
    {
        // A missing treatment yields the full frame with no mask.
        if (dto == null)
        {
            return CopiedZoom.FullFrame(sourceLabel);
        }

        if (IsSidecarPreferred(dto))
        {
            var media = dto.Obsidian.PrimaryMedia;
            var layout = media?.Layout;
            var geometry = media?.Mask;
            var shape = ToV4Shape(geometry);

            if (layout != null)
            {
                // Overwrites the sidecar layout's Kind with Fit in place, on the treatment's own
                // object, before reading the range.
                layout.Kind = FitType;
                // If the sidecar fit range does not parse, this falls through to the full frame
                // but still keeps the parsed mask.
                if (ObsidianXml.TryParseExtent(layout.FitRange, out var fit))
                {
                    var stretched = false;
                    // Only the exact string Stretched counts; Uniform or any other scale mode
                    // reads as not stretched.
                    if (layout.ScaleMode == StretchedScaleMode)
                    {
                        stretched = true;
                    }

                    return new CopiedZoom(fit, stretched, sourceLabel, shape, geometry);
                }
            }

            return new CopiedZoom(CopiedZoom.FullFrameRange, false, sourceLabel, shape, geometry);
        }

        var v4Layout = dto.Media?.Layout;
        var v4Shape = dto.Media?.Shape;
        var sidecarMask = ToSidecarMask(v4Shape);

        if (v4Layout != null)
        {
            // As on the sidecar path, the V4 layout's Type is set to Fit on the treatment itself.
            v4Layout.Type = FitType;

            // Without normalized bounds the zoom is the full frame, but the V4 shape and its
            // converted mask are still returned.
            if (v4Layout.FitRange?.NormalizedBounds != default(Extent?) && v4Layout.FitRange.NormalizedBounds.HasValue)
            {
                var stretched = false;
                if (v4Layout.Fit != default(OblaRo.Drawing.Fit?) && v4Layout.Fit.HasValue && v4Layout.Fit == OblaRo.Drawing.Fit.Stretched)
                {
                    stretched = true;
                }

                return new CopiedZoom(v4Layout.FitRange.NormalizedBounds.Value, stretched, sourceLabel, v4Shape, sidecarMask);
            }
        }

        return new CopiedZoom(CopiedZoom.FullFrameRange, false, sourceLabel, v4Shape, sidecarMask);
    }

    public static void Apply(TreatmentDto dto, CopiedZoom zoom)
    {
        // Checked before the V4 data is changed, because the fingerprint is computed from that
        // data and checking afterwards would compare the old sidecar against the new data.
        var sidecarPreferred = IsSidecarPreferred(dto);
        dto.Media ??= new DrawingDto();
        // The previous full size is carried over; only the fit, alignment and bounds come from the
        // zoom.
        var fullSize = dto.Media.Layout?.FitRange?.FullSize;
        ValueDto<Size>? emptyFullSize = null;

        var layout = new LayoutDto
        {
            Type = FitType,
            Fit = Dto.Create(zoom.IsStretched ? OblaRo.Drawing.Fit.Stretched : OblaRo.Drawing.Fit.Scaled),
            HorizontalAlign = Dto.Create(HorizontalAlign.Fit),
            VerticalAlign = Dto.Create(VerticalAlign.Fit),
            FitRange = new ViewportDto
            {
                FullSize = fullSize ?? emptyFullSize,
                NormalizedBounds = Dto.Create(zoom.FitRange)
            }
        };

        dto.Media.Layout = layout;
        dto.Media.Shape = zoom.Shape;

        // A stale or empty sidecar is left as it is, so it stays non-preferred.
        if (!sidecarPreferred)
        {
            return;
        }

        var pane = dto.Obsidian;
        // Reuses the existing media array when it has entries, otherwise starts a new one; only
        // the first entry is written.
        var media = pane.Media is { Length: > 0 } ? pane.Media : [new MediaDto()];

        // An unstretched zoom equivalent to the full frame is stored as no sidecar layout at all,
        // which Extract reads back as the full frame.
        var fullFrame = !zoom.IsStretched && zoom.FitRange.IsEquivalent(CopiedZoom.FullFrameRange);
        if (fullFrame)
        {
            media[0].Layout = null;
        }
        else
        {
            media[0].Layout = new OblaRo.Dto.Graphics.LayoutDto
            {
                Kind = "Fit",
                FitRange = ObsidianXml.Format(zoom.FitRange),
                ScaleMode = zoom.IsStretched ? StretchedScaleMode : UniformScaleMode,
                HorizontalAlign = FitAlign,
                VerticalAlign = FitAlign,
            };
        }

        media[0].Mask = zoom.Mask;
        pane.Media = media;
        // Re-stamped from the updated V4 data, so the next IsSidecarPreferred check matches this
        // sidecar again.
        pane.Fingerprint = ObsidianXml.ComputeV4Fingerprint(dto);
    }

    /// <summary>Converts a sidecar geometry mask to a V4 <see cref="ShapeDto"/>.</summary>
    private static ShapeDto? ToV4Shape(GeometryDto? mask)
    {
        if (mask == null)
        {
            return null;
        }

        // Both parses run up front and the switch picks the one the kind needs; a kind whose data
        // fails to parse ends in the default null.
        var hasBounds = ObsidianXml.TryParseExtent(mask.Bounds, out var bounds);
        var hasPoints = Point.TryParseEach(mask.Points, out var points);

        switch (mask.Kind)
        {
            case "Rectangle" when hasBounds:
            {
                // Rectangles and ellipses become the four corners of their bounds, in the order
                // top-left, top-right, bottom-right, bottom-left.
                var path = FormatV4Points(CornerPoints(bounds));
                var rect = new ShapeDto
                {
                    Type = "Rectangle",
                    Path = path,
                };
                // A corner radius is copied only when it parses; otherwise CornerRadius is left
                // unset.
                if (ObsidianXml.TryParseSize(mask.CornerRadius, out var cr))
                {
                    rect.CornerRadius = Dto.Create(cr);
                }

                return rect;
            }
            case "Ellipse" when hasBounds:
            {
                var path = FormatV4Points(CornerPoints(bounds));
                return new ShapeDto
                {
                    Type = "Ellipse",
                    Path = path,
                };
            }
            // The when guard covers all three kinds; their point lists pass through and the kind
            // name is kept.
            case "Polygon" or "Polyline" or "TriangleStrip" when hasPoints:
            {
                var path = FormatV4Points(points);
                return new ShapeDto { Type = mask.Kind, Path = path };
            }
            default:
                return null;
        }
    }

    /// <summary>Converts a V4 <see cref="ShapeDto"/> to a sidecar geometry mask.</summary>
    private static GeometryDto? ToSidecarMask(ShapeDto? shape)
    {
        if (shape == null)
        {
            return null;
        }

        // A shape without a parseable, non-empty path has no sidecar form.
        if (!Point.TryParseEach(shape.Path, out var points) || points.Count == 0)
        {
            return null;
        }

        switch (shape.Type)
        {
            case "Rectangle":
            {
                // The path is reduced to its bounding extent, so any rectangle path comes back
                // from ToV4Shape as the four corners of that box.
                var bounds = Extent.GetBounds(points);
                var geometry = new GeometryDto
                {
                    Kind = "Rectangle",
                    Bounds = ObsidianXml.Format(bounds),
                };
                if (shape.CornerRadius != default(Size?) && shape.CornerRadius.HasValue)
                {
                    geometry.CornerRadius = ObsidianXml.Format(shape.CornerRadius.Value);
                }

                return geometry;
            }
            case "Ellipse":
            {
                return new GeometryDto
                {
                    Kind = "Ellipse",
                    Bounds = ObsidianXml.Format(Extent.GetBounds(points)),
                };
            }
            case "Polygon" or "Polyline" or "TriangleStrip":
            {
                // These kinds keep the full point list and also record its bounds.
                var bounds = Extent.GetBounds(points);
                return new GeometryDto
                {
                    Kind = shape.Type,
                    Bounds = ObsidianXml.Format(bounds),
                    Points = ObsidianXml.FormatPoints(points),
                };
            }
            default:
                return null;
        }
    }

    private static Point[] CornerPoints(Extent bounds) =>
    [
        bounds.TopLeft,
        bounds.TopRight,
        bounds.BottomRight,
        bounds.BottomLeft
    ];

    /// <summary>
    /// Joins points as x,y pairs separated by spaces, with at most three decimals; for example,
    /// (0.5, 0.12345) gives 0.5,0.123.
    /// </summary>
    private static string FormatV4Points(IEnumerable<Point> points) =>
        string.Join(" ", points.Select(p => $"{p.X.ToStringInvariant("0.###")},{p.Y.ToStringInvariant("0.###")}"));

    /// <summary>
    /// The sidecar is authoritative only while its fingerprint still matches
    /// the current V4 data.
    /// </summary>
    private static bool IsSidecarPreferred(TreatmentDto dto)
    {
        var pane = dto.Obsidian;
        // With no sidecar, or an empty one, the V4 data is used.
        if (pane == null || pane.IsEmpty)
        {
            return false;
        }

        var currentFingerprint = ObsidianXml.ComputeV4Fingerprint(dto);
        // A sidecar whose recorded fingerprint differs from the current V4 data is treated as
        // stale by both Extract and Apply.
        return pane.Fingerprint == currentFingerprint;
    }
}
