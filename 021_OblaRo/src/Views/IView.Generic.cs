using System.Runtime.CompilerServices;

using OblaRo.ViewModels;

namespace OblaRo.Views
{
	/// <summary>
	/// Defines a view. As a matter of convention, we name this interface with the pattern IXxxView, where Xxx is the name
	/// of the class that implements the view. However, it is a generic interface. The generic parameter part should be the
	/// view-model bound to this view.
	/// </summary>
	/// <typeparam name="TViewModel">The view-model the view is bound to.</typeparam>
	public interface IView<TViewModel> : IView where TViewModel : class, IViewModel
	{
		/// <summary>A shortcut to the view-model.</summary>
		TViewModel ViewModel { get; set;  }
	}
}
