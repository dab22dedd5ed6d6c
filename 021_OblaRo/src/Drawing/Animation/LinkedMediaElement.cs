/*
 * Media elements whose content is a MediaContainer holding one pane per media drawing, plus a
 * split-screen flag; the clear variant carries neither record nor content.
 */
using OblaRo.Collections;
using OblaRo.Media;
using OblaRo.Models;

namespace OblaRo.Drawing.Animation;

public class ClearLinkedMediaElement : LinkedMediaElement
{
    /// <summary>
    /// The null MediaContainer selects the content overload, so Record and Content both stay null
    /// and the element loads nothing. When it becomes active, the previous content is taken off and
    /// nothing replaces it.
    /// </summary>
    public ClearLinkedMediaElement(TimeSpan begin, bool hideText, ICanvasContext canvasContext)
        : base(begin, (MediaContainer)null!, hideText, false, false, canvasContext) { }
}

public class LinkedMediaElement : MediaElement
{
    public LinkedMediaElement(TimeSpan begin, IMediaRecord record, bool hideText, bool hideVideo, bool splitScreen, ICanvasContext canvasContext)
        : base(begin, record, hideText, hideVideo, canvasContext)
    {
        SplitScreen = splitScreen;
    }


    public LinkedMediaElement(TimeSpan begin, MediaContainer panes, bool hideText, bool hideVideo, bool splitScreen, ICanvasContext canvasContext)
        : base(begin, panes, hideText, hideVideo, canvasContext)
    {
        SplitScreen = splitScreen;
    }


    protected override CanvasDrawing CreateContent(IReadOnlyArray<MediaDrawing> drawings)
    {
        // Each drawing goes into its own MediaPane, so even a single drawing yields a container
        // with one pane.
        MediaContainer container = new MediaContainer(CanvasContext);

        container.Panes.SetItems(drawings.SelectToReadOnly(d =>
        {
            MediaPane result = new MediaPane();

            result.Children.Add(d);
            return result;
        }));

        return container;
    }


    public new MediaContainer? Content { get => (MediaContainer?)base.Content; protected set => base.Content = value; }

    public bool SplitScreen { get; }
}
