using OblaRo.Presentation;
using OblaRo.Services;
using OblaRo.ViewModels;
using OblaRo.Threading;
using System.Threading.Tasks;

namespace OblaRo.Commands.Presentation
{
    /// <summary>
    /// Represents a command that selects the presentation mode zoom tool.
    /// </summary>
    [ServiceRegistration(CreationPolicy.Singleton, typeof(IZoomToolCommand))]
    public class ZoomToolCommand : PresentationCommandBase, IZoomToolCommand
    {
        #region [====== CONSTRUCTORS ======]

        /// <summary>
        /// Initializes a new instance of the <see cref="ZoomToolCommand"/> class.
        /// </summary>
        /// <param name="commandContext">
        /// The <see cref="ICommandContext"/> instance.
        /// </param>
        public ZoomToolCommand(ICommandContext commandContext) : base(commandContext)
        {
            DisplayName = "Zoom";
        }

        #endregion

        #region [====== PROTECTED OVERRIDES ======]

        /// <summary>
        /// Executes the command against the specified parameter.
        /// </summary>
        /// <param name="caseContext">
        /// The context data associated with the invocation.
        /// </param>
        /// <param name="status">
        /// The current status of the invocation.
        /// </param>
        /// <returns>
        /// The result of the operation.
        /// </returns>
        protected override Task<CommandResult> ExecuteOverride(ICaseContext caseContext, IExecutionStatus status)
        {
            // Writes the shared app settings rather than the view-model, so the zoom tool applies
            // to the whole presentation; the case context and status are not consulted.
            CommandContext.AppSettings.Presentation.ToolSettings.Tool = PresentationTool.Zoom;

            // Nothing here awaits, so the result is wrapped in an already completed task instead
            // of using an async method.
            return Task.FromResult(CommandResult.Completed);
        }

        #endregion
    }
}
