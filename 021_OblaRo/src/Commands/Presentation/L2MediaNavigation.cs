/*
 * Drives a presentation's previous and next buttons, plus a variant that moves every pane at once.
 * In the single-pane path, the active pane is checked for an embedded scene first. A scene pane
 * steps through a linked document's pages, then its run order, or through sibling scenes when no
 * run holds the scene. Any other content follows the composition's navigation hint for the active
 * pane. The all-panes path composes a working copy pane by pane, attaches it once and records a
 * single undo entry.
 */
using OblaRo.Data;
using OblaRo.Extensions;
using OblaRo.Graphics.Composition;
using OblaRo.Media;
using OblaRo.Models;
using OblaRo.Presentation.Composition;
using OblaRo.Services;
using OblaRo.ViewModels.Presentation;

namespace OblaRo.Commands.Presentation;

/// <summary>
///     Previous / next continued playlists for the obsidian presentation buttons.
/// </summary>
internal static class L2MediaNavigation
{
    /// <summary>
    ///     How close two presentation drops must be, in real time, to look like the same request
    ///     once more.
    /// </summary>
    internal static readonly TimeSpan RepeatDropWindow = TimeSpan.FromSeconds(2);

    /// <summary>
    /// Returns false when there is no view model or no content state, so the button is disabled.
    /// </summary>
    internal static bool CanExecuteObsidian(IPresentationViewModel? viewModel, bool next)
    {
        var state = viewModel?.ContentHost.State;
        if (state is null)
            return false;

        // A pane on a scene hands its buttons to run stepping.
        var scenePane = FindScenePane(state);
        if (scenePane is not null)
        {
            string? sceneId = DesignationSceneNavigation.GetSceneId(scenePane);
            // Returns true when no run holds the scene, which leaves the sibling lookup in
            // StepScene to cancel if no neighbour exists. Otherwise the button is enabled when
            // linked paging is possible or the run can step in the requested direction.
            return !DesignationSceneNavigation.TryFindRunScene(viewModel!.PresentationContext, viewModel.ContentHost, sceneId,
                    out int sceneCount, out int sceneIndex, out bool isRunning)
                || CanPageLinked(viewModel, scenePane, state)
                || DesignationSceneNavigation.CanStepRun(sceneCount, sceneIndex, next, isRunning);
        }

        // Non-scene content is enabled only when the composition has a hint in the requested
        // direction for the active pane.
        return FindHint(state, next) is not null;
    }

    internal static async Task<CommandResult> ExecuteObsidian(IPresentationViewModel viewModel, ICaseContext caseContext, bool next)
    {
        var state = viewModel.ContentHost.State;
        var scenePane = FindScenePane(state);
        if (scenePane is not null)
            return await StepScene(viewModel, caseContext, scenePane, next);

        // When no record comes back, the command reports Cancelled and leaves the display
        // unchanged.
        var record = await PresentationSceneReader.ResolveRecord(FindHint(state, next), caseContext.Repository);
        if (record is null)
            return CommandResult.Cancelled;

        await PresentationCommandHelper.ShowMedia(record, viewModel, true);
        return CommandResult.Completed;
    }

    /// <summary>
    ///     The pane a designation is embedded on, or <see langword="null" /> for other content.
    /// </summary>
    private static PaneDisplay? FindScenePane(CompositionState state)
    {
        var pane = PresentationSceneReader.ReadPaneDisplay(state.Composition, PresentationSceneReader.GetActivePaneIndex(state), state.Clocks);
        // A pane counts as a scene pane only when it yields a non-null scene id; callers treat
        // null as a cue to use hint navigation.
        return DesignationSceneNavigation.GetSceneId(pane) is not null ? pane : null;
    }

    /// <summary>
    ///     Whether the layout embeds a linked document, whose own pages the buttons drive ahead of
    ///     the run order.
    /// </summary>
    private static bool CanPageLinked(IPresentationViewModel viewModel, PaneDisplay scenePane, CompositionState state)
    {
        // Either condition is enough: the pane links to a page or playlist, or the state shows a
        // linked set. Both cases still require CanLinkIntoScene.
        bool embedsPage = scenePane.LinkedInfo?.MediaType is MediaType.Page or MediaType.Playlist
            || PresentationSceneReader.ShowsLinkedSet(state);
        return embedsPage && PresentationCommandHelper.CanLinkIntoScene(viewModel);
    }

