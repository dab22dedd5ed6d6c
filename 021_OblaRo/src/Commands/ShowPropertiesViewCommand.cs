/*
 * A singleton command that passes its properties view-model factory to ShowDockableViewCommandBase
 * and sets only its display name.
 */
using OblaRo.ViewModels;

namespace OblaRo.Commands;

[ServiceRegistration(new[] { typeof(IShowPropertiesViewCommand) }, CreationPolicy.Singleton)]
public class ShowPropertiesViewCommand : ShowDockableViewCommandBase<IPropertiesViewModel>, IShowPropertiesViewCommand
{
    public ShowPropertiesViewCommand(Func<IPropertiesViewModel> factory, ICommandContext commandContext) : base(factory, commandContext)
    {
        DisplayName = "Show Properties";
    }
}
