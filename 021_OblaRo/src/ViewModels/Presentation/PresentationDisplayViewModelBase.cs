using OblaRo.Devices;
using OblaRo.Services;

namespace OblaRo.ViewModels.Presentation;

/// <summary>
/// A presentation output shown in a window on one display. It shows the presentation content
/// through the presentation host that all outputs share, is named after its display, and can be
/// selected among the outputs.
/// </summary>
public abstract class PresentationDisplayViewModelBase : PresentationViewModelBase, IPresentationDisplayViewModelBase
{
    private IDisplay? _targetDisplay;
    private bool _isSelected;
    private bool _isSelectable = true;
    private bool _isAlwaysOnTop = true;
    private bool _isRetired;

    public event EventHandler<ValueChangeEventArgs<bool>>? SelectedChanging;

    public event EventHandler? SelectedChanged;

    public event EventHandler? TargetDisplayChanged;

    protected PresentationDisplayViewModelBase(IDisplay target, IKeyHookService keyHookService, IPresentationContext presentationContext)
        : base(presentationContext.PresentationContent, presentationContext.PresentationHost, presentationContext)
    {
        KeyHookService = keyHookService;
        TargetDisplay = target;
    }

    /// <summary>
    /// Names the output after its display; outputs without a display are named "Presentation".
    /// </summary>
    protected virtual void RefreshDisplayName()
    {
        DisplayName = TargetDisplay?.Name is { Length: > 0 } name ? name : "Presentation";
    }

    public override void SetPresentationMode(PresentationMode mode)
    {
        base.SetPresentationMode(mode);
        OnPropertyChanged(nameof(IsPresenting));
    }

    /// <summary>
    /// Takes the output out of use once its display is gone: it lets go of the display, is
    /// deselected and closes. A retired output is not retired again.
    /// </summary>
    public void Retire()
    {
        if (_isRetired)
        {
            return;
        }

        _isRetired = true;
        IsSelected = false;
        TargetDisplay = null;
        TryClose().HandleFaulted(LogAspect.Displays);
    }

    /// <summary>
    /// A name the output gave its display itself (as a floating display does) is not taken up again.
    /// </summary>
    private void TargetDisplay_Changed(object? sender, EventArgs e)
    {
        if (TargetDisplay?.Name != DisplayName)
            RefreshDisplayName();
    }

    public IKeyHookService KeyHookService { get; }

    public bool IsPresenting => PresentationContext.IsPresenting;

    public bool IsAlwaysOnTop
    {
        get => _isAlwaysOnTop;
        set => Notifier.SetProperty(ref _isAlwaysOnTop, value);
    }

    /// <summary>
    /// The display the output's window is placed on. It is also the display the output is shown
    /// on, and its name names the output.
    /// </summary>
    public IDisplay? TargetDisplay
    {
        get => _targetDisplay;
        set
        {
            if (!Notifier.SetProperty(ref _targetDisplay, value, out var previous))
            {
                return;
            }

            if (previous is not null)
            {
                previous.Changed -= TargetDisplay_Changed;
            }

            if (value is not null)
            {
                value.Changed += TargetDisplay_Changed;
            }

            ShownOn = value!;
            RefreshDisplayName();
            Notifier.RaiseEvent(TargetDisplayChanged);
        }
    }

    /// <summary>
    /// A handler of <see cref="SelectedChanging"/> can refuse the change; an output that is not
    /// selectable is never selected.
    /// </summary>
    public bool IsSelected
    {
        get => _isSelected;
        set
        {
            if (value == _isSelected || (value && !IsSelectable))
            {
                return;
            }

            var args = new ValueChangeEventArgs<bool>(value, _isSelected, cancelable: true);
            SelectedChanging?.Invoke(this, args);
            if (args.IsCancelled)
            {
                return;
            }

            Notifier.SetProperty(ref _isSelected, value);
            Notifier.RaiseEvent(SelectedChanged);
        }
    }

    public bool IsSelectable
    {
        get => _isSelectable;
        set
        {
            if (Notifier.SetProperty(ref _isSelectable, value) && !value)
            {
                IsSelected = false;
            }
        }
    }
}
