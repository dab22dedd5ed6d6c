/*
 * Enters presentation mode through the navigation service. It can execute only while not
 * presenting, and it is invalidated whenever the presentation mode changes.
 */
namespace OblaRo.Commands.Presentation;

[ServiceRegistration(CreationPolicy.Singleton, typeof(IStartPresentingCommand))]
public class StartPresentingCommand : Command, IStartPresentingCommand
{
   public StartPresentingCommand(ICommandContext commandContext) : base(commandContext)
   {
      DisplayName = "Start Presenting";
      Category = CommandCategory.Presentation;
      InvalidatesWhen.PresentationModeChanged = true;
   }

   protected override bool CanExecuteOverride()
   {
      return !CommandContext.NavigationService.Presentation.IsPresenting;
   }

   protected override async Task<CommandResult> ExecuteOverride(IExecutionStatus status)
   {
      // Completes only after StartPresenting finishes.
      await CommandContext.NavigationService.Presentation.StartPresenting();

      return CommandResult.Completed;
   }
}
