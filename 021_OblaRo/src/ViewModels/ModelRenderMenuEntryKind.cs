/*
 * Kinds of render menu entry: header, quality, separator and pass.
 */
using OblaRo.Models;

namespace OblaRo.ViewModels;

public enum ModelRenderMenuEntryKind {
	Header,
	Quality,
	Separator,
	Pass,
}
