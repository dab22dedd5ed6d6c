/*
 * Print page view model registered per dependency; it takes all page sizing and preview scaling
 * from the base class.
 */
namespace OblaRo.ViewModels.Printing;

[ServiceRegistration(typeof(IPrintPageViewModel), CreationPolicy.PerDependency)]
public class PrintPageViewModel : PrintPageViewModelBase, IPrintPageViewModel
{
    public PrintPageViewModel(IPrintViewModelContext printContext)
        :base(printContext)
    {
        DisplayName = "Print Page";
    }
}
