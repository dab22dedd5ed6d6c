namespace OblaRo.Commands;

/// <summary>
/// The program's commands, with those only the WPF menus use.
/// </summary>
public interface IWpfCommands : ICommands
{
    ISubMenuParentCommand SubMenuParent { get; }
}
