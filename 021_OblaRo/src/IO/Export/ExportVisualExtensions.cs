/*
 * Decides whether a visual would draw anything: its geometry must not be empty, and its style
 * needs a fill, stroke or underlay.
 */
using OblaRo.Graphics;

using EmptyGeometry = OblaRo.Graphics.Geometry.Empty;

namespace OblaRo.IO.Export
{
    internal static class ExportVisualExtensions
    {
        public static bool Paints(this Visual visual)
            => visual.Geometry is not EmptyGeometry
               && (visual.Style.HasFill || visual.Style.HasStroke || visual.Style.Underlay is not null);
    }
}
