using System.Windows;

namespace OblaRo.Graphics.Rendering;

/// <summary>
/// A render target that shows its frames through presenter elements of its own making, one per
/// element that displays it.
/// </summary>
public interface IPresenterRenderTarget : IRenderTarget
{
    /// <summary>A new presenter for this target, or null when it can't make one now.</summary>
    UIElement? CreatePresenter();

    /// <summary>Hands back a presenter that <see cref="CreatePresenter"/> made.</summary>
    void ReleasePresenter(UIElement presenter);
}
