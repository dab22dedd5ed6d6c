/*
 * Singleton preview that holds the current print job page and renders the canvas at half the
 * available size, where the base page model renders at double.
 */
using OblaRo.Printing;

namespace OblaRo.ViewModels.Printing;

[ServiceRegistration(typeof(IPrintPreviewViewModel), CreationPolicy.Singleton)]
public class PrintPreviewViewModel : PrintPageViewModelBase, IPrintPreviewViewModel
{
    private PrintJobPage _page = default!;

    public PrintJobPage Page
    {
        get => _page;
        set
        {
            // An equivalent page is ignored and raises no notification; a null current page goes
            // on to SetProperty.
            if (_page?.IsEquivalent(value) is true)
                return;

            if (!Notifier.SetProperty(ref _page, value, nameof(Page)))
                return;
        }
    }

    public PrintPreviewViewModel(IPrintViewModelContext printContext)
        :base(printContext)
    {
        DisplayName = "Print Preview";
    }

    protected override void OnAvailableSizeChanged()
    {
        AvailableResolution = AvailableSize / 2f;
    }
}
