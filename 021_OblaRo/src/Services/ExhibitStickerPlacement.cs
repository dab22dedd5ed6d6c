/*
 * Bundles one document with its sticker, the sticker settings, the case name and the document
 * index for a stamping pass. ImageStamper may scale the Sticker and Settings held here in place.
 */
using OblaRo.Drawing.Annotations;
using OblaRo.Settings;

namespace OblaRo.Services;
public class ExhibitStickerPlacement
{
    /// <summary>
    /// Builds the sticker from the settings, using the text metrics provider, then defers to the
    /// full constructor.
    /// </summary>
    public ExhibitStickerPlacement(Document doc, ExhibitStickerSettings settings, string caseName, int docIndex, Media.ITextMetricsProvider tp) : this(doc, settings, settings.CreateSticker(tp), caseName, docIndex) { }
    public ExhibitStickerPlacement(Document doc, ExhibitStickerSettings settings, ExhibitSticker sticker, string caseName, int docIndex)
    {
        Document = doc;
        Settings = settings;
        Sticker = sticker;
        CaseName = caseName;
        DocumentIndex = docIndex;
    }
    public string CaseName { get; }
    public int DocumentIndex { get; }
    public Document Document { get; }
    public ExhibitSticker Sticker { get; }
    public ExhibitStickerSettings Settings { get; }
}
