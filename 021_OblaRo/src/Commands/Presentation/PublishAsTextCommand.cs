using System.Diagnostics.CodeAnalysis;
using OblaRo.Collections;
using OblaRo.Commands.Presentation;
using OblaRo.Drawing.Animation;
using OblaRo.Logging;
using OblaRo.Models;
using OblaRo.Presentation.Composition;
using OblaRo.Services;
using OblaRo.Threading;
using OblaRo.Transcripts;
using OblaRo.ViewModels;
using OblaRo.ViewModels.Designations;
using OblaRo.ViewModels.Presentation;
using OblaRo.Graphics.Composition;

namespace OblaRo.Commands.Presentation;

/// <summary>
/// Base for commands that act on whatever record the presentation display currently shows, such as
/// annotation and editing.
/// </summary>
public abstract class PresentationViewModelCommandBase : PresentationCommandBase<IPresentationViewModel>
{
    protected PresentationViewModelCommandBase(ICommandContext commandContext) : base(commandContext)
    {
        // The target record depends on the active media, so a change to it must re-evaluate
        // CanExecute.
        InvalidatesWhen.ActiveMediaChanged = true;
    }

    protected override bool CanExecuteOverride(IPresentationViewModel? parameter, ICaseContext caseContext)
    {
        if (Globals.HasFeature_Obsidian)
        {
            // The command acts on the placed (active) scene, not the host's
            // visible composition — a co-presented scene can hide itself while
            // the placed scene is still the right target for annotation,
            // edit, and similar commands.
            var composition = parameter?.ContentHost?.State.Composition;
            // Without a composition, or with a hidden root, there is nothing placed to act on.
            if (composition is null || composition == Composition.Empty || !composition.Root.IsVisible)
                return false;
        }
        else
        {
            // A null parameter yields null here, which also disables the command, as does a
            // blanked display.
            if (parameter?.Content.IsBlanked() != false)
                return false;
        }

        return base.CanExecuteOverride(parameter, caseContext);
    }

    protected override bool TryPrepareParameter(ref IPresentationViewModel? viewModel)
    {
        return TryGetPresentationViewModel(out viewModel, viewModel);
    }

    /// <summary>
    /// Awaits any in-flight annotation page save of the active presentation.
    /// Resolves immediately when no save is pending.
    /// </summary>
    protected Task WaitForPendingAnnotationSave()
    {
        // With no active presentation this completes at once, so callers can always await it.
        return CommandContext.NavigationService.Presentation?.PendingAnnotationSave ?? Task.CompletedTask;
    }

    protected async Task<IReadOnlyArray<TRecord>> GetShownRecordsObsidian<TRecord>(IPresentationViewModel viewModel, bool getAttachmentsIfPossible, ICaseContext caseContext) where TRecord : class, IRecord
    {
        var host = viewModel?.ContentHost;

        // The placed (active) scene is the right target for annotation, edit,
        // and similar commands — the host's visible composition may belong to
        // a paired scene that doesn't own the annotation body.
        if (host is not null)
        {
            var state = host.State;

            if (state is not null)
            {
                var paneIndex = PresentationSceneReader.GetActivePaneIndex(state);

                IReadOnlyList<ISceneRecord>? sceneRun = null;
                // -1 means no scene run is known for this host.
                var sceneIndex = -1;

                var pres = CommandContext.NavigationService.Presentation;
                if (pres is not null && pres.TryGetSceneRun(host, out var sceneRunFromPres, out var sceneIndexFromPres, out _))
                {
                    // Scene run of the host, as known to the presentation
                    sceneRun = sceneRunFromPres;
                    sceneIndex = sceneIndexFromPres;
                }

                // Per-kind presented-record resolution, owned by PresentedRecord
                var presented = await PresentedRecord.Resolve(state.Composition, paneIndex, sceneRun, sceneIndex, caseContext.Repository);

                // An explicit Designation slot with no resolvable presented
                // record has no annotatable body — return empty rather than
                // falling back to the whole deposition.
                if (presented is null && PresentedRecord.ShowsDesignation(state.Composition, paneIndex))
                    return ReadOnlyArray<TRecord>.Empty;

                // A Designation attachment is skipped so that the scene record itself is used.
                if (presented is not null)
                {
                    if (getAttachmentsIfPossible)
                    {
                        if (presented is not ISceneRecord scene || scene.Attachment is not Designation)
                        {
                            if (Record.GetAttachmentOrSelf(presented, true) is TRecord result)
                                return ReadOnlyArray.AsReadOnlyArrayOf<TRecord>(result);

                            // Tried only when the first lookup yields no TRecord.
                            if (Record.GetAttachmentOrSelf(presented, false) is TRecord result2)
                                return ReadOnlyArray.AsReadOnlyArrayOf<TRecord>(result2);
                        }
                    }

                    // Used when no attachment of the requested type was found.
                    if (presented is TRecord typed)
                        return ReadOnlyArray.AsReadOnlyArrayOf<TRecord>(typed);
                }
            }
        }

        // Fallback: GetRecords handles ScriptCanvas scene records and the
        // media bar selection.
        return GetRecords<TRecord>(viewModel, getAttachmentsIfPossible, true);
    }

