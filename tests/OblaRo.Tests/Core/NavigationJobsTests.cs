/*
 * Runs the core's real NavigationService with no screen: UserNavigation derives from it and
 * replaces every view-bound call (finding views, file dialogs, bindings, refresh, focus) with a
 * fixed answer. User is the IViewPresenter and plays the person at the keyboard: it records each
 * message box's text and closes the box with No through the same navigation service.
 * ShellPresentationThread runs dispatched work on the caller's thread. The test registers all
 * three in a CoreApp shell, shows a warning, and expects the returned task to finish with No after
 * the presenter has read the message.
 */
using System.Reflection;
using Autofac;
using OblaRo.Collections.Specialized;
using OblaRo.Commands;
using OblaRo.Drawing;
using OblaRo.Examples.McpHost;
using OblaRo.IO;
using OblaRo.Services;
using OblaRo.Threading;
using OblaRo.ViewModels;
using OblaRo.ViewModels.Presentation;
using OblaRo.Views;

namespace OblaRo.Tests.Core;

/// <summary>The core's own navigation, headless: the presenter stands for the user, who answers each message box it shows.</summary>
public sealed class NavigationJobsTests
{
    internal sealed class UserNavigation(Func<IMessageBoxViewModel> messageDialogFactory, Func<ViewModels.Diagnostics.IErrorViewModel> errorDialogFactory,
        Func<IEditColorViewModel> editColorDialogFactory, IViewPresenter presenter, Lazy<IMainViewModel> mainModel, Lazy<IMediaBarViewModel> mediaBarModel,
        Lazy<IPresentationContext> presentation, Lazy<IWorkspaceManager> dock, Lazy<ICommandManager> commandManager, Lazy<IOblaRoContext> oblaRoContext,
        ILifetimeScope lifetimeScope)
        : NavigationService(messageDialogFactory, errorDialogFactory, editColorDialogFactory, presenter, mainModel, mediaBarModel, presentation,
            dock, commandManager, oblaRoContext, lifetimeScope)
    {
        /// <summary>
        /// Find always gives null, so no view model is ever reported as already shown.
        /// </summary>
        public override Task<TViewModel?> Find<TViewModel>(Func<TViewModel, bool>? predicate = null) where TViewModel : class => Task.FromResult<TViewModel?>(null);
        /// <summary>
        /// The file dialogs need a window; any call throws, so a test that reaches one fails at
        /// that point and does not wait.
        /// </summary>
        public override Task<FileDialogResult> ShowOpenFolderDialog(string? folderPath = null, string? title = null) => throw new NotSupportedException();
        public override Task<FileDialogResult> ShowOpenFileDialog(IFileFilter filter, string? folderPath = null, string? title = null,
            bool allowMultiple = false, string? filename = null) => throw new NotSupportedException();
        public override Task<FileDialogResult> ShowSaveFileDialog(IFileFilter filter, string? folderPath = null, string? title = null) => throw new NotSupportedException();
        /// <summary>
        /// Without views there is nothing to synchronize, bind or refresh, so these members do
        /// nothing and report false.
        /// </summary>
        public override void SetViewSynchronizationEnabled<T>(IReadOnlyObservableList<T> collection, bool isEnabled) { }
        public override Task<bool> UpdateBindings(IViewModel viewModel, BindingUpdateDirection direction = BindingUpdateDirection.Both) => Task.FromResult(false);
        public override Task<bool> UpdateAllBindings(BindingUpdateDirection direction = BindingUpdateDirection.Both) => Task.FromResult(false);
        public override Task<bool> RefreshView(IViewModel viewModel) => Task.FromResult(false);
        /// <summary>
        /// The application always counts as focused.
        /// </summary>
        protected override Task<bool> CheckApplicationFocused() => Task.FromResult(true);
    }

    /// <summary>
    /// Navigation is reached through Lazy because UserNavigation takes an IViewPresenter in its
    /// constructor; resolving both eagerly would make each need the other first.
    /// </summary>
    sealed class User(Lazy<INavigationService> navigation) : IViewPresenter
    {
        /// <summary>
        /// Holds the text of the latest message box shown, or null until one has appeared.
        /// </summary>
        public string? Read;
        public Task Show(IViewModel viewModel)
        {
            // Views other than message boxes are accepted and complete at once.
            if (viewModel is not IMessageBoxViewModel box)
                return Task.CompletedTask;
            Read = box.Message;
            // Answers No by closing the box through navigation, which is what completes the task
            // ShowWarningDialog returned.
            return navigation.Value.Close(box, DialogResult.No);
        }
        public Task Close(IViewModel viewModel) => Task.CompletedTask;
    }

    /// <summary>The shell's presentation thread: work sent to it runs on the caller's thread.</summary>
    internal sealed class ShellPresentationThread : SynchronousDispatcher, IPresentationDispatcher;

    [Fact]
    public async Task WarningDialogComesBackWithTheUsersAnswer()
    {
        // All three are SingleInstance, so the User resolved at the end is the same one the
        // navigation presented to.
        using var app = new CoreApp(shell =>
        {
            shell.RegisterType<UserNavigation>().As<INavigationService>().SingleInstance();
            shell.RegisterType<User>().As<IViewPresenter>().SingleInstance();
            shell.RegisterType<ShellPresentationThread>().As<IPresentationDispatcher>().SingleInstance();
            // The shell's canvases and their hosts draw on screen: here they are absent.
            foreach (var absent in new[] { typeof(ICanvasRenderer), typeof(Presentation.Composition.IPresentationHost) })
                shell.Register(_ => DispatchProxy.Create(absent, typeof(ConsoleShell.Absent))).As(absent).ExternallyOwned();
        });
        var navigation = app.Get<INavigationService>();

        var answer = navigation.ShowWarningDialog("The exhibit file is missing.");

        // If the answer never arrives, WhenAny returns the 30-second delay instead, and
        // Assert.Same fails rather than leaving the test to hang.
        Assert.Same(answer, await Task.WhenAny(answer, Task.Delay(TimeSpan.FromSeconds(30))));
        Assert.Equal(DialogResult.No, await answer);
        Assert.Equal("The exhibit file is missing.", ((User)app.Get<IViewPresenter>()).Read);
    }
}