    /// <summary>
    ///     Shows the previous or next step of a scene's run, paging a linked document first when
    ///     the layout embeds one.
    /// </summary>
    private static async Task<CommandResult> StepScene(IPresentationViewModel viewModel, ICaseContext caseContext, PaneDisplay scenePane, bool next)
    {
        var repository = caseContext.Repository;

        // The null-forgiving operator holds because FindScenePane returns only panes that have a
        // scene id.
        string sceneId = DesignationSceneNavigation.GetSceneId(scenePane)!;
        var host = viewModel.ContentHost;
        if (DesignationSceneNavigation.TryFindRunScene(viewModel.PresentationContext, host, sceneId,
                out int sceneCount, out int sceneIndex, out bool isRunning))
        {
            var state = host.State;
            // Linked paging takes precedence. Control falls through to run stepping when there is
            // no active linked pane or its record is not a Page. It also falls through when no
            // neighbour page exists or TryShowLinkedMedia returns false.
            if (CanPageLinked(viewModel, scenePane, state))
            {
                var linkedPane = PresentationSceneReader.FindActiveLinkedPane(state);
                if (linkedPane is not null
                    && await PresentationSceneReader.ResolveLinkedPaneRecord(state.Composition, linkedPane, repository) is { } linkedRecord
                    && linkedRecord.FindL2Media() is Page page)
                {
                    var neighbourPage = await FindNeighbour(page, repository, next);
                    if (neighbourPage is not null && await PresentationCommandHelper.TryShowLinkedMedia(neighbourPage, viewModel, true, true))
                        return CommandResult.Completed;
                }
            }

            // Both the CanStepRun check and TryMoveScene must succeed; if either fails, the result
            // is Cancelled.
            return DesignationSceneNavigation.CanStepRun(sceneCount, sceneIndex, next, isRunning) &&
                   viewModel.PresentationContext.TryMoveScene(host, next)
                ? CommandResult.Completed
                : CommandResult.Cancelled;
        }

        // A scene outside a run steps through its siblings instead.
        var sceneRecord = await PresentationSceneReader.ResolveRecord(sceneId, repository) as ISceneRecord;
        // A record that is not an ISceneRecord becomes null through the as cast and cancels the
        // command.
        if (sceneRecord is null)
            return CommandResult.Cancelled;

        var neighbourScene = await FindNeighbour(sceneRecord, repository, next);
        if (neighbourScene is null)
            return CommandResult.Cancelled;

        await PresentationCommandHelper.ShowMedia(neighbourScene, viewModel, true);
        return CommandResult.Completed;
    }

    /// <summary>
    /// Reads the sibling inside repository.Read and casts it with as. A sibling that is not an
    /// IMediaRecord therefore comes back as null, and callers treat it the same as having no
    /// neighbour.
    /// </summary>
    private static async Task<IMediaRecord?> FindNeighbour(IChildRecord record, IRepository repository, bool next)
        => await repository.Read(r => next ? record.GetNextSibling(r) : record.GetPreviousSibling(r)) as IMediaRecord;

    private static NavigationHint? FindHint(CompositionState state, bool next)
    {
        int paneIndex = PresentationSceneReader.GetActivePaneIndex(state);

        return next
            ? PresentationSceneReader.FindNextHint(state.Composition, paneIndex)
            : PresentationSceneReader.FindPreviousHint(state.Composition, paneIndex);
    }

    /// <summary>
    /// A single pane never qualifies. Otherwise the loop stops at the first pane with a hint in the
    /// requested direction.
    /// </summary>
    internal static bool CanExecuteAllPanesObsidian(IPresentationViewModel? viewModel, bool next)
    {
        var state = viewModel?.ContentHost.State;
        if (state is null)
            return false;

        var composition = state.Composition;
        int paneCount = PresentationSceneReader.GetPaneCount(composition);
        if (paneCount < 2)
            return false;

        for (int paneIndex = 0; paneIndex < paneCount; paneIndex++)
        {
            if (FindPaneHint(composition, paneIndex, next) is not null)
                return true;
        }

        return false;
    }

    internal static async Task<CommandResult> ExecuteAllPanesObsidian(IPresentationViewModel viewModel, ICaseContext caseContext, bool next, ICommand command)
    {
        var host = viewModel.ContentHost;
        var composition = host.State.Composition;

        int paneCount = PresentationSceneReader.GetPaneCount(composition);
        if (paneCount < 2)
            return CommandResult.Cancelled;

        // Each pane is composed into this running copy, so later panes see the changes made to
        // earlier ones. The untouched composition is kept for the undo entry.
        var current = composition with { IsPaneContentLocked = false };
        bool didChange = false;

        for (int paneIndex = 0; paneIndex < paneCount; paneIndex++)
        {
            // A hint that resolves to no record leaves the pane as it is.
            var record = await PresentationSceneReader.ResolveRecord(FindPaneHint(current, paneIndex, next),
                caseContext.Repository);
            if (record is null)
                continue;

            // A null composition keeps the previous copy. For example, with three panes where only
            // pane 1 lacks a record, panes 0 and 2 change and didChange becomes true.
            var composed = await host.Composer.ComposeIntoPane(current, paneIndex, record, caseContext.Repository);
            if (composed is not null)
            {
                current = composed;
                didChange = true;
            }
        }

        // If no pane changed, nothing is attached and no undo entry is added.
        if (!didChange)
            return CommandResult.Cancelled;

        // Attaching once after the loop, then recording undo from the original to the final
        // composition, lets a single undo revert every pane together.
        host.Attach(current);
        viewModel.AddUndoAction(composition, current, host, command);
        return CommandResult.Completed;
    }

    /// <summary>
    /// Works like FindHint, but takes the composition and pane index explicitly so the loop can
    /// query each pane of the working copy.
    /// </summary>
    private static NavigationHint? FindPaneHint(Graphics.Composition.Composition composition, int paneIndex, bool next)
        => next
            ? PresentationSceneReader.FindNextHint(composition, paneIndex)
            : PresentationSceneReader.FindPreviousHint(composition, paneIndex);
}
