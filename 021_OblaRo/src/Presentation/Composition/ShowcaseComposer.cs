using OblaRo.Graphics;
using OblaRo.Graphics.Composition;
using OblaRo.Graphics.Media.Prefetch;
using OblaRo.Models;

namespace OblaRo.Presentation.Composition;

/// <summary>
/// Composes a showcase playback composition for a single media file.
/// </summary>
public static class ShowcaseComposer
{
    /// <summary>
    /// Builds a one-pane composition that plays <paramref name="mediaPath"/>, an audio or audiovisual file.
    /// </summary>
    public static Graphics.Composition.Composition Compose( string mediaPath )
    {
        // The zero float is passed as given and is not otherwise derived.
        var content = new Graphics.Media.MediaDescriptor.Audiovisual( mediaPath, 0f );

        VisualBuilder root = new( SemanticKeys.Root() );
        root.Layout = Layout.Root.Instance;
        VisualBuilder mediaContent = ScrollerComposer.CreateMediaContent( content );
        root.AddChild( mediaContent );

        return new Graphics.Composition.Composition
        {
            Root = root.Build(),
            MediaClockDriver = mediaContent.Key,
            PrefetchHints =
            [
                new PrefetchHint( content, PrefetchPriority.High, 0 ),
            ],
        };
    }
}
