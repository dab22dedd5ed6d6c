/*
 * Moves keyboard focus to the visible text box named SearchMediaBarField inside the main view,
 * first filling it with the parameter when one is given. The work is passed to InvokeAsyncChecked
 * on the application dispatcher at Normal priority. It yields Cancelled when no MainView or
 * matching box can be found, and Completed otherwise.
 */
using OblaRo.Extensions;
using OblaRo.Threading;
using OblaRo.Views;

using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;

namespace OblaRo.Commands;

using Application = System.Windows.Application;

[ServiceRegistration(CreationPolicy.NonShared, typeof(ISearchMediaBarCommand))]
public class SearchMediaBarCommand : SearchMediaBarCommandBase
{
    public SearchMediaBarCommand(ICommandContext commandContext)
        : base(commandContext) { }

    protected override Task<CommandResult> ExecuteOverride(
        string parameter,
        IExecutionStatus status)
    {
        return Application.Current.Dispatcher.InvokeAsyncChecked(() =>
        {
            // Something went wrong.
            if (this.CommandContext.NavigationService.MainViewModel?.PlatformView is not MainView mainView)
            {
                // Both a null main view model and a platform view that is not a MainView end up
                // here.
                return CommandResult.Cancelled;
            }

            // Only the first visible box with this exact name is used, so hidden boxes with the
            // same name are skipped.
            var searchBox = mainView
                .FindVisualChildren<TextBox>(t => t.IsVisible && t.Name == "SearchMediaBarField", true)
                .FirstOrDefault();

            // Something went wrong.
            if (searchBox is null)
            {
                return CommandResult.Cancelled;
            }

            // Set the text (number) in the box, if it was included.
            if (string.IsNullOrWhiteSpace(parameter) is false)
            {
                // A blank or whitespace parameter leaves the box unchanged; for example, "  "
                // keeps whatever the user had typed.
                searchBox.Text = parameter;
            }

            searchBox.Focus();

            return CommandResult.Completed;
        }, priority: DispatcherPriority.Normal);
    }
}
