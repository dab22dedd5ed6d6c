using OblaRo.Devices;
using OblaRo.Services;
using OblaRo.Threading;

namespace OblaRo.ViewModels.Presentation
{
    /// <summary>
    /// Represents a presentation display viewmodel that presents content
    /// through a window on a target display.
    /// </summary>
    public interface IPresentationDisplayViewModelBase :
        IPresentationViewModel,
        IWindowViewModel,
        ISelectable
    {
        /// <summary>
        /// Raised when selection state will change.
        /// </summary>
        event EventHandler<ValueChangeEventArgs<bool>>? SelectedChanging;

        /// <summary>
        /// Raised when selection state has changed.
        /// </summary>
        event EventHandler? SelectedChanged;

        /// <summary>
        /// Raised when the target display changes.
        /// </summary>
        event EventHandler? TargetDisplayChanged;

        /// <summary>
        /// Gets the key hook service.
        /// </summary>
        IKeyHookService KeyHookService { get; }

        /// <summary>
        /// Gets whether the viewmodel is presenting.
        /// </summary>
        bool IsPresenting { get; }

        /// <summary>
        /// Gets or sets the display instance the viewmodel is prepared to present upon.
        /// </summary>
        IDisplay? TargetDisplay { get; set; }

        /// <summary>
        /// Retires a presentation window after shutdown has commenced.
        /// </summary>
        void Retire();
    }
}
