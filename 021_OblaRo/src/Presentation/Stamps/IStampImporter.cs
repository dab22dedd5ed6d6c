/*
 * Makes a stamp import result from SVG or path data, or from a text request.
 */
namespace OblaRo.Presentation.Stamps;

public interface IStampImporter
{
    StampImportResult Import(string svgOrPathData);

    StampImportResult FromText(TextStampRequest request);
}
