using OblaRo.Collections;
using OblaRo.Drawing;
using OblaRo.IO;
using OblaRo.Messaging;
using OblaRo.Services;
using OblaRo.Threading;

namespace OblaRo.ViewModels;

/// <summary>
/// Represents the context in which canvas view-models are executed.
/// </summary>
public interface ICanvasViewModelContext : ICanvasContext, IHasDispatcher, IViewModelContext
{
    /// <summary>
    /// Creates a timeline view-model.
    /// </summary>
    ITimelineViewModel CreateTimelineModel();

    /// <summary>
    /// Creates a tuning view-model.
    /// </summary>
    ITuningViewModel CreateTuningModel();

    /// <summary>
    /// Registers a canvas view-model with this context.
    /// </summary>
    /// <param name="viewModel">The view-model to register.</param>
    void RegisterViewModel(ICanvasViewModel viewModel);

    /// <summary>
    /// Unregisters a canvas view-model from this context.
    /// </summary>
    /// <param name="viewModel">The view-model to unregister.</param>
    void UnregisterViewModel(ICanvasViewModel viewModel);

    /// <summary>
    /// Gets the application messenger.
    /// </summary>
    IMessenger AppMessenger { get; }

    /// <summary>
    /// Gets the case provider.
    /// </summary>
    ICaseProvider Case { get; }

    /// <summary>
    /// Gets the file manager.
    /// </summary>
    IFileManager FileManager { get; }

    /// <summary>
    /// Gets the view-models that are visible.
    /// </summary>
    IEnumerable<ICanvasViewModel> VisibleViewModels { get; }

    /// <summary>
    /// Gets all the registered view-models.
    /// </summary>
    IReadOnlyObservableList<ICanvasViewModel> ViewModels { get; }
} // interface ICanvasViewModelContext
