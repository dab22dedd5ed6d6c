using OblaRo.Drawing.Animation;

namespace OblaRo.Drawing;

/// <summary>
/// The root drawing that holds the media panes and all drawings over them; see
/// <see cref="Canvas"/>.
/// </summary>
public interface ICanvas : ICanvasDrawing<FilledStyle>
{
    event EventHandler ActivePaneChanged;

    /// <summary>The container of the media panes.</summary>
    MediaContainer MediaContainer { get; }

    MediaPane? ActivePane { get; }

    ITimeline Timeline { get; }

    /// <summary>
    /// A copy of the canvas whose audiovisual media are copies of their own, held until the
    /// returned list is disposed.
    /// </summary>
    Task<ReferenceHoldingList<Canvas>> CloneWithReference(CancellationToken token = default);
}
