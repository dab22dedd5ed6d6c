using System;
using System.Windows.Media.Imaging;

namespace OblaRo.Graphics.Rendering;

/// <summary>
/// A render target whose frames land in a <see cref="WriteableBitmap"/>.
/// </summary>
public interface IWriteableBitmapRenderTarget : IRenderTarget
{
    /// <summary>Raised when <see cref="Bitmap"/> is replaced.</summary>
    event EventHandler? BitmapChanged;

    WriteableBitmap? Bitmap { get; }
}
