using System.Windows;

namespace OblaRo.Commands;

/// <summary>
/// The command of a menu item that only opens a sub-menu: it can execute while one of its children can.
/// </summary>
public interface ISubMenuParentCommand : ICommand<FrameworkElement>
{
}
