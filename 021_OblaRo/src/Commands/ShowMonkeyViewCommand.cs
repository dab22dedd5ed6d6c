/*
 * A singleton command that shows the monkey view, with the view model supplied by the injected
 * factory; it can run only while Globals.HasFeature(Feature.Monkey) is true, and its hotkey is
 * fixed rather than user-assignable.
 */
using OblaRo.ViewModels.Diagnostics;

namespace OblaRo.Commands
{
    [ServiceRegistration(CreationPolicy.Singleton, typeof(IShowMonkeyViewCommand))]
    public class ShowMonkeyViewCommand : ShowWindowViewCommandBase<IMonkeyViewModel>, IShowMonkeyViewCommand
    {
        public ShowMonkeyViewCommand(Func<IMonkeyViewModel> factory, ICommandContext commandContext) :
            base(factory, commandContext)
        {
            DisplayName = "Show Monkey";
            IsHotkeyReadOnly = true;
        }

        protected override bool CanExecuteOverride(object? parameter)
        {
            return Globals.HasFeature(Feature.Monkey);
        }
    }
}
