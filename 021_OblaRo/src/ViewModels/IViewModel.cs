using OblaRo.Commands;
using OblaRo.IO;
using OblaRo.Services;
using OblaRo.Settings;
using OblaRo.Threading;

namespace OblaRo.ViewModels
{
    /// <summary>
    /// A generic implementation of the MVVM pattern.
    /// </summary>
    public interface IViewModel : IObservableObject, ICanUndo
    {
        event EventHandler Activated;
        event EventHandler VisibleChanged;
        event EventHandler EnabledChanged;

        /// <summary>
        /// The view arrives as object, so the contract does not tie the model to one UI toolkit.
        /// </summary>
        void ViewAttached(object view);
        void ViewDetached(object view);
        void ViewActivated();
        void ViewAppearing();
        void ViewAppeared();
        void ViewDisappearing();
        void ViewDisappeared();

        /// <summary>Lets the view follow changes to <paramref name="collection"/> made off the UI thread.</summary>
        void SetViewSynchronizationEnabled<T>(IReadOnlyObservableList<T> collection, bool isEnabled = true);

        /// <summary>
        /// Returns a Task; callers that await it see a failure, a call left unawaited does not.
        /// </summary>
        Task Initialize();

        bool IsVisible { get; set; }
        bool IsEnabled { get; set; }

        bool IsShown { get; }
        bool IsViewReady { get; }
        bool IsViewAttached { get; }
        bool IsAppShuttingDown { get; }

        /// <summary>
        /// Typed as object so the model carries no UI toolkit type.
        /// </summary>
        object PlatformView { get; }

        /// <summary>
        /// How the view is presented, read from the presentation attribute of its type; None while
        /// there is no view.
        /// </summary>
        ViewType ViewType => PlatformView switch
        {
            null => ViewType.None,
            var view => System.Reflection.CustomAttributeExtensions.GetCustomAttribute<OblaRo.Views.PresentationAttribute>(view.GetType(), true) switch
            {
                OblaRo.Views.WindowPresentationAttribute => ViewType.Window,
                OblaRo.Views.DockablePresentationAttribute => ViewType.Dockable,
                _ => ViewType.Content,
            },
        };

        string DisplayName { get; }

        bool HasInputFocus { get; set; }

        bool IsInputFocusable { get; }

        IAppSettings AppSettings { get; }

        ICommands Commands { get; }
        INavigationService NavigationService { get; }
        IUndoService UndoService { get; }
        IDragDropListener DragDropListener { get; }
        IContextualMenuViewModel ContextualMenuModel { get; }

        IViewModelContext ViewModelContext { get; }
    }
}
