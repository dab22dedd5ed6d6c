/*
 * Locates the aligner worker executables through the file manager and loads the lexicon from
 * langdir/words.txt, which sits beside the transcription worker.
 */
using OblaRo;
using OblaRo.IO;

namespace OblaRo.Transcripts.Gentle;

public class GentleResources : IGentleResources, IKaldiResources
{
    public static GentleResources Load(IFileManager fileManager)
    {
        var workerPath   = fileManager.Paths.GetExecutablePath("OblaRo Transcription Worker", "aligner");
        var workerPathBin = fileManager.Paths.GetExecutablePath("OblaRo Language Processor", "aligner");

        // The reader is disposed when Load returns, so LoadLexicon has to finish reading it within
        // the call.
        using var reader = new StreamReader(
            Path.Combine(Path.GetDirectoryName(workerPath)!, "langdir", "words.txt"),
            System.Text.Encoding.UTF8);

        // NnetGpuPath stays relative. KaldiWorker starts its process in the executable's own
        // directory, so the path resolves from there.
        return new GentleResources
        {
            NnetGpuPath = "model",
            WorkerPath   = workerPath,
            MkgraphPath  = workerPathBin,
            Lexicon      = Metasentence.LoadLexicon(reader),
        };
    }
    public required ILexicon Lexicon    { get; init; }
    public required string   NnetGpuPath { get; init; }
    public required string   WorkerPath   { get; init; }
    public required string   MkgraphPath  { get; init; }
}
