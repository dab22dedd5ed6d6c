using OblaRo.Collections;
using OblaRo.Drawing;
using OblaRo.Extensions;
using OblaRo.Models;

using System.Linq;
using System.Threading.Tasks;





namespace OblaRo.ViewModels.Presentation;

/// <summary>
/// Represents extensions that can be attached to a presentation context.
/// </summary>

public static class PresentationContextExtensions
{
  /// <summary>
  /// Determines whether the specified media can be published.
  /// </summary>
  /// <param name="pc">The <see cref="IPresentationContext"/> to publish the <paramref name="record"/> in.</param>
  /// <param name="record">The <see cref="IMediaRecord"/> that is to be published.</param>
  /// <returns>An awaitable value indicating if the publish was successful.</returns>
  public static Task<bool> CanPublish (this IPresentationContext pc, IMediaRecord record) => pc.CanPublish([record]);

  /// <summary>
  /// Determines whether the specified media mixture can be published.
  /// </summary>
  /// <param name="pc">The <see cref="IPresentationContext"/> to publish the <paramref name="media"/> in.</param>
  /// <param name="media">The <see cref="MediaRecordSet"/> that is to be published.</param>
  /// <returns>An awaitable value indicating if the publish was successful.</returns>
  public static Task<bool> CanPublish (this IPresentationContext pc, MediaRecordSet media) => pc.CanPublish([media]);

  /// <summary>
  /// Determines whether the specified drawing can be published.
  /// </summary>
  /// <param name="pc">The <see cref="IPresentationContext"/> to publish the <paramref name="d"/> in.</param>
  /// <param name="d">The <see cref="ICanvasDrawing"/> that is to be published.</param>
  /// <returns>An awaitable value indicating if the publish was successful.</returns>
  public static Task<bool> CanPublish (this IPresentationContext pc, ICanvasDrawing d) => CanPublish(pc, ReadOnlyArray.AsReadOnlyArrayOf<ICanvasDrawing>(d));

  /// <summary>
  /// Determines whether the specified drawings can be published.
  /// </summary>
  /// <param name="pc">The <see cref="IPresentationContext"/> to publish the <paramref name="containers"/> in.</param>
  /// <param name="containers">The <see cref="IReadOnlyArray{T}">range of labels</see> that are to be published.</param>
  /// <returns>An awaitable value indicating if the publish was successful.</returns>
  public static Task<bool> CanPublish (this IPresentationContext pc, IReadOnlyArray<ICanvasDrawing> containers)
  {
    // Collects every MediaDrawing related to each drawing (the drawing itself, its ancestors and
    // its descendants) and keeps only those whose record set is not empty. The record sets are
    // then passed on as one batch. If none qualify, the batch is empty. A drawing reachable from
    // several of the inputs can contribute its record set more than once.
    return pc.CanPublish(containers.SelectMany(p => p.FindRelations<MediaDrawing>(
      RelationScope.Current | RelationScope.Ancestors | RelationScope.Descendants, d => !d.RecordSet.IsEmpty)).Select(d => d.RecordSet).ToReadOnly());
  }
}
