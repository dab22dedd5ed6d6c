/*
 * Handles a digit hotkey that nothing else claimed and turns it into a "go to" prompt for a child
 * of the presented page, script or scene playlist. CanExecuteOverride and the two GetGoToTarget
 * methods decide whether a parent record is being shown and which one. ExecuteOverride then opens
 * a digits-only key capture that starts with the pressed digit. KeyCaptureComplete builds a child
 * media ID from the parent's Id and the typed number, looks it up in the repository, and shows it
 * as a scene or as media. A TaskCompletionSource links the capture callback back to
 * ExecuteOverride, which stays pending until the capture and lookup finish.
 */
using System;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using OblaRo.Data;
using OblaRo.Drawing;
using OblaRo.Drawing.Animation;
using OblaRo.Extensions;
using OblaRo.Logging;
using OblaRo.Messaging;
using OblaRo.Models;
using OblaRo.Services;
using OblaRo.Threading;
using OblaRo.ViewModels;
using OblaRo.ViewModels.Presentation;

namespace OblaRo.Commands.Presentation;

/// <summary>
/// A command that displays a page by its Id in the current directory.
/// </summary>
[ServiceRegistration(CreationPolicy.Singleton, typeof(IShowPageCommand))]
public class ShowPageCommand : PresentationCommandBase<IHotkey>, IShowPageCommand
{
    // ---------------------------------------------------------------------------------
    #region Fields
    // ---------------------------------------------------------------------------------


    private readonly Regex _intRegex = new("^[0-9]+$", RegexOptions.Compiled);
    /// <summary>
    /// Serves two roles: it raises the unhandled-hotkey event this command listens to, and it runs
    /// the number capture. Its IsCapturing flag gates CanExecuteOverride.
    /// </summary>
    private readonly IKeyHookService _keyHookService;


    // ---------------------------------------------------------------------------------
    #endregion
    // ---------------------------------------------------------------------------------
    #region Constructors
    // ---------------------------------------------------------------------------------


    /// <summary>
    /// Initializes a new instance of the <see cref="ShowPageCommand"/> class.
    /// </summary>
    /// <param name="commandContext">The <see cref="ICommandContext"/> to be injected.</param>
    public ShowPageCommand(IKeyHookService keyHookService, ICommandContext commandContext)
        : base(commandContext)
    {
        DisplayName = "Go to Page";
        Category = CommandCategory.Media;

        _keyHookService = keyHookService;
        // The command is registered as a singleton, so this subscription lasts for the life of the
        // service. Any digit hotkey that no other handler takes is offered to this command.
        _keyHookService.HotkeyUnhandled += HandleHotkeyUnhandled;

        IsHotkeyReadOnly = true;
    }


    // ---------------------------------------------------------------------------------
    #endregion
    // ---------------------------------------------------------------------------------
    #region Methods
    // ---------------------------------------------------------------------------------


    /// <summary>
    /// Determines whether this instance can execute.
    /// </summary>
    /// <param name="key">The hotkey which initiated execution, if any.</param>
    /// <param name="caseContext">The <see cref="CaseContext"/>.</param>
    /// <returns>
    /// <c>true</c> if this instance can execute; otherwise, <c>false</c>.
    /// </returns>
    protected override bool CanExecuteOverride(
        IHotkey key,
        ICaseContext caseContext)
    {
        // While a capture is running, digit keys belong to it. Returning false stops
        // HandleHotkeyUnhandled from claiming them and starting a nested capture.
        if (_keyHookService.IsCapturing)
        {
            return false;
        }

        // The pressed digit becomes the first character of the capture, so a leading 0 cannot
        // start a go-to. Pressing 3 seeds "3".
        if (key is null || !key.TryGetDigit(out var digit) || digit == 0)
        {
            return false;
        }

        if (!TryGetPresentationViewModel(out var viewModel))
        {
            return false;
        }

        if (Globals.HasFeature_Obsidian)
        {
            // With the feature on, it is enough that the active pane shows media or that the host
            // has a scene playlist.
            return PresentationCommandHelper.HasActivePaneMediaObsidian(viewModel)
                || CommandContext.NavigationService.Presentation.HasScenePlaylist(viewModel!.ContentHost);
        }

        // Otherwise the source record must be a Page, or the active canvas must be a script canvas
        // with a loaded script.
        return viewModel.Content.ActiveRecordSet.MediaSourceRecord is Page
            || (viewModel.Content.ActiveCanvas as IScriptCanvas)?.Script is not null;
    }


