/*
 * Replaces the window-dependent parts of NavigationService with fixed answers so the core can run
 * without a screen. Lookups find nothing. The three file dialogs return one shared cancelled
 * result. Binding updates, view refreshes and the focus check report false. Modal dialogs complete
 * at once with their result type's default, except IEditTranscriptInfoViewModel. All constructor
 * arguments pass unchanged to the base class.
 */
using Autofac;
using OblaRo.Collections.Specialized;
using OblaRo.Commands;
using OblaRo.IO;
using OblaRo.Services;
using OblaRo.ViewModels;
using OblaRo.ViewModels.Designations;
using OblaRo.ViewModels.Diagnostics;
using OblaRo.ViewModels.Presentation;
using OblaRo.Views;

namespace OblaRo.Examples.McpHost;

/// <summary>
/// The core's navigation with no windows: nothing is found on screen, and a dialog asked for is cancelled but the
/// transcript details, which the user accepts as the import fills them from the file's name.
/// </summary>
sealed class ConsoleNavigationService(
    Func<IMessageBoxViewModel> messageDialogFactory, Func<IErrorViewModel> errorDialogFactory, Func<IEditColorViewModel> editColorDialogFactory,
    IViewPresenter presenter, Lazy<IMainViewModel> mainModel, Lazy<IMediaBarViewModel> mediaBarModel, Lazy<IPresentationContext> presentation,
    Lazy<IWorkspaceManager> dock, Lazy<ICommandManager> commandManager, Lazy<IOblaRoContext> oblaRoContext, ILifetimeScope lifetimeScope)
    : NavigationService(messageDialogFactory, errorDialogFactory, editColorDialogFactory, presenter, mainModel, mediaBarModel, presentation,
        dock, commandManager, oblaRoContext, lifetimeScope)
{
    /// <summary>
    /// Always completes with null, whatever the type or predicate.
    /// </summary>
    public override Task<TViewModel?> Find<TViewModel>(Func<TViewModel, bool>? predicate = null) where TViewModel : class => Task.FromResult<TViewModel?>(null);
    public override Task<FileDialogResult> ShowOpenFolderDialog(string? folderPath = null, string? title = null) => Cancelled;
    public override Task<FileDialogResult> ShowOpenFileDialog(IFileFilter filter, string? folderPath = null, string? title = null,
        bool allowMultiple = false, string? filename = null) => Cancelled;
    public override Task<FileDialogResult> ShowSaveFileDialog(IFileFilter filter, string? folderPath = null, string? title = null) => Cancelled;
    /// <summary>
    /// Does nothing, since there is no view collection to keep in step.
    /// </summary>
    public override void SetViewSynchronizationEnabled<T>(IReadOnlyObservableList<T> collection, bool isEnabled) { }
    public override Task<bool> UpdateBindings(IViewModel viewModel, BindingUpdateDirection direction = BindingUpdateDirection.Both) => Task.FromResult(false);
    public override Task<bool> UpdateAllBindings(BindingUpdateDirection direction = BindingUpdateDirection.Both) => Task.FromResult(false);
    public override Task<bool> RefreshView(IViewModel viewModel) => Task.FromResult(false);
    protected override Task<bool> CheckApplicationFocused() => Task.FromResult(false);
    /// <summary>
    /// The double cast through object lets DialogResult.Yes be returned as TResult, so that
    /// dialog's TResult must be DialogResult for the cast to succeed. Every other dialog gets
    /// default: null for reference results, or false or 0 for value types such as bool or int.
    /// </summary>
    protected override Task<TResult> Navigate<TResult>(IDialogViewModel<TResult> viewModel) =>
        Task.FromResult(viewModel is IEditTranscriptInfoViewModel ? (TResult)(object)DialogResult.Yes : default!);

    /// <summary>
    /// Built once and shared by all three file-dialog overrides, so those calls allocate nothing.
    /// </summary>
    static readonly Task<FileDialogResult> Cancelled = Task.FromResult(new FileDialogResult(false));
}