    protected override IReadOnlyArray<TRecord> GetRecords<TRecord>(object? parameter, bool getAttachmentsIfPossible, bool fallbackToMediaBarSelection, out bool? isInNotebookTree)
    {
        // Set only by the base lookup; stays null when a presentation-specific source answers.
        isInNotebookTree = null;

        // Fallback chain for the active pres:
        //   1. ScriptCanvas.CurrentScene (scene-level record)    ← scene
        //   2. IRecordWithAttachment.Attachment (designation)   ← attachment when requested
        //   3. The active record set's media record              ← media fallback
        // The attachment step is deliberately guarded: a Designation attachment is
        // not returned, and the scene record is used instead.
        if (parameter is IPresentationViewModel presentationViewModel)
        {
            // The script canvas's current scene takes priority over the media bar record.
            if (presentationViewModel.ActiveCanvas is ScriptCanvas scriptCanvas && scriptCanvas.CurrentScene?.Record is TRecord ccRecord)
            {
                if (getAttachmentsIfPossible && ccRecord is IRecordWithAttachment ccScene && ccScene.Attachment is TRecord ccAttachment && ccScene.Attachment is not Designation)
                    return ReadOnlyArray.AsReadOnlyArrayOf<TRecord>(ccAttachment);

                return ReadOnlyArray.AsReadOnlyArrayOf<TRecord>(ccRecord);
            }

            if (presentationViewModel.Content.ActiveRecordSet.MediaRecord is TRecord mediaBarRecord)
                return ReadOnlyArray.AsReadOnlyArrayOf<TRecord>(mediaBarRecord);
        }

        // Used only when the parameter is not a presentation view model or neither source matched.
        return base.GetRecords<TRecord>(parameter, getAttachmentsIfPossible, fallbackToMediaBarSelection, out isInNotebookTree);
    }
}

[ServiceRegistrationAttribute(CreationPolicy.Singleton, typeof(IPublishAsTextCommand))]
public class PublishAsTextCommand : RecordCommandBase<IPublishCommandParameter>, IPublishAsTextCommand
{
    public PublishAsTextCommand(ITranscriptToolkit transcriptToolkit, ICommandContext commandContext) : base(commandContext)
    {
        DisplayName = "Publish as Text Only";
        DisplayNameMultiLine = "Publish as Text Only";
        Category = CommandCategory.Presentation;
        TranscriptToolkit = transcriptToolkit;
        // Availability depends on the presentation mode, so a mode change must re-query
        // CanExecute.
        InvalidatesWhen.PresentationModeChanged = true;
    }

