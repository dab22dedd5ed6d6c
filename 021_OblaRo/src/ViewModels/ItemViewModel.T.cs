/*
 * Generic view model wrapping one item of a reference type, adding constructors that set the
 * display name from a fixed string or from a generator, and an equivalence check against other
 * item view models. The view lifecycle overrides only forward to the base and are sealed so
 * subclasses cannot change them.
 */
namespace OblaRo.ViewModels;

public class ItemViewModel<T>
:
    ItemViewModelBase<T>,
    IItemViewModel<T>
    where T : class
{
    #region Constructors
    public ItemViewModel(IViewModelContext viewModelContext)
        : base(viewModelContext)
    {
        DisplayName = null;
    }

    /// <summary>
    /// Chains to the item constructor, which clears the name, then sets the given name, which takes
    /// precedence over any generator.
    /// </summary>
    public ItemViewModel(T item, string displayName, IViewModelContext viewModelContext)
        : this(item, viewModelContext)
    {
        DisplayName = displayName;
    }

    public ItemViewModel(T item, Func<T, string> displayNameGenerator, IViewModelContext viewModelContext)
        : this(item, viewModelContext)
    {
        DisplayName = null;
        DisplayNameGenerator = displayNameGenerator;
    }

    public ItemViewModel(T item, IViewModelContext viewModelContext)
        : base(viewModelContext)
    {
        DisplayName = null;
        Item = item;
    }
    #endregion


    #region Methods
    public bool IsEquivalent(IItemViewModel other)
    {
        // Anything not derived from ItemViewModelBase of the same item type is never equivalent;
        // otherwise the base comparison decides.
        return other is ItemViewModelBase<T> item && base.IsEquivalent(item);
    }

    protected sealed override void OnViewAppeared()
    {
        base.OnViewAppeared();
    }

    protected sealed override void OnViewAppearing()
    {
        base.OnViewAppearing();
    }

    protected sealed override void OnViewDisappeared()
    {
        base.OnViewDisappeared();
    }

    protected sealed override void OnViewDisappearing()
    {
        base.OnViewDisappearing();
    }
    #endregion
}
