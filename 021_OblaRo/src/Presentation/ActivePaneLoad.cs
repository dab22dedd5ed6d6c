using OblaRo.Commands.Playback;
using OblaRo.Data;
using OblaRo.Graphics.Composition;
using OblaRo.Models;
using OblaRo.Presentation.Composition;
using OblaRo.Services;
using static OblaRo.Extensions.MediaExtensions;

namespace OblaRo.Presentation;

/// <summary>
/// Pure helpers for the presenter "Load into Active Pane" flow.
///
/// A load replaces the media of the currently shown template panes without
/// rebuilding the composition.
/// </summary>
internal static class ActivePaneLoad
{
    /// <summary>True when loading a record into the shown panes is offered.</summary>
    public static bool CanLoadInto(OblaRo.Graphics.Composition.Composition composition, bool isDesignationSceneRunning)
    {
        return !isDesignationSceneRunning
            && composition.Root.IsVisible
            && PresentationSceneReader.GetPaneCount(composition) > 1;
    }

    /// <summary>
    /// Loads <paramref name="record"/> into the composition's shown panes.
    ///
    /// With <paramref name="skipWhenShown"/> set, a record already shown is skipped
    /// before any composing happens; otherwise the load always applies.
    /// Returns true when the record was loaded or is already shown.
    /// </summary>
    public static async Task<bool> TryLoad(
        IPresentationHost host,
        IPresentationComposer composer,
        IMediaRecord record,
        IRepository repository,
        IUndoService undoService,
        UserAction action,
        bool isDesignationSceneRunning,
        bool skipWhenShown,
        TransitionDecision fade = default)
    {
        // Scenes and scripts cannot be loaded into panes.
        if (record is ISceneRecord or IScriptRecord)
            return false;

        var state = host.State;
        // Kept before the swap so the undo step can reattach this composition.
        var previous = state.Composition;

        // A designation scene, a hidden root or a single pane rules the load out before any
        // lookup.
        if (!CanLoadInto(previous, isDesignationSceneRunning))
            return false;

        var paneIndex = PresentationSceneReader.GetActivePaneIndex(state);

        // The shown check runs before composing, so an equal record costs no compose and adds no
        // undo step.
        if (skipWhenShown && await IsShown(previous, paneIndex, record, repository))
            return true;

        var replaced = await composer.ComposeIntoPane(previous, paneIndex, record, repository);

        // A null result means the composer declined the record, and nothing on the host has
        // changed yet.
        if (replaced is null)
            return false;

        // Stop media the swap drops, so it cannot play on unseen.
        await StaleMediaCheck.ReleaseStaleMediaForShow(host, replaced);

        // The transition is built from both the old and new compositions, so it can fade the one
        // pane into its new media.
        var desired = LiveTransitions.WithPaneLoad(
            replaced,
            fade,
            previous,
            paneIndex,
            state.Clocks);

        // Arming comes before attaching, so the transition is in place when the new composition
        // goes live.
        desired.Arm(host);
        host.Attach(desired.Composition);

        // Only after attaching, so the seek applies to the composition now shown.
        ObsidianPlayback.SeekToStartOfShownPaneMedia(host, replaced, paneIndex);

        // Undo and redo reattach whole compositions and do not replay the transition.
        undoService.AddAction(
            () => host.Attach(previous),
            () => host.Attach(replaced),
            action);

        return true;
    }

    /// <summary>True when the record is already the media shown on the pane.</summary>
    private static async Task<bool> IsShown(
        OblaRo.Graphics.Composition.Composition composition,
        int paneIndex,
        IMediaRecord record,
        IRepository repository)
    {
        var shown = await PresentationSceneReader.ResolvePaneRecord(composition, paneIndex, repository);

        // An empty pane never counts as shown, so the load goes ahead.
        if (shown is null)
            return false;

        return (await record.ResolveSelectionRecord(repository)).IsEquivalent(shown);
    }
}
