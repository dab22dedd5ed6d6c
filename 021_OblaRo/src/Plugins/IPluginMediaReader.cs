namespace OblaRo.Plugins;

// Reads of the videos in a case, separate from IPluginDataReader's records reads: those answer
// with records, this answers about the bytes in a record's file. Every path an
// implementation touches is confined to the case's media folder first.
public interface IPluginMediaReader
{
    // Size and modified for one file.
    string FileJson(string idOrBarcode);

    // The whole file, read fresh from disk.
    byte[] Bytes(string idOrBarcode);

    // That range of the file, confined to the whole of it. Empty past the end.
    byte[] Read(string idOrBarcode, long offset, int length);

    // The linked transcript file as whole text. Null with no linked transcript. Throws past
    // the size limit rather than truncating, the same promise as Bytes.
    string TranscriptJson(string idOrBarcode);

    // The same file split into lines: one JSON object per line with id text startMs endMs
    // matchIndex (-1 for unmatched lines), in document order. Null with no linked transcript;
    // same caps as TranscriptJson.
    string TranscriptLinesJson(string idOrBarcode);
}
