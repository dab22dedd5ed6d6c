/*
 * Holds the measured text lines of an image export label and derives the label's box by stacking
 * those lines vertically.
 */
using System.Collections.Immutable;
using OblaRo.Graphics;
using OblaRo.Graphics.Text;
using OblaRo.Models;
using OblaRo.Spatial;

namespace OblaRo.Presentation.Composition;

public sealed record ImageExportLabelLine( string Text, TextFormat Format, Size Size );

public sealed record ImageExportLabel( LabelPosition Position, Color Color, ImmutableArray< ImageExportLabelLine > Lines ) {
	/// <summary>
	/// The width is that of the widest line; an empty array gives 0 without calling Max.
	/// </summary>
	public float Width  => Lines.IsEmpty ? 0 : Lines.Max( l => l.Size.Width );
	public float Height => Lines.Sum( l => l.Size.Height );

	public bool IsTop => Position is LabelPosition.TopCenter or LabelPosition.TopRight or LabelPosition.TopLeft;
}
