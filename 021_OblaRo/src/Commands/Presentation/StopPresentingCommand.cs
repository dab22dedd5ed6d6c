/*
 * Stops presenting in two stages. When the content is visible, execution only blanks it and
 * records an undo step. A later execution, or one with DoNotBlankFirst, may ask for confirmation
 * and then stops presenting. The Obsidian path does the same with compositions: it blanks by
 * attaching a copy whose root is hidden and pausing playback. ConfirmClose can switch off future
 * confirmations.
 */
using CommunityToolkit.Mvvm.DependencyInjection;

using OblaRo.Drawing;
using OblaRo.Drawing.Animation;
using OblaRo.Models;
using OblaRo.Presentation.Commands;
using OblaRo.Presentation.Composition;
using OblaRo.ViewModels;
using OblaRo.ViewModels.Presentation;

using static OblaRo.Properties.Resources;

using Composition = OblaRo.Graphics.Composition.Composition;
using OblaRo.Graphics.Composition;

namespace OblaRo.Commands.Presentation;

/// <summary>
/// DoNotBlankFirst skips the blanking stage and goes straight to confirmation and stopping.
/// </summary>
public class StopPresentingCommandParameter : IStopPresentingCommandParameter
{
   public bool DoNotBlankFirst { get; set; }
}

[ServiceRegistration(CreationPolicy.Singleton, typeof(IStopPresentingCommand))]
public class StopPresentingCommand : Command<IStopPresentingCommandParameter>, IStopPresentingCommand
{
   public StopPresentingCommand(ICommandContext commandContext) : base(commandContext)
   {
      DisplayName = Presentation_Stop;
      Category = CommandCategory.Presentation;
      InvalidatesWhen.PresentationModeChanged = true;
      Priority = 10;
   }

   protected override bool CanExecuteOverride(IStopPresentingCommandParameter param)
   {
      return CommandContext.NavigationService.Presentation.IsPresenting;
   }

   protected override async Task<CommandResult> ExecuteOverride(IStopPresentingCommandParameter param, IExecutionStatus status)
   {
      var prez = CommandContext.NavigationService.Presentation;

      if (Globals.HasFeature_Obsidian)
      {
         return await ExecuteObsidian(param, prez);
      }

      // Captured before the selection is cleared.
      bool isBlanked = prez.PresentationContent.IsBlanked();
      prez.ClearDrawingSelection();

      // A null parameter gives null here, which is not true, so blanking happens by default.
      if (param?.DoNotBlankFirst != true && !isBlanked)
      {
         var blankChange = await prez.PresentationContent.Blank();

         // Recorded as undoable so the blanked content can be restored.
         prez.AddUndoAction(blankChange, new UserAction("Blank Presentation"));
      }
      else
      {
         if (CommandContext.AppSettings.Presentation.ConfirmWhenClosingPresentation)
         {
            if (!await ConfirmClose())
            {
               return CommandResult.Cancelled;
            }
         }

         await prez.StopPresenting();
      }

      return CommandResult.Completed;
   }

   private async Task<CommandResult> ExecuteObsidian(IStopPresentingCommandParameter? param, IPresentationContext prez)
   {
      IPresentationHost host = prez.PresentationHost;
      Composition beforeComp = host.State.Composition;
      // Counts as empty when it is the Empty composition or its root is already hidden.
      bool isEmpty = beforeComp == Composition.Empty || !beforeComp.Root.IsVisible;

      if (param?.DoNotBlankFirst != true && !isEmpty)
      {
         // set-blank: build a new composition with root.IsVisible=false and publish.
         var plan = new SetRootVisibilityCommand(false);
         if (!prez.Composer.TryApply(beforeComp, plan, out Composition next))
         {
            // When the composer cannot apply the plan, nothing is attached and the command is
            // cancelled.
            return CommandResult.Cancelled;
         }
         host.Attach(next);
         host.Post(new PauseMessage());
         // The undo entry keeps both compositions so the previous visible state can be reattached.
         prez.AddUndoAction(beforeComp, next, host, new UserAction("Blank Presentation"));
         return CommandResult.Completed;
      }

      if (CommandContext.AppSettings.Presentation.ConfirmWhenClosingPresentation && !await ConfirmClose())
      {
         return CommandResult.Cancelled;
      }
      await prez.StopPresenting();
      return CommandResult.Completed;
   }

   protected async Task<bool> ConfirmClose()
   {
      var vm = CommandContext.NavigationService.CreateMessageDialog();

      string prompt = "Are you sure you want to stop presenting?";
      vm.IsApplyToAllVisible = true;
      vm.ApplyToAllCaption = "Don't ask again";
      vm.Configure(prompt, "Confirm", "Stop Presenting", null, "Cancel");
      vm.ButtonOrder = MessageBoxButtonOrder.NoFocus;
      vm.Icon = MessageBoxIcon.Question;

      var result = await vm.ShowDialog();

      // Checked whatever button was pressed, so "Don't ask again" takes effect even when the user
      // cancels.
      if (vm.ApplyToAll)
      {
         CommandContext.AppSettings.Presentation.ConfirmWhenClosingPresentation = false;
      }

      // Only a Yes result confirms; any other result leaves presentation running.
      return result == DialogResult.Yes;
   }
}
