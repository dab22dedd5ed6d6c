using System.Threading.Tasks;
using OblaRo.IO.Export;
using OblaRo.Threading;

namespace OblaRo.Services;

/// <summary>
/// Renders an ImageDeck as a native PowerPoint (.pptx) file: a title slide plus one picture per
/// image, sized to the slide. Driven by PowerPoint itself, so PowerPoint must be installed (the
/// path to it is configured in application settings). Declared in the application layer so the
/// application can call it; the implementation lives in the Windows platform layer.
/// </summary>
public interface IPowerPointImageDeckWriter
{
    // path is the .pptx path to write (the caller chose the user's location).
    // status receives state, progress and warnings while the deck is written.
    Task Write(ImageDeck deck, string path, IExecutionStatus status);
}
