using System;
using System.Linq;
using System.Threading.Tasks;
using OblaRo.Collections;
using OblaRo.Data;
using OblaRo.Drawing;
using OblaRo.Drawing.Animation;
using OblaRo.Logging;
using OblaRo.Models;
using OblaRo.Services;
using OblaRo.Threading;
using OblaRo.Transcripts;
using OblaRo.ViewModels;
using OblaRo.ViewModels.Presentation;

namespace OblaRo.Commands.Presentation;

/// <summary>
/// A command that shows the next scene of a scroller.
/// </summary>
/// <seealso cref="PresentationViewModelCommandBase" />
/// <seealso cref="IShowNextSceneCommand" />
[ServiceRegistration(CreationPolicy.Singleton, typeof(IShowNextSceneCommand))]
public class ShowNextSceneCommand
    : PresentationViewModelCommandBase, IShowNextSceneCommand
{
    /// <summary>
    /// Initializes a new instance of the <see cref="ShowNextSceneCommand"/> class.
    /// </summary>
    /// <param name="transcriptToolkit">
    /// A <see cref="ITranscriptToolkit"/> instance API.
    /// </param>
    /// <param name="commandContext">
    /// The <see cref="ICommandContext"/> to be injected.
    /// </param>
    public ShowNextSceneCommand(
        ITranscriptToolkit transcriptToolkit,
        ICommandContext commandContext)
        : base(commandContext)
    {
        // TranscriptToolkit is stored here but is not used by the scene navigation below.
        DisplayName = "Show Next Scene";
        TranscriptToolkit = transcriptToolkit;
    }


    private ITranscriptToolkit TranscriptToolkit { get; }


    /// <summary>
    /// Determines whether this instance can execute.
    /// </summary>
    /// <param name="viewModel">
    /// The <see cref="IPresentationViewModel"/>.
    /// </param>
    /// <param name="caseContext">
    /// The <see cref="ICaseContext"/>.
    /// </param>
    /// <returns>
    ///   <c>true</c> if this instance can execute; otherwise, <c>false</c>.
    /// </returns>
    protected override bool CanExecuteOverride(
        IPresentationViewModel viewModel,
        ICaseContext caseContext)
    {
        // With the Obsidian feature on, the navigation service's scene playlist for the content
        // host alone decides availability, and none of the canvas or scrolling text checks below
        // run.
        if (Globals.HasFeature_Obsidian)
        {
            var host = viewModel?.ContentHost;
            return host is not null
                && CommandContext.NavigationService.Presentation.HasScenePlaylist(host);
        }

        var scriptCanvas = viewModel?.Content.ActiveCanvas as IScriptCanvas;
        // Any script canvas enables the command without checking that a further scene exists; what
        // happens past the last scene is left to ShowNextScene.
        if (scriptCanvas is not null)
        {
            return true;
        }

        // Otherwise the command is enabled only when the scrolling text has a next scene.
        return TryGetScrollingTextScenes(viewModel, out _, out _, out _, out var nextScene)
            && nextScene is not null;
    }


    /// <summary>
    /// Executes the command against the specified view model.
    /// </summary>
    /// <param name="viewModel">The presentation view model.</param>
    /// <param name="caseContext">A case context from which models can be read.</param>
    /// <param name="status">
    /// A status object which can be updated to report progress.
    /// </param>
    /// <returns>
    /// A <see cref="Task" /> which can be awaited until execution completes.
    /// </returns>
    protected override async Task<CommandResult> ExecuteOverride(
        IPresentationViewModel viewModel,
        ICaseContext caseContext,
        IExecutionStatus status)
    {
        if (Globals.HasFeature_Obsidian)
        {
            // A missing host or a playlist that cannot advance reports Cancelled rather than
            // failing.
            var host = viewModel?.ContentHost;
            return host is not null
                && CommandContext.NavigationService.Presentation.TryMoveScene(host, next: true)
                ? CommandResult.Completed
                : CommandResult.Cancelled;
        }

        // Scrolling text is tried before the script canvas here, while CanExecute tries the canvas
        // first, so when both apply, execution follows the scrolling text.
        if (TryGetScrollingTextScenes(viewModel, out _, out _, out _, out var nextScene)
            && nextScene is not null)
        {
            // The whole auto-advance group of the next scene is read inside one repository read
            // and published together.
            var autoAdvanceGroup = await caseContext.Repository.Read(r => nextScene.GetAutoAdvanceGroup(r));
            await PublishScrollingText(autoAdvanceGroup);
            return CommandResult.Completed;
        }

        if (viewModel?.Content.ActiveCanvas is not IScriptCanvas canvas)
        {
            return CommandResult.Cancelled;
        }

        var change = await canvas.ShowNextScene(doNotAutoPlay: false);
        // CurrentScene is read after the move, so the undo label names the newly shown scene; with
        // no current scene the label ends in empty quotes.
        viewModel.AddUndoAction(change, new UserAction("Show Next '" + canvas.CurrentScene?.Record.Barcode + "'"));

        return CommandResult.Completed;
    }
}
