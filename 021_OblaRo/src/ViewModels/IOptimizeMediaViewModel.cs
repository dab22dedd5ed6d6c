using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using OblaRo.Collections;
using OblaRo.Media;
using OblaRo.Models;

namespace OblaRo.ViewModels;

/// <summary>
/// A contract for view models with a view that enable the user to customize the optimization of media files.
/// </summary>
/// <remarks>The view may be displayed either as a modal dialog via <see cref="IDialogViewModel{TResult}.ShowDialog()"/>
/// or inline, as a nested component within another view.</remarks>
public interface IOptimizeMediaViewModel : IDialogViewModel
{
	/// <summary>
	/// The user's chosen optimization parameters.
	/// </summary>
	IMediaOptimizerParameters OptimizerParameters { get; set; }
}
