using Autofac;
using OblaRo.Commands;
using OblaRo.Data;
using OblaRo.IO;
using OblaRo.Messaging;
using OblaRo.Services;
using OblaRo.Settings;
using OblaRo.Threading;

namespace OblaRo.ViewModels
{
    /// <summary>
    /// Manages resources beyond the scope of a view model. (WPF requires a UIElement instance for many of these resources)
    /// </summary>
    public interface IViewModelContext : INotify, IHasDispatcher
    {
        IDragDropListener CreateDropListener();
        IUndoService CreateUndoService();
        /// <summary>
        /// The class constraint keeps value types out of item wrappers.
        /// </summary>
        IItemViewModel<T> CreateItem<T>(T item) where T : class;
        /// <summary>
        /// Takes the target view model, so one context can build menus for many models.
        /// </summary>
        IContextualMenuViewModel CreateContextualMenuModel(IViewModel target);

        IClipboard Clipboard { get; }
        INavigationService NavigationService { get; }
        ICommandManager CommandManager { get; }
        IFileManager FileManager { get; }
        IAppSettings AppSettings { get; }
        IMessenger AppMessenger { get; }
        bool IsAppShuttingDown { get; }
        ICaseProvider Case { get; }
        IPaths Paths { get; }

        IOblaRoContext OblaRoContext { get; }
    }
}
