/*
 * Generates a PDF hotkey reference in the application's temp folder and opens it in the default
 * app. The constructor stores the injected generator and marks the command as long-running. On
 * execution, an existing file at the fixed path is deleted first; if that fails, another free path
 * is used instead. A cancellation becomes a Cancelled result, and any other exception becomes a
 * faulted task.
 */
using Autofac;
using OblaRo.IO;
using OblaRo.Services;
using OblaRo.Threading;

namespace OblaRo.Commands
{
    [ServiceRegistration(CreationPolicy.PerDependency, typeof(ICreateHotkeyCardCommand))]
    public class CreateHotkeyCardCommand : Command, ICreateHotkeyCardCommand
    {
        //============================================================
        public CreateHotkeyCardCommand(IHotkeyCardGenerator cardGenerator, ICommandContext commandContext) : base(commandContext)
        {
            CardGenerator = cardGenerator;
            DisplayName = "Create Hotkey Guide";
            IsLongRunning = true;
        }

        //============================================================
        protected override Task<CommandResult> ExecuteOverride(IExecutionStatus status)
        {
            try
            {
                string fileName = Path.Combine(CommandContext.FileManager.Paths.TempFolder, "OblaRo Hotkey Reference.pdf");

                if (File.Exists(fileName))
                {
                    try
                    {
                        // Deleting first lets the fixed file name be reused on each run rather
                        // than piling up numbered copies.
                        File.Delete(fileName);
                    }
                    catch
                    {
                        // Any exception from the delete lands here, so a file that can't be
                        // removed never blocks generation; the output just goes to a different
                        // path.
                        fileName = CommandContext.FileManager.GetFirstAvailableFilePath(fileName);
                    }
                }

                // This runs synchronously on the calling thread. If it throws
                // OperationCanceledException, the handler below turns that into a Cancelled
                // result.
                CardGenerator.Generate(fileName, status);

                CommandContext.FileManager.OpenInDefaultApp(fileName);

                return Task.FromResult(CommandResult.Completed);
            }
            catch (OperationCanceledException)
            {
                return Task.FromResult(CommandResult.Cancelled);
            }
            catch (Exception ex)
            {
                // Other failures come back as a faulted task rather than being thrown, so they
                // show up to whoever awaits the result.
                return Task.FromException<CommandResult>(ex);
            }
        }

        //============================================================
        // Members
        //============================================================

        //============================================================
        // Properties

        // Wiring
        private IHotkeyCardGenerator            CardGenerator               { get; }
    }
}