    /// <summary>
    /// Executes the command against the specified view model.
    /// </summary>
    /// <param name="key">The <see cref="IHotkey"/> the triggered execution.</param>
    /// <param name="caseContext">A case context from which models can be read.</param>
    /// <param name="status">
    /// A status object which can be updated to report progress.
    /// </param>
    /// <returns>
    /// A <see cref="Task" /> which can be awaited until execution completes.
    /// </returns>
    protected override async Task<CommandResult> ExecuteOverride(
        IHotkey key,
        ICaseContext caseContext,
        IExecutionStatus status)
    {
        if (!TryGetPresentationViewModel(out var vm))
        {
            return CommandResult.Cancelled;
        }

        // The digit is read again here because it is needed to seed the capture's initial value.
        if (vm is null || key?.TryGetDigit(out var digit) != true || digit == 0)
        {
            return CommandResult.Cancelled;
        }

        IParentMediaRecord? target;
        string? label;
        if (Globals.HasFeature_Obsidian)
        {
            (target, label) = await GetGoToTargetObsidian(vm, caseContext);
        }
        else
        {
            target = GetGoToTarget(vm, out label);
        }

        if (target is null)
        {
            return CommandResult.Cancelled;
        }

        // Only KeyCaptureComplete completes this source. Awaiting it throws when it is cancelled
        // or faulted, so Completed is returned only after TrySetResult.
        var tcs = new TaskCompletionSource();

        // Input feedback is hidden only when the view model is not a display view model. The regex
        // limits input to digits.
        var options = new KeyHookCaptureOptions
        {
            Caption = label ?? string.Empty,
            InitialValue = digit.ToString(),
            Filter = _intRegex,
            HideFeedbackInPresentation = vm is not IPresentationDisplayViewModel
        };

        _keyHookService.BeginCapture(
            key => KeyCaptureComplete(key, target, vm, tcs, caseContext),
            options: options);

        await tcs.Task;
        return CommandResult.Completed;
    }


    private async Task<(IParentMediaRecord? Target, string? Label)> GetGoToTargetObsidian(
        IPresentationViewModel viewModel,
        ICaseContext caseContext)
    {
        // A scene playlist takes precedence over a page. Its records are then resolved as scenes
        // rather than pages.
        if (CommandContext.NavigationService.Presentation.TryGetScenePlaylist(
            viewModel.ContentHost, out var playlist))
        {
            return (playlist, Label: "Go to");
        }

        var presentation = await GetActiveMediaRecordObsidian(viewModel, caseContext.Repository);
        var isMedia = presentation.MediaRecord?.FindL2Media() is Page;
        // For a page, the target is the parent of the media source record. Any other media gives
        // no target, and the command cancels.
        return isMedia ? (presentation.MediaSourceRecord?.Parent, Label: "Go to Page") : (null, null);
    }


    private IParentMediaRecord? GetGoToTarget(IPresentationViewModel viewModel, out string? label)
    {
        var presentation = GetActiveMediaRecord(viewModel);
        var isMedia = presentation.MediaRecord?.FindL2Media() is Page;

        // Scene records are checked before pages. A designation scene counts only when its L2
        // media is not a Page, so a designation over a page falls through to the page branch.
        if (presentation.SceneRecord is MediaScene
            || presentation.SceneRecord is TimelineScene
            || (presentation.SceneRecord is DesignationScene && !isMedia))
        {
            label = "Go to";
            return presentation.SceneRecord?.Parent;
        }

        if (presentation.MediaRecord?.FindL2Media() is Page)
        {
            label = "Go to Page";
            return presentation.MediaSourceRecord?.Parent;
        }

        label = default;
        return null;
    }


    /// <summary>
    /// The hotkey is marked handled only if the command can run. The returned task is not awaited,
    /// so HandleFaulted deals with its failures.
    /// </summary>
    private void HandleHotkeyUnhandled(object? sender, HotkeyEventArgs e)
    {
        if (!CanExecute(e.Hotkey))
        {
            return;
        }

        e.IsHandled = true;
        Execute(e.Hotkey).HandleFaulted();
    }


