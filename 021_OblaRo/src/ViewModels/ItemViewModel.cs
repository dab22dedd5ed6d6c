/*
 * Non-generic variant that wraps any object; each constructor forwards unchanged to
 * ItemViewModelBase, so naming and equivalence behave as there.
 */
namespace OblaRo.ViewModels;

public class ItemViewModel
:
    ItemViewModelBase<object>
{
    #region Constructors
    public ItemViewModel(IViewModelContext viewModelContext)
        : base(viewModelContext) { }

    public ItemViewModel(object item, IViewModelContext viewModelContext)
        : base(item, viewModelContext) { }

    public ItemViewModel(object item, string name, IViewModelContext viewModelContext)
        : base(item, name, viewModelContext) { }
    #endregion
}
