/*
 * A content source that may expose a geometry, or null.
 */
namespace OblaRo.Graphics.Media;

public interface IGeometrySource : IContentSource
{
    Geometry? Geometry { get; }
}