    protected ITranscriptToolkit TranscriptToolkit { get; }

    protected override bool CanExecuteOverride(IPublishCommandParameter param, ICaseContext caseContext)
    {
        // Text-only publish is never offered where an ordinary publish is refused.
        if (!CommandContext.CommandManager.Commands.Presentation.Publish.CanExecute(param))
            return false;

        // When a transcript viewer has hotkey focus, only its selection counts and records are not
        // consulted.
        if (CommandContext.NavigationService.HotkeyFocusedViewModel is ITranscriptViewerViewModel transcriptViewer)
        {
            return transcriptViewer.TryGetSelection(out _, out _);
        }
        else
        {
            if (GetRecords<IScriptRecord>(param).Count == 1)
                return true; // Actual deposition; don't require nested scenes

            // Only scenes whose attachment is a Designation can be rendered as transcript text.
            var scenes = GetRecords<ISceneRecord>(param).Where(r => r.Attachment is Designation).ToReadOnly();
            return scenes.Count > 0;
        }
    }

    protected override async Task<CommandResult> ExecuteOverride(IPublishCommandParameter param, ICaseContext caseContext, IExecutionStatus status)
    {
        var focusViewModel = CommandContext.NavigationService.HotkeyFocusedViewModel;

        var prez = CommandContext.NavigationService.Presentation;
        var settings = CommandContext.AppSettings.Presentation.TranscriptTextSettings;

        await CommandContext.CommandManager.Commands.Presentation.StartPresenting.Execute(); // needed to set up booth/dual monitor view, etc.

        if (focusViewModel is ITranscriptViewerViewModel transcriptViewer && transcriptViewer.TryGetSelection(out var lines, out var depo))
        {
            // A refused publish cancels before anything is shown or an undo entry is added.
            if (!await prez.CanPublish(depo))
                return CommandResult.Cancelled;

            // The selection is assumed to hold at least one line.
            var depoId = lines[0].Deposition?.Id;

            string undoCaption;
            // The deposition id goes in the caption only when every line shares it; a mixed
            // selection gets the generic caption.
            if (depoId is not null && lines.All(l => l.Deposition?.Id == depoId))
                undoCaption = $"Publish '{depoId}' from {lines[0].PageLine} as Text";
            else
                undoCaption = $"Publish transcript text from {lines[0].PageLine}";

            if (Globals.HasFeature_Obsidian)
            {
                // Build the impeachment up front: this path publishes no composition
                // for the editor to wrap on its first edit, so snapshot-on-edit needs
                // an immutable copy of the depo as the lineage root.
                var impeachmentScene = await CreateImpeachmentScene(depo, lines, caseContext);
                // The impeachment scene may be null, in which case the composition is not
                // identified with any record.
                return PublishTranscriptTextObsidian(prez, "transcript-text/" + (depoId ?? "selection"), lines.ToItems(), settings, undoCaption, null, impeachmentScene);
            }

            var result = await prez.PresentationContent.ShowTranscriptText(lines, settings: settings, transition: null);
            prez.AddUndoAction(result, new UserAction(undoCaption));
            return CommandResult.Completed;
        }
        else
        {
            IReadOnlyArray<IScriptRecord> scripts = GetRecords<IScriptRecord>(param); // grab *before* any await!  async calls can null out the deferred selection

            IReadOnlyList<ISceneRecord> scenes;
            using (var repo = await caseContext.Repository.OpenRead())
            {
                // A single script publishes all of its child scenes, whether or not they carry a
                // designation.
                if (scripts.Count == 1)
                {
                    var children = await scripts[0].GetChildren(repo);
                    scenes = ((IReadOnlyArray)children).ToReadOnly<ISceneRecord>();
                }
                else
                {
                    scenes = GetRecords<ISceneRecord>(param).Where(r => r.Attachment is Designation).ToReadOnly();
                }

                if (scenes.Count == 0)
                    return CommandResult.Cancelled;

                // Pull in the rest of the auto-advance group.  Otherwise only the
                // first scene is published.
                scenes = await scenes[0].GetAutoAdvanceGroup(repo);
            }

            if (!await prez.CanPublish(scenes[0]))
                return CommandResult.Cancelled;

            // One scene gives "Publish 'A' as Text"; three scenes A, B, C give "Publish 'A' to 'C'
            // as Text".
            var undoCaption = scenes.Count == 1 ? $"Publish '{scenes[0].Barcode}' as Text" : $"Publish '{scenes[0].Barcode}' to '{scenes[^1].Barcode}' as Text";

            if (Globals.HasFeature_Obsidian)
            {
                // Collect the designation lines of every scene in the group.
                var designationLines = new List<TranscriptLine>();
                foreach (var scene in scenes)
                {
                    // Scenes without a Designation contribute no lines.
                    if (scene.Attachment is Designation designation)
                        designationLines.AddRange(designation.GetDesignationLines(false));
                }

                return PublishTranscriptTextObsidian(prez, "transcript-text/" + scenes[0].Barcode, designationLines, settings, undoCaption, scenes[0].ToDisplayInfo());
            }

            var result = await prez.PresentationContent.ShowTranscriptText(scenes, settings: settings, transition: null);
            prez.AddUndoAction(result, new UserAction(undoCaption));
            return CommandResult.Completed;
        }
    }

