// Stand-in for AvalonEdit (not served here): which height of a line a visual position is taken at.
namespace ICSharpCode.AvalonEdit.Rendering;

public enum VisualYPosition
{
	LineTop,
	TextTop,
	LineBottom,
	TextBottom,
	LineMiddle,
	TextMiddle,
	Baseline
}
