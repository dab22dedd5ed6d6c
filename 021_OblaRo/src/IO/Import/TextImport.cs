/*
 * Provides the shared base for text-file imports. The non-generic class keeps the import context,
 * display name and delimiter setting. The generic class loads the file into typed lines, lets a
 * subclass adjust them, imports them one at a time and then calls OnComplete. A failure on one
 * line is recorded in the status and the loop moves on to the next line.
 */
using System.Runtime.CompilerServices;

using OblaRo.Collections;
using OblaRo.Threading;

namespace OblaRo.IO.Import;

/// <summary>
/// Represents an text file import.
/// </summary>
/// <typeparam name="TLine"></typeparam>
public abstract class TextImport<TLine> : TextImport
    where TLine : TextLine, new()
{
    //============================================================================================
    // Constructor

    protected TextImport(string path, IImportContext importContext)
        : base(path, importContext)
    {
    }

    //============================================================================================
    // Public Methods

    public override async Task Import(IExecutionStatus status)
    {
        status.ThrowIfCancellationRequested();

        // Lines are loaded synchronously; OnLinesLoaded may then replace or filter the list before
        // the loop.
        IReadOnlyArray<TLine> lines = LoadLines(status);

        lines = await OnLinesLoaded(lines, status);

        foreach (TLine line in lines)
        {
            status.ThrowIfCancellationRequested();

            try
            {
                // Progress is reported from the line's own LineNumber against the number of loaded
                // lines, e.g. LineNumber 50 with 200 lines loaded.
                status.SetPercentComplete(line.LineNumber, lines.Count);
                await ImportLine(line, status);
            }
            catch (OperationCanceledException) 
            {
                // Cancellation inside one line moves on to the next iteration, where the check
                // before the try throws it and stops the loop.
                continue;
            }
            catch (Exception e)
            {
                status.Exceptions.AddImportExceptions(e, this);
            }
        }

        await OnComplete(status);
    }

    public virtual IReadOnlyArray<TLine> LoadLines(IExecutionStatus status)
    {
        return TextLine.LoadLines<TLine>(this, status);
    }

    protected abstract Task ImportLine(TLine line, IExecutionStatus status);

    protected virtual bool TryParse(string line, out TLine parsed)
    {
        return TextLine.TryParse(line, this, out parsed);
    }

    protected virtual Task<IReadOnlyArray<TLine>> OnLinesLoaded(IReadOnlyArray<TLine> lines,
        IExecutionStatus status)
    {
        return Task.FromResult(lines);
    }
}

/// <summary>
/// Represents an text file import.
/// </summary>
public abstract class TextImport : TaggedTextFile, IFileImport
{
    //============================================================================================
    // Constructor

    protected TextImport(string path, IImportContext importContext)
        : base(path, importContext.FileManager)
    {
        ImportContext = importContext;
        // A null Filename gives an empty DisplayName; the delimiter is taken from the import
        // settings once, when the import is created.
        DisplayName = Filename ?? string.Empty;
        Delimiter = importContext.Settings.Delimiter.AsReadOnlyArrayOf<string>();
    }

    //============================================================================================
    // Public Methods

    public abstract Task Import(IExecutionStatus status);

    protected virtual Task OnComplete(IExecutionStatus status) => Task.CompletedTask;

    //============================================================================================
    // Protected Properties

    protected Settings.ImportSettings Settings => ImportContext.Settings;

    //============================================================================================
    // Public Properties

    public IImportContext ImportContext { get; }

    public string DisplayName { get; }
}
