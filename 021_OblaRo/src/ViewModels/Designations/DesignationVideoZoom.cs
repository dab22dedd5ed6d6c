using OblaRo.Comparers;
using OblaRo.Drawing;
using OblaRo.Drawing.Shapes;
using OblaRo.Dto.Drawing;
using OblaRo.Extensions;
using OblaRo.Graphics;
using OblaRo.Graphics.Composition;
using OblaRo.Graphics.Media;
using OblaRo.IO;
using OblaRo.Logging;
using OblaRo.Models;
using OblaRo.Presentation;
using OblaRo.Presentation.Commands;
using OblaRo.Presentation.Composition;
using OblaRo.Spatial;
using System;
using System.Linq;

namespace OblaRo.ViewModels.Designations;

/// <summary>
/// Helpers for the designation video zoom operation.
/// </summary>
internal static class DesignationVideoZoom
{
    /// <summary>
    /// Normalized frame: the whole video spans 0..1 on both axes, so this extent means no zoom.
    /// </summary>
    public static Extent FullBounds { get; } = new(0, 0, 1, 1);

    /// <summary>
    /// Computes a normalized bounds rectangle from a scalar zoom factor and
    /// a center point, constrained to the full 0..1 frame.
    /// </summary>
    public static Extent ComputeBounds(float zoom, float centerX, float centerY)
    {
        // Zoom is kept between 1 and 100, so the view never gets larger than the frame or smaller
        // than 1/100 of it. For zoom 4 centred at (0.5, 0.5) the size is 0.25 and the top-left is
        // (0.375, 0.375).
        zoom = zoom.Constrain(1.0F, 100F);
        var size = new Size(1.0F / zoom, 1.0F / zoom);
        var center = new Point(centerX, centerY);

        var topLeft = center.Subtract(size.ToPoint() / 2);

        var bounds = new Extent(topLeft, size);
        // When constraining fails, the unconstrained bounds are returned as computed.
        if (bounds.TryConstrain(FullBounds, out var constrained))
            bounds = constrained;

        return bounds;
    }

    public static Visual? FindVideoVisual(Visual? root)
    {
        return root.FindFirstVisual(v =>
            v.IsMedia() && v.Key.TryGetMediaDescriptor(out var desc) &&
            desc is MediaDescriptor.Audiovisual or MediaDescriptor.Clip);
    }

    public static OblaRo.Graphics.Layout CreateFit(Extent bounds)
    {
        // An unzoomed view gets a Fit with no FitRange, so full-frame bounds carry no range at
        // all.
        if (!bounds.IsEquivalent(FullBounds))
        {
            return new OblaRo.Graphics.Layout.Fit
            {
                FitRange = new OblaRo.Graphics.Viewport(bounds)
            };
        }

        return new OblaRo.Graphics.Layout.Fit();
    }

    public static bool TryApplyZoom(
        IPresentationComposer composer,
        Composition composition,
        Extent bounds,
        out Composition result)
    {
        // On every false return, result is still the composition that was passed in.
        result = composition;
        var target = FindVideoVisual(composition.Root);
        if (target == null)
            return false;

        if (!composer.TryApply(composition,
            new SetVisualLayoutCommand(target.Id, CreateFit(bounds)),
            out var applied))
            return false;

        result = applied;
        return true;
    }

    public static bool TryApplyZoom(
        IPresentationHost host,
        Extent bounds)
    {
        var composition = host.State.Composition;
        // A host with no composition, or with no video visual to zoom, is left unchanged.
        if (composition == null || !TryApplyZoom(host.Composer, composition, bounds, out var updated))
            return false;

        host.Attach(updated);
        return true;
    }

    /// <summary>
    /// Reads the stored annotation XML and returns the normalized bounds
    /// from its video layout, or the full frame if no saved zoom is
    /// recorded.
    /// </summary>
    public static bool TryReadSavedZoom(Designation designation, IFileManager fileManager, out Extent bounds)
    {
        // Every false return leaves the full frame here: a missing file, a non-Fit layout, a
        // full-bounds viewport or a read error.
        bounds = FullBounds;

        var path = designation.GetAbsoluteFilePath();
        if (path == null || !fileManager.IsFile(path))
            return false;

        try
        {
            var dto = XmlUtil.Load<TreatmentDto>(path);
            var layoutDto = dto?.Media?.Layout;
            if (layoutDto?.Type != "Fit")
                return false;

            if (!layoutDto.FitRange.TryCreate<OblaRo.Drawing.Shapes.Viewport>(out var viewport) || viewport.IsFullBounds)
                return false;

            bounds = viewport.NormalizedBounds;
            return true;
        }
        catch (Exception ex)
        {
            // Read errors are logged and treated as "no saved zoom" instead of being thrown.
            ex.Handle(LogAspect.FileSystem);
            return false;
        }
    }

    /// <summary>
    /// Builds a fresh TreatmentDto carrying the given normalized bounds on a
    /// Fit layout over an audiovisual drawing built from the designation's
    /// media record set, suitable for persisting to the treatment XML.
    /// </summary>
    public static TreatmentDto CreateZoomTreatmentDto(
        Designation designation,
        MediaRecordSet recordSet,
        float zoom,
        float centerX,
        float centerY)
    {
        var drawing = new AudiovisualDrawing(recordSet);

        var layout = new FitLayout
        {
            HorizontalAlign = Drawing.HorizontalAlign.Fit,
            VerticalAlign = Drawing.VerticalAlign.Fit,
            Fit = Fit.Scaled
        };

        // The same 1..100 zoom range and frame limits as ComputeBounds apply to the saved range.
        layout.FitRange.NormalizedBounds = ComputeBounds(zoom, centerX, centerY);
        drawing.Layout = layout;

        return new TreatmentDto(designation, drawing);
    }
}
