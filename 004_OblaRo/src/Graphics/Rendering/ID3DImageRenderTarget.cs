using System;
using System.Windows.Interop;

namespace OblaRo.Graphics.Rendering;

/// <summary>
/// A render target whose frames are presented through a <see cref="D3DImage"/>.
/// </summary>
public interface ID3DImageRenderTarget : IRenderTarget
{
    /// <summary>Raised when <see cref="Image"/> is replaced.</summary>
    event EventHandler? ImageChanged;

    D3DImage? Image { get; }

    /// <summary>Counts an element that shows <see cref="Image"/>.</summary>
    void AttachConsumer();

    /// <summary>Uncounts an element that showed <see cref="Image"/>.</summary>
    void DetachConsumer();
}
