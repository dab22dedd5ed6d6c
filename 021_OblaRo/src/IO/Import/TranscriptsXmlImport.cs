using OblaRo.Collections;
using OblaRo.Data;
using OblaRo.Dto;
using OblaRo.Models;
using OblaRo.Threading;
using OblaRo.Utils;
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace OblaRo.IO.Import;

public class TranscriptsXmlImport : XmlImport
{
    /// <summary>
    /// A null notebook means imported depositions are not added to any notebook.
    /// </summary>
    public TranscriptsXmlImport(string path, IImportContext importContext) : this(path, null, importContext)
    {
    }

    public TranscriptsXmlImport(string path, Notebook addToNotebook, IImportContext importContext) : base(path, importContext)
    {
        AddToNotebook = addToNotebook;
    }

    public override async Task Import(IExecutionStatus status)
    {
        try
        {
            if (!TryLoad<TranscriptDto>(out var transcriptDto))
            {
                return;
            }

            // Currently, only the first deposition in the XML transcript is imported.
            var depositionDto = transcriptDto.Depositions?.FirstOrDefault();
            var imported = ReadOnlyArray<Deposition>.Empty;

            // A missing or empty Depositions list imports nothing and writes no notebook.
            if (depositionDto != null)
            {
                var mediaImport = new DepositionMediaImport(depositionDto.AsReadOnlyArrayOf(), this);
                await mediaImport.Import(status);
                imported = mediaImport.ImportedMedia.ToReadOnlyWhereOfType<Deposition>();
            }

            if (AddToNotebook != null && imported.Any())
            {
                await ImportContext.Repository.Write(w => w.InsertNotebooks(imported, AddToNotebook));
            }
        }
        catch (Exception exc)
        {
            status.Exceptions.AddImportExceptions(exc, this);
        }
    }

    protected override void OnLoadError(Exception ex)
    {
        // Only an InvalidOperationException is inspected. Any other load error returns here
        // without being rethrown.
        if (ex is InvalidOperationException)
        {
            // Check if this is an OblaRo XML file
            string path = Path;
            string oblaRoIdstring = @"<oblaRo";
            // Falls back to the default encoding when detection returns null.
            var encoding = TextEncodingHelper.DetectTextFileEncoding(path) ?? Globals.DefaultEncoding;

            using (var fileStream = new FileStream(path, FileMode.Open, FileAccess.Read))
            using (var reader = new StreamReader(fileStream, encoding))
            {
                // OblaRo XML file *should* start with this prologue + comment

                reader.ReadLine();           // throw away XML prologue
                // The second line of the file must contain "<oblaRo". If it is missing or the
                // file has a single line, the user gets a wrong-file message instead of the
                // original error.
                var text = reader.ReadLine();   // this is the <!--------- line

                // If we don't find the OblaRo ID, throw a more informative error.
                if (text == null || !text.Contains(oblaRoIdstring))
                {
                    throw new ImportException("This is not a valid OblaRo XML file.", this);
                }
                throw ex;
            }
        }
    }

    private Notebook AddToNotebook { get; }
}
