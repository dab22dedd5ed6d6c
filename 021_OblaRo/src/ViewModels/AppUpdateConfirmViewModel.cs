/*
 * Backs an update confirmation dialog that shows one AppUpdate, held in a bindable property whose
 * setter hands the change to the Notifier, with the dialog's DisplayName fixed to "Update".
 */
using OblaRo.Collections;
using OblaRo.Models;
using OblaRo.Services;

namespace OblaRo.ViewModels;

[ServiceRegistration(CreationPolicy.PerDependency, new[] { typeof(IAppUpdateConfirmViewModel) })]
public class AppUpdateConfirmViewModel : DialogViewModelBase, IAppUpdateConfirmViewModel
{
    public AppUpdateConfirmViewModel(IViewModelContext viewModelContext)
        : base(viewModelContext)
    {
        DisplayName = "Update";
    }

    #region Commands & Data

    private AppUpdate _value;
    public AppUpdate AppUpdate
    {
        get { return _value; }
        set { Notifier.SetProperty( ref _value, value, nameof(AppUpdate) ); }
    }

    #endregion
}
