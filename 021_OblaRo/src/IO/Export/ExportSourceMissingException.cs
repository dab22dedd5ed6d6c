namespace OblaRo.IO.Export;

/// <summary>
/// An export failed because one or more captured media sources could not be read.
/// </summary>
public sealed class ExportSourceMissingException : ExportException
{
    public ExportSourceMissingException(
        string exportName,
        IReadOnlyList<MissingSource> sources) : base(Describe(exportName, sources))
    {
        this.Sources = sources;
    }

    /// <summary>The distinct media files that failed to load, each with its reason and scenes.</summary>
    public IReadOnlyList<MissingSource> Sources { get; }

    private static string Describe(
        string exportName,
        IReadOnlyList<MissingSource> sources)
    {
        // Each file takes one indented line, with its scenes comma-joined, e.g. "(scene a, b)".
        var lines = sources.Select(s =>
            $"  {s.Path} — {s.Reason} (scene {string.Join(", ", s.Scenes)})");

        // The singular wording is used only for exactly one file. An empty list reads "0 media
        // files…" with nothing after the colon.
        var noun = sources.Count == 1
            ? "a media file is missing or unreadable"
            : $"{sources.Count} media files are missing or unreadable";

        return $"'{exportName}' cannot be exported: {noun}:" +
               $"{Environment.NewLine}{string.Join(Environment.NewLine, lines)}";
    }
}
