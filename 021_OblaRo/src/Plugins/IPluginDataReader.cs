namespace OblaRo.Plugins;

/// <summary>
/// Case records as JSON text for extensions. Each idOrBarcode argument accepts either a record id
/// or its barcode.
/// </summary>
public interface IPluginDataReader
{
    string CaseInfoJson();

    /// <summary>
    /// Any record kind, looked up by id or barcode.
    /// </summary>
    string RecordJson(string idOrBarcode);

    string DepositionsJson();

    string DepositionJson(string idOrBarcode);

    string SegmentJson(string idOrBarcode);

    string SegmentsForDepositionJson(string idOrBarcode);

    string DesignationsJson();

    string DesignationJson(string idOrBarcode);

    string DesignationsForDepositionJson(string idOrBarcode);

    string DesignationsForScriptJson(string idOrBarcode);

    string ScriptsJson();

    string ScriptJson(string idOrBarcode);

    string SceneJson(string idOrBarcode);

    string ScenesForScriptJson(string idOrBarcode);

    string ScenesForDepositionJson(string idOrBarcode);

    string DocumentsJson();

    string DocumentJson(string idOrBarcode);

    string PageJson(string idOrBarcode);

    string PagesForDocumentJson(string idOrBarcode);

    string ClipsJson();

    string ClipJson(string idOrBarcode);

    string ClipsForSegmentJson(string idOrBarcode);

    string HighlightersJson();

    /// <summary>
    /// Records whose media file cannot be found.
    /// </summary>
    string MissingMediaJson();

    /// <summary>
    /// Search. Answers with a list of matches, limited to limit entries. mediaType is a lowercased
    /// name ("video", "document", "document_page") matching the "type" in these reads, or null for
    /// all types.
    /// </summary>
    string FindJson(string query, string mediaType, int limit);
}
