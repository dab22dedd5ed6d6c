using OblaRo.Data;
using OblaRo.Extensions;
using OblaRo.Presentation;
using OblaRo.Presentation.Composition;
using OblaRo.Services;
using OblaRo.Threading;
using OblaRo.ViewModels.Presentation;
using OblaRo.Graphics.Composition;
using OblaRo.Commands.Presentation;
using Autofac;
using OblaRo.Models;
using System;
using System.Threading.Tasks;

namespace OblaRo.Commands;

/// <summary>
/// Holds the record that was on each display when captured, so that each record can
/// later be shown again on the display it came from.
/// </summary>
public sealed class ShownRecordsSnapshot
{
    /// <summary>
    /// A snapshot with nothing to restore on either display.
    /// <see cref="Restore"/> is a no-op against this instance.
    /// </summary>
    public static readonly ShownRecordsSnapshot Empty = new(null, null);

    private ShownRecordsSnapshot(IMediaRecord viewer, IMediaRecord presentation)
    {
        Viewer = viewer;
        Presentation = presentation;
    }

    /// <summary>The record that was on the viewer display, or <see langword="null"/> if nothing was there.</summary>
    public IMediaRecord Viewer { get; }

    /// <summary>The record that was on the presentation display, or <see langword="null"/> if nothing was there.</summary>
    public IMediaRecord Presentation { get; }

    /// <summary>
    /// Reads what each display currently has loaded. Does not mutate any
    /// <see cref="IPresentationContext"/> state.
    /// </summary>
    public static async Task<ShownRecordsSnapshot> Capture(IPresentationContext presentation, IRepository repository)
    {
        var viewer = await Resolve(presentation.ViewerHost, repository);
        // The presentation display is read only while presenting; otherwise its slot stays null so
        // Restore has nothing to put back there.
        var presentationRecord = presentation.IsPresenting
            ? await Resolve(presentation.PresentationHost, repository)
            : null;
        return new ShownRecordsSnapshot(viewer, presentationRecord);
    }

    private static Task<IMediaRecord> Resolve(IPresentationHost host, IRepository repository)
    {
        // A host with no state or no composition yields a null record rather than an error, so a
        // blank display captures as null.
        var composition = host?.State?.Composition;
        if (composition is null)
            return Task.FromResult<IMediaRecord>(null);

        // Only the active pane's record is captured; other panes in the composition are not kept.
        var index = PresentationSceneReader.GetActivePaneIndex(host.State);
        return PresentationSceneReader.ResolvePaneRecord(composition, index, repository);
    }

    /// <summary>
    /// Shows each captured record again on the display it was captured from. No-op for a
    /// display that had nothing loaded when captured.
    /// </summary>
    public async Task Restore(IPresentationContext presentation, ICaseContext caseContext)
    {
        // The media bar is left as it is while the viewer is restored.
        if (Viewer is not null)
            await PresentationCommandHelper.ShowMedia(Viewer, presentation.Viewer, showInMediaBar: false);
        // Presenting is checked again because the mode may have ended since capture; a captured
        // presentation record is then dropped.
        if (Presentation is not null && presentation.IsPresenting)
        {
            // Goes through PresentRecord with the undo service and a MediaShown action carrying
            // the barcode, so the restore is recorded as a user action.
            await presentation.PresentRecord(
                presentation.PresentationHost,
                Presentation,
                caseContext,
                presentation.UndoService,
                new UserAction(UserActionType.MediaShown, Presentation.Barcode));
        }
    }
}
