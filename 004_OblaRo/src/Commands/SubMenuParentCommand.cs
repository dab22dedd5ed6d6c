using OblaRo.Threading;

using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace OblaRo.Commands;

/// <summary>
/// Represents the parent item for a sub-menu. No action is performed when this function is
/// executed.
/// </summary>
[ServiceRegistration(CreationPolicy.NonShared, typeof(ISubMenuParentCommand))]
public class SubMenuParentCommand : Command<FrameworkElement>, ISubMenuParentCommand
{
    public SubMenuParentCommand(ICommandContext commandContext)
        : base(commandContext) {}

    protected override bool CanExecuteOverride(
        FrameworkElement menuItem)
    {
        // Must have children
        if (menuItem is not ItemsControl itemsControl || itemsControl.Items.Count == 0)
        {
            return false;
        }

        // All() is true for an empty sequence. Items with no MenuItem among them, such as only
        // separators, therefore also return false below.
        var children = itemsControl.Items
            .OfType<MenuItem>();

        // If no item is visible, hide the menu
        if (children.All(i => i.Visibility != Visibility.Visible))
        {
            return false;
        }

        var items = itemsControl.Items
            .OfType<ICommandSource>()
            .Where(i => i.Command != null)
            .ToList();

        // If no child has a command, the children are treated as actionable and the parent stays
        // enabled.
        if (items.Any() is false) { return true; }

        // Ensure that at least one child can be executed
        return items
            .Any(i => i.Command.CanExecute(i.CommandParameter));
    }

    protected override Task<CommandResult> ExecuteOverride(FrameworkElement menuItemm, IExecutionStatus status)
    {
        // Completes at once; the actions are carried by the children.
        return Task.FromResult(CommandResult.Completed);
    }
}