    /// <summary>
    /// Builds the impeachment-shaped scene for the supplied lines.  Failures are
    /// non-fatal — <c>null</c> is returned and the publish still proceeds, so a
    /// repository hiccup here doesn't block the publish action.
    /// </summary>
    private async Task<ISceneRecord?> CreateImpeachmentScene(Deposition depo, IReadOnlyList<ITranscriptLineViewModel> lines, ICaseContext caseContext)
    {
        // Any failure, including from the deep clone or the repository, is logged and becomes
        // null.
        try
        {
            // Work on an isolated deep copy so the depo's own line tree is left
            // untouched by building the impeachment.
            var depoClone = depo.Clone(deepCopy: true);

            using (var repo = await caseContext.Repository.OpenRead())
                await depoClone.LoadChildren(repo);

            var impeachment = await TranscriptToolkit.CreateImpeachmentScript(depoClone, lines, caseContext);
            // Only the first scene of the impeachment script is used. Null when the toolkit
            // returns no script.
            return impeachment is null ? null : ScriptScenes.GetScenes(impeachment).FirstOrDefault();
        }
        catch (Exception ex)
        {
            // Publish continues without the impeachment scene.
            Log.Warning("Failed to build the impeachment for a text-only publish; it will not be logged.", LogAspect.Composition, ex.ToString());
            return null;
        }
    }

    private CommandResult PublishTranscriptTextObsidian(
        IPresentationContext prez,
        string contentId,
        IReadOnlyList<TranscriptLine> textLines,
        OblaRo.Settings.ScrollingTextSettings settings,
        string undoCaption,
        MediaDisplayInfo? displayInfo = null,
        IMediaRecord? presentedAs = null)
    {
        var composed = prez.Composer.ComposeTranscriptText(contentId, textLines, settings, displayInfo);
        // Nothing is attached and no undo entry is added when the composer produces nothing.
        if (composed == Composition.Empty)
            return CommandResult.Cancelled;

        if (presentedAs is not null)
            prez.IdentifyPresented(composed, presentedAs);

        prez.StopPresentationPlaylist();

        // Read before Attach so that undo restores the previous composition rather than the new
        // one.
        var oldComposition = prez.PresentationHost.State.Composition;
        prez.PresentationHost.Attach(composed);
        // Undo reattaches the old composition to this host.
        prez.AddUndoAction(oldComposition, composed, (ICompositionHost)prez.PresentationHost, new UserAction(undoCaption));
        return CommandResult.Completed;
    }
}