    private void KeyCaptureComplete(
        string key,
        IParentMediaRecord parent,
        IPresentationViewModel viewModel,
        TaskCompletionSource tcs,
        ICaseContext caseContext)
    {
        // Empty or whitespace input cancels with no message.
        if (string.IsNullOrWhiteSpace(key))
        {
            tcs.TrySetCanceled();
            return;
        }

        // Digits-only text can still fail to parse when it exceeds the int range, such as eleven
        // nines. The user is notified and the capture is cancelled.
        if (!int.TryParse(key, out var childBarcodeId))
        {
            Log.Warning("Key capture regex seems to have failed at its job...");
            CommandContext.Messenger.Notify($"Invalid media ID: \"{key}\"");
            tcs.TrySetCanceled();
            return;
        }

        // The target chosen earlier must be an L1 media. Its Id is the prefix of the child ID.
        var l1 = parent as IL1Media;
        Guard.IsNotNull(l1, nameof(l1));

        // The lookup runs off the capture callback. Every path inside ends in exactly one TrySet
        // call on the completion source.
        Task.Run(async () =>
        {
            try
            {
                IMediaRecord? child;
                CanvasChange? change;
                using (var repo = await caseContext.Repository.OpenRead())
                {
                    // Child IDs take the form parent Id, a dot, then the typed number: parent 12
                    // and input 7 give "12.7". Only the first match is used.
                    var childBarcode = $"{l1.Id}.{childBarcodeId}";
                    var matches = await repo.FindByMediaId(childBarcode, null);
                    child = matches.FirstOrDefault();
                    if (child is null)
                    {
                        CommandContext.Messenger.Notify($"Media not found: \"{childBarcode}\"");
                        tcs.TrySetCanceled();
                        return;
                    }

                    // With the feature on and a playlist target, the child is matched to a scene
                    // index and shown through navigation. Not-found is still reported as success
                    // after the notification.
                    if (Globals.HasFeature_Obsidian)
                    {
                        if (l1 is IScriptRecord playlist)
                        {
                            var scenes = await playlist.GetScenes(repo);
                            var index = scenes.FindIndex(s => s.IsEquivalent(child));
                            if (index >= 0
                                && CommandContext.NavigationService.Presentation.TryShowScene(
                                    viewModel.ContentHost, index))
                            {
                                CommandContext.Messenger.Notify($"Showing \"{child.Barcode}\"");
                            }
                            else
                            {
                                CommandContext.Messenger.Notify($"Scene not found: \"{child.Barcode}\"");
                            }

                            tcs.TrySetResult();
                            return;
                        }
                    }

                    // A script target shows the child only when the active canvas holds an
                    // equivalent script. Otherwise the call completes without showing anything.
                    if (l1 is MediaScript or TimelineScript
                        && viewModel.Content.ActiveCanvas is ScriptCanvas sc)
                    {
                        if (sc.Script?.IsEquivalent(l1) == true)
                        {
                            // Children are loaded on demand. An unloaded script would otherwise
                            // yield no index.
                            if (sc.Script.ChildCount == 0)
                            {
                                await sc.Script.LoadChildren(repo);
                            }

                            var index = sc.Script.Children.ReadOnly.IndexOfEquivalent(child);
                            if (index >= 0)
                            {
                                change = await sc.ShowScene(index, doNotAutoPlay: false);
                                viewModel.AddUndoAction(change, new UserAction(UserActionType.MediaShown, child.Barcode));
                                CommandContext.Messenger.Notify($"Showing \"{child.Barcode}\"");
                            }
                        }

                        tcs.TrySetResult();
                        return;
                    }
                }

                // Page children and anything not handled as a scene reach this line after the
                // repository has been disposed. They are shown as ordinary media with an undo
                // entry.
                change = await ShowMedia(child, viewModel);
                viewModel.AddUndoAction(change, new UserAction(UserActionType.MediaShown, child.Barcode));
                CommandContext.Messenger.Notify($"Showing \"{child.Barcode}\"");
                tcs.TrySetResult();
            }
            catch (OperationCanceledException)
            {
                // Cancellation leads to a cancelled awaited task in ExecuteOverride rather than a
                // fault.
                tcs.TrySetCanceled();
            }
            catch (Exception ex)
            {
                // Any other failure is passed to the awaiting ExecuteOverride, which rethrows it.
                tcs.TrySetException(ex);
            }
        }).HandleFaulted();
    }


    // ---------------------------------------------------------------------------------
    #endregion
}
