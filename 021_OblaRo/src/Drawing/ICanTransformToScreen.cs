using OblaRo.Spatial;

namespace OblaRo.Drawing;

/// <summary>
/// A view whose content is drawn through a transform to the screen.
/// </summary>
public interface ICanTransformToScreen
{
	IScaleTranslateMatrix TransformToScreen { get; }
}
