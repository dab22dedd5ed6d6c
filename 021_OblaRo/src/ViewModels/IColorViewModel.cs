using OblaRo.Drawing;
using System.Collections.Generic;

namespace OblaRo.ViewModels;

/// <summary>
/// A contract for a view model that manages a color in a collection of colors.
/// </summary>
public interface IColorViewModel :
	IItemViewModel<IBoxed<Color>>,
	IItemViewModelBase<IBoxed<Color>>,
	IDraggable,
	ICanAcceptDrop
{
	/// <summary>
	/// The collection of color view models that contains this view model.
	/// </summary>
	IList<IColorViewModel> Collection { get; set; }
}
