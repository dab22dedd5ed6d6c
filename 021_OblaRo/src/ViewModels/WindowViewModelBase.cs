/*
 * Adds window placement state to a closeable view model: whether the window stays on top and which
 * display shows it, both raising change notifications when set.
 */
using OblaRo.Devices;

namespace OblaRo.ViewModels;

public abstract class WindowViewModelBase : CloseableViewModelInternal, IWindowViewModel
{
    private bool _isAlwaysOnTop;

    private IDisplay? _shownOn;

    protected WindowViewModelBase(IViewModelContext viewModelContext)
        : base(viewModelContext)
    {
    }

    public bool IsAlwaysOnTop
    {
        get => _isAlwaysOnTop;
        set => Notifier.SetProperty(ref _isAlwaysOnTop, value);
    }

    public IDisplay? ShownOn
    {
        get => _shownOn;
        set => Notifier.SetProperty(ref _shownOn, value);
    }
}
