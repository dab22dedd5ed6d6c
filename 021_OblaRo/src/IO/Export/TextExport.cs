/*
 * Base types for text exports. The generic class keeps the records being exported, and the
 * non-generic class keeps the output path, the export context, and the current highlighter,
 * designation, media id and pending media. Export checks for cancellation and then awaits
 * OnComplete, so a subclass either overrides that hook or replaces Export entirely. Progress lets
 * subclasses report a percent and a status text.
 */
using OblaRo.Collections;
using OblaRo.Models;
using OblaRo.Threading;

namespace OblaRo.IO.Export;

public abstract class TextExport<TRecord>(IReadOnlyArray<TRecord> records, string outputPath, IExportContext exportContext)
    : TextExport(outputPath, exportContext)
    where TRecord : class, IRecord
{
    public IReadOnlyArray<TRecord> Records { get; } = records;
}

public abstract class TextExport : TaggedTextFile, IExportToFile
{
    public Highlighter? CurrentHighlighter { get; set; }
    public Designation? CurrentDesignation { get; set; }
    public string? CurrentMediaId { get; set; }
    public IndexedList<IMediaRecordWithFile> PendingMedia { get; } = new();
    public bool IsDesignation { get; set; }
    public IExportContext ExportContext { get; }
    public string DisplayName { get; }

    protected TextExport(string path, IExportContext exportContext) : base(path, exportContext.FileManager)
    {
        ExportContext = exportContext;
        // DisplayName is an empty string when the base has no file name.
        DisplayName = Filename ?? string.Empty;
    }

    public abstract IExportToFile Clone(string newOutputPath, bool deepCopy = false);

    public virtual void CopyTo(TextExport destination)
    {
        destination.CurrentHighlighter = CurrentHighlighter;
        destination.CurrentDesignation = CurrentDesignation;
        destination.CurrentMediaId = CurrentMediaId;
        // Pending media are appended to what the destination already holds and do not replace it.
        destination.PendingMedia.AddRange(PendingMedia.ReadOnly);
    }

    public virtual async Task Export(IExecutionStatus status)
    {
        List<Exception> errors = new();
        try
        {
            status.ThrowIfCancellationRequested();
            await OnComplete(status);
        }
        finally
        {
            if (errors.Count > 0)
            {
                throw new AggregateException(errors);
            }
        }
    }
    
    protected virtual Task OnComplete(IExecutionStatus status) => Task.CompletedTask;

    public event EventHandler<ProgressEventArgs>? Progress;
    protected void OnProgress(float percent, string status) =>
        Progress?.Invoke(this, new ProgressEventArgs(percent, status));
}
