/*
 * Opens the support center. It prefers the in-app help topic command and falls back to the
 * external browser when that command cannot handle the online help center topic.
 */
using System;
using System.Threading.Tasks;
using OblaRo.Services;
using OblaRo.Threading;

namespace OblaRo.Commands;

[ServiceRegistration(new[] { typeof(IShowOnlineHelpCenterCommand) }, CreationPolicy.Singleton)]
public class ShowOnlineHelpCenterCommand : Command, IShowOnlineHelpCenterCommand
{
    public ShowOnlineHelpCenterCommand(ICommandContext commandContext) : base(commandContext)
    {
        DisplayName = "Show OblaRo Support Center";

        // The command can run without a valid license.
        ExecutionRequires.ValidLicense = false;
    }

    protected override async Task<CommandResult> ExecuteOverride(IExecutionStatus status)
    {
        var cmd = CommandContext.CommandManager.Commands.ShowHelpTopic;

        if (cmd.CanExecute(HelpTopic.OnlineHelpCenter))
        {
            // If we can handle the online support center in the app, then proceed.
            // Otherwise, just launch the browser (see below).
            return await cmd.Execute(HelpTopic.OnlineHelpCenter);
        }
        
        // Resolving an absolute path against the support site address replaces any path that
        // address had, keeping only its scheme, host and port.
        var url = new Uri(new Uri(Globals.SupportSiteUrl), "/support/").AbsoluteUri;
        
        return await CommandContext.CommandManager.Commands.OpenInBrowser.Execute(url);
    }
}
