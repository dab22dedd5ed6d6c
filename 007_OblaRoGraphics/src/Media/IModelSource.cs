/*
 * A content source that may expose a loaded model scene, or null.
 */
using OblaRo.Media;

namespace OblaRo.Graphics.Media;

public interface IModelSource : IContentSource
{
    IModelScene? Model { get; }
}
