// Stand-in for MvvmCross (not served here): the view-model-to-view lookup the setup fills. It belongs
// with MvvmCross' core types (stubs/MvvmCross); it sits here until the core stand-in holds it.
namespace MvvmCross.Views;

public interface IMvxViewsContainer
{
	/// <summary>Adds view model type to view type pairs; a later pair for a view model replaces the earlier one.</summary>
	void AddAll(IDictionary<Type, Type> viewModelViewLookup);
}
