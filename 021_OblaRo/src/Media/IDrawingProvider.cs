using OblaRo.Collections;
using OblaRo.Drawing;
using OblaRo.Models;

namespace OblaRo.Media;

public interface IDrawingProvider
{
    /// <summary>
    /// Returns object so this contract carries no platform drawing type. Callers cast the result to
    /// their platform's own type.
    /// </summary>
    object GetPlatformDrawing(CanvasDrawing drawing, ICanvasContext canvasContext);

    /// <summary>
    /// Unlike GetMediaDrawingsOrThrowIfCancelled, the name of this variant does not promise a throw
    /// on cancellation. Both return a ReferenceHoldingList of the drawings.
    /// </summary>
    Task<ReferenceHoldingList<MediaDrawing>> GetMediaDrawings(
        IReadOnlyArray<IRecord> records,
        bool doNotRemoveFromCache,
        ICanvasContext canvasContext,
        CancellationToken token = default);

    Task<ReferenceHoldingList<MediaDrawing>> GetMediaDrawingsOrThrowIfCancelled(
        IReadOnlyArray<IRecord> records,
        bool doNotRemoveFromCache,
        ICanvasContext canvasContext,
        CancellationToken token = default);

    /// <summary>
    /// This overload takes no PrefetchMode. The overload below documents the modes and their
    /// threading.
    /// </summary>
    Task PrefetchMediaDrawings(IMediaRecord record, ICanvasContext canvasContext);

    /// <param name="record">The Page or Highlight to prefetch path drawings for.</param>
    /// <param name="mode">
    /// Determines how the prefetch is executed:
    /// <list type="bullet">
    ///     <item>
    ///         <term><see cref="PrefetchMode.EnqueueOrTimeout"/></term>
    ///         <description>
    ///         Prefetches using the background load queue, subject to a fair-share concurrency cap.
    ///         If the queue is busy or the cap is saturated, falls back to a timeout-guarded
    ///         main-thread load. Safe to call in bulk from loops; concurrent duplicate requests
    ///         for the same path are coalesced via the per-key load gate.
    ///         </description>
    ///     </item>
    ///     <item>
    ///         <term>Without timeout protection</term>
    ///         <description>
    ///         Parses SVG path data directly on the main thread with no timeout and no fallback.
    ///         Use only when the caller waits for the result before proceeding.
    ///         </description>
    ///     </item>
    /// </list>
    /// </param>
    /// <param name="canvasContext">The canvas context (coordinate transforms, annotation settings).</param>
    Task PrefetchMediaDrawings(IMediaRecord record, PrefetchMode mode, ICanvasContext canvasContext);
}
