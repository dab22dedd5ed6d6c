/*
 * Two exports that turn scripts or scenes into a flat scene list and append it to a text file.
 * ScenesTextExport writes bracketed tags and designation ranges in one of four line formats taken
 * from settings. ScenesTextMapExport writes one CSV row per designation. Both accept script, scene
 * or media records: if the first record is a scene the array is used as is, otherwise each record
 * is cast to a script and its children are loaded from a read-only repository. ScenesTextExport
 * remembers the last transcript and highlighter it tagged, so tags are written only on change, and
 * it clears them at each new script.
 */
using OblaRo.Threading;

namespace OblaRo.IO.Export;

public class ScenesTextExport : TextExport<IMediaRecord>
{
    public DesignationLineFormat LineFormat => ExportContext.Settings.DesignationLineFormat;
    
    /// <summary>
    /// the typed constructors only cast and forward; which kind of records they hold is decided
    /// later in GetScenes
    /// </summary>
    public ScenesTextExport(IReadOnlyArray<IScriptRecord> records, string outputPath, IExportContext exportContext) : this((IReadOnlyArray<IMediaRecord>)records, outputPath, exportContext)
    {
    }

    public ScenesTextExport(IReadOnlyArray<ISceneRecord> records, string outputPath, IExportContext exportContext): this((IReadOnlyArray<IMediaRecord>)records, outputPath, exportContext)
    {
    }

    public ScenesTextExport(IReadOnlyArray<IMediaRecord> records, string outputPath, IExportContext exportContext) : base(records, outputPath, exportContext)
    {
    }

    public override IExportToFile Clone(string newOutputPath, bool deepCopy = false)
    {
        return new ScenesTextExport(Records, newOutputPath, ExportContext);
    }

    public override async Task Export(IExecutionStatus status)
    {
        // load the scenes from the scripts

        IScriptRecord? taggedSceneParent = null; // To track the parent of the scene tags

        IReadOnlyArray<ISceneRecord> scenes;
        
        {
            // the repository is opened in its own block, so it is disposed before any file writing
            // starts
            using var repo = await ExportContext.Repository.OpenRead();
            scenes = await GetScenes(repo);
        }

        // the writer opens in append mode, so existing file content is kept
        FileManager.EnsureFolder(System.IO.Path.GetDirectoryName(Path)!);
        
        using StreamWriter writer = new(Path, true);

        foreach (var scene in scenes)
        {
            // scenes without a parent are skipped because no ID tag could be written for them
            if (scene.Parent is not { } parent) continue;

            // tag the file as being from a new script, if needed

            if (taggedSceneParent?.AutoId != parent.AutoId)
            {
                taggedSceneParent = parent;

                TaggedDeposition = null;
                TaggedHighlighterId = 0;

                // e.g. Id S1 and Name Opening give [ID=S1 Opening]; a null Name leaves just S1
                // after Trim
                WriteTag("ID", $"{parent?.Id} {parent?.Name}".Trim(), writer);
            }

            if (scene.Attachment is Designation designation)
            {
                WriteDesignation(designation, writer);
            }
            else if (scene.Attachment is {} mediaAttachment)
            {
                // attachments that are not designations are written as their barcode alone
                writer.WriteLine(mediaAttachment.Barcode);
            }
        }
    }

    protected async Task<IReadOnlyArray<ISceneRecord>> GetScenes(IRepositoryReadContext repo)
    {
        // only the first record decides; an empty array takes the script path and yields an empty
        // composite
        if(Records.FirstOrDefault() is ISceneRecord)
        {
            return Records.ToReadOnly<ISceneRecord>();
        }

        // one slot per script; the composite joins them in script order
        var scenes = new IReadOnlyArray<ISceneRecord>[Records.Count];

        int i = 0;
        foreach(var record in Records.Cast<IScriptRecord>())
        {
            await record.LoadChildren(repo);
            scenes[i] = record.Children.ToReadOnly<ISceneRecord>();
            i++;
        }

        return new CompositeReadOnlyArray<ISceneRecord>(scenes, true);
    }
    
    /// <summary>
    /// the designation's grandparent is the deposition; without a limit or a deposition nothing is
    /// written; e.g. a range from 12:3 to 14:20 gives 12 3 14 20 in Standard and 12:3 - 14:20 in
    /// the Friendly formats
    /// </summary>
    protected void WriteDesignation(Designation designation, TextWriter writer)
    {
        ILimit? limit = designation?.Limit;
        Deposition? doc = designation?.Parent?.Parent;

        if (limit is null || doc is null) return;

        int highlighterId = limit.HighlighterId;
        PageLine first = limit.FirstPageLine;
        PageLine end = limit.LastPageLine;

        switch (LineFormat)
        {
            case DesignationLineFormat.Standard:
                {
                    if (TaggedDeposition?.AutoId != doc.AutoId)
                    {
                        TaggedDeposition = doc;
                        WriteTag("transcript", doc?.Id ?? string.Empty, writer);
                    }

                    if (highlighterId != TaggedHighlighterId)
                    {
                        TaggedHighlighterId = highlighterId;
                        WriteTag("hl", TaggedHighlighterId.ToString(), writer);
                    }

                    writer.WriteLine($"{first.Page} {first.Line} {end.Page} {end.Line}");
                    break;
                }

            // the Friendly formats do not track the highlighter, so TaggedHighlighterId is left
            // unchanged here
            case DesignationLineFormat.Friendly:
                {
                    if (TaggedDeposition?.AutoId != doc.AutoId)
                    {
                        TaggedDeposition = doc;
                        WriteTag("transcript", doc?.Id ?? string.Empty, writer);
                    }

                    writer.WriteLine($"{first.Page}:{first.Line} - {end.Page}:{end.Line}");
                    break;
                }

            case DesignationLineFormat.FriendlyWithText:
                {
                    if (TaggedDeposition?.AutoId != doc.AutoId)
                    {
                        TaggedDeposition = doc;
                        WriteTag("transcript", doc?.Id ?? string.Empty, writer);
                    }

                    writer.WriteLine($"{first.Page}:{first.Line} - {end.Page}:{end.Line}");

                    foreach (var transcriptLine in designation.GetDesignationLines())
                    {
                        writer.WriteLine($"{transcriptLine.Page}:{transcriptLine.Line} " + (transcriptLine.IsPrefixed ? " " + transcriptLine.Prefix + "  " + transcriptLine.Text : transcriptLine.Text));
                    }

                    writer.WriteLine();
                    break;
                }

            // tab-delimited rows carry transcript and highlighter on every line, so no tags are
            // written
            case DesignationLineFormat.TabDelimited:
                {
                    writer.WriteLine($"{first.Page}\t{first.Line}\t{end.Page}\t{end.Line}\t{doc.Id}\t{highlighterId}");
                    break;
                }
        }

    }
    // Write a depomax tag
    protected void WriteTag(string tagName, string tagValue, TextWriter writer)
    {
        // e.g. WriteTag("hl", "3") writes [hl=3]
        writer.WriteLine($"[{tagName}={tagValue}]");
    }

