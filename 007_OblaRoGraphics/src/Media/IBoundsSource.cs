/*
 * A content source that also reports its bounds as an Extent.
 */
using OblaRo.Spatial;

namespace OblaRo.Graphics.Media;

public interface IBoundsSource : IContentSource
{
    Extent Bounds { get; }
}
