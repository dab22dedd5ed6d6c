/*
 * A singleton command that passes its viewer view-model factory to ShowDockableViewCommandBase and
 * sets only its display name.
 */
using OblaRo.ViewModels.Presentation;

namespace OblaRo.Commands;

[ServiceRegistration(new[] { typeof(IShowViewerViewCommand) }, CreationPolicy.Singleton)]
public class ShowViewerViewCommand : ShowDockableViewCommandBase<IViewerViewModel>, IShowViewerViewCommand
{
    public ShowViewerViewCommand(Func<IViewerViewModel> factory, ICommandContext commandContext) : base(factory, commandContext)
    {
        DisplayName = "Show Viewer";
    }
}
