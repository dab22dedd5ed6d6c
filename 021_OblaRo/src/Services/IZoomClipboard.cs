using OblaRo.Models;

namespace OblaRo.Services;

/// <summary>
/// Sharing point for the copied-zoom clipboard. Connected viewer windows attach their live
/// frame to the live zoom so Cut/Copy capture what each viewer is showing; with no attached
/// frame, the live zoom is a plain value to paste elsewhere.
/// </summary>
public interface IZoomClipboard
{
    /// <summary>
    /// Meaningful only when HasZoom is true.
    /// </summary>
    CopiedZoom Zoom { get; }

    bool HasZoom { get; }

    // Sets the current zoom, clearing the live zoom's frame attachment.
    void Set(CopiedZoom zoom);

    /// <summary>
    /// Empties the clipboard, so HasZoom becomes false.
    /// </summary>
    void Clear();
}
