/*
 * Command contract that also carries an integer Preset value.
 */
namespace OblaRo.Commands.Annotations
{
    public interface IColorPresetCommandBase :
        ICommand,
        ICommandBase
    {
        int Preset { get; }
    }
}
