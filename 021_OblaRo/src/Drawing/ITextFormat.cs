/*
 * Describes a font and its styling for text, and compares two formats for equivalence within a
 * tolerance.
 */
using OblaRo.Media;

namespace OblaRo.Drawing
{
	public interface ITextFormat : IEquivalence
	{
		bool IsEquivalent(ITextFormat? other, Tolerance tolerance);

		string FontFamily { get; }
		float FontSize { get; }
		TextWeight Weight { get; }
		bool IsItalic { get; }
		bool IsStrikeThrough { get; }
		bool IsUnderlined { get; }
		TextAlign Alignment { get; }
		FontVariant FontVariant { get; }
	}
}
