using OblaRo.Graphics.Media;

namespace OblaRo.Presentation.Media;

/// <summary>
/// The binding context the presentation's hosts share; see <see cref="PresentationBindingContext"/>.
/// </summary>
public interface IPresentationBindingContext : IBindingContext
{
}
