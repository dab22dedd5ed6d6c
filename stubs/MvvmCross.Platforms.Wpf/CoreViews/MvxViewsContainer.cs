// Stand-in for MvvmCross (not served here): the views container the setup registers. It belongs with
// MvvmCross' core types (stubs/MvvmCross); it sits here until the core stand-in holds it.
namespace MvvmCross.Views;

public class MvxViewsContainer : IMvxViewsContainer
{
	private readonly Dictionary<Type, Type> _views = [];

	public void AddAll(IDictionary<Type, Type> viewModelViewLookup)
	{
		lock (_views)
		{
			foreach (var (viewModelType, viewType) in viewModelViewLookup)
				_views[viewModelType] = viewType;
		}
	}

	/// <summary>The view type for a view model type, or null.</summary>
	public Type? GetViewType(Type viewModelType)
	{
		lock (_views)
			return _views.GetValueOrDefault(viewModelType);
	}
}