    /// <summary>
    /// state carried across WriteDesignation calls within one Export
    /// </summary>
    private Deposition? TaggedDeposition {get; set; }
    private int TaggedHighlighterId {get; set; }
}

public class ScenesTextMapExport : TextExport<IMediaRecord>
{

    public ScenesTextMapExport(IReadOnlyArray<IScriptRecord> records, string outputPath, IExportContext exportContext) : this((IReadOnlyArray<IMediaRecord>)records, outputPath, exportContext)
    {
    }

    public ScenesTextMapExport(IReadOnlyArray<ISceneRecord> records, string outputPath, IExportContext exportContext): this((IReadOnlyArray<IMediaRecord>)records, outputPath, exportContext)
    {
    }

    public ScenesTextMapExport(IReadOnlyArray<IMediaRecord> records, string outputPath, IExportContext exportContext) : base(records, outputPath, exportContext)
    {
    }

    public override IExportToFile Clone(string newOutputPath, bool deepCopy = false)
    {
        return new ScenesTextMapExport(Records, newOutputPath, ExportContext);
    }

    public override async Task Export(IExecutionStatus status)
    {
        // the repository is opened only when the records are scripts
        IReadOnlyArray<ISceneRecord> scenes = await GetScenes();

        var highlighters = ExportContext.Highlighters;
        // ToDictionary throws on duplicate highlighter ids
        var highlightersById = highlighters.ToDictionary(h => h.Id);

        // the seven header names match the seven column functions by position, so both arrays must
        // change together
        var headerFunctions = new string[] { "Deponent", "Page", "Line", "Page", "Line", "Notes", "Linked Issues" };
        // text columns are quoted with inner quotes doubled, e.g. Smith "Jr" becomes "Smith
        // ""Jr"""; Notes is always empty; an unknown highlighter id throws
        var designationFunctions = new Func<Designation, string>[]
        {
            (d) => $"\"{d.Parent!.Parent!.Id?.Replace("\"", "\"\"")}\"",
            (d) => d.Limit!.PageLineRange.BeginPage.ToString(),
            (d) => d.Limit!.PageLineRange.BeginLine.ToString(),
            (d) => d.Limit!.PageLineRange.EndPage.ToString(),
            (d) => d.Limit!.PageLineRange.EndLine.ToString(),
            (d) => string.Empty,
            (d) => { if (!highlightersById.ContainsKey(d.Limit!.HighlighterId)) throw new Exception("Highlighter not found: " + d.Limit!.HighlighterId); return $"\"{highlightersById[d.Limit!.HighlighterId].Description?.Replace("\"", "\"\"")}\""; }
        };

        FileManager.EnsureFolder(System.IO.Path.GetDirectoryName(Path)!);

        using StreamWriter writer = new(Path, true);
        // The file is opened for append: the header is written only at its start, so the scenes export that
        // follows the scripts' in one file adds its rows without one.
        if (writer.BaseStream.Length == 0)
            writer.WriteLine(String.Join(",", headerFunctions));

        foreach (var scene in scenes)
        {
            // complete designations become rows; designations missing a limit or deposition throw,
            // and other attachments are skipped
            if (scene.Attachment is Designation designation &&
                designation?.Limit is not null &&
                designation?.Parent?.Parent is not null)
            {
                var columns = designationFunctions.Select(f => f(designation));

                writer.WriteLine(String.Join(",", columns));
            }
            else if (scene.Attachment is Designation) //and it is not handled above.
            {
                throw new Exception("Invalid designation: " + scene.Attachment?.Barcode);
            }
        }
    }

    protected async Task<IReadOnlyArray<ISceneRecord>> GetScenes()
    {
        if(Records.FirstOrDefault() is ISceneRecord)
        {
            return Records.ToReadOnly<ISceneRecord>();
        }

        using var repo = await ExportContext.Repository.OpenRead();
        var scenes = new IReadOnlyArray<ISceneRecord>[Records.Count];

        int i = 0;
        foreach(var record in Records.Cast<IScriptRecord>())
        {
            await record.LoadChildren(repo);
            scenes[i] = record.Children.ToReadOnly<ISceneRecord>();
            i++;
        }

        return new CompositeReadOnlyArray<ISceneRecord>(scenes, true);
    }

}
