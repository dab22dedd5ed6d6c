using OblaRo.Models;

namespace OblaRo.Drawing.Annotations;

/// <summary>
/// Text drawing tagged with its label field, which is fixed at construction.
/// </summary>
public class ExhibitStickerTextDrawing(ExhibitLabelField field) : TextDrawing {
	/// <summary>
	/// What type of exhibit sticker this text relates to (used for updating child text drawings when
	/// settings are changed)
	/// </summary>
	public ExhibitLabelField Field { get; } = field;
}
