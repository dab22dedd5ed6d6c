/*
 * Runs the transcript import through the app's own import pipeline on a text file named as an
 * Access database. It expects the failure to be reported through the status rather than thrown.
 */
using Autofac;
using OblaRo.Collections;
using OblaRo.Data;
using OblaRo.IO.Import;
using OblaRo.Services;
using OblaRo.Settings;
using OblaRo.Tests.Core;
using OblaRo.Threading;

namespace OblaRo.Tests.Integrations;

/// <summary>The Sanction transcript import through mdbtools' mdb-export (Debian's mdbtools), as both setups register the reader.</summary>
public class JackcessMdbReaderTests
{
    [Fact]
    public async Task AFileThatIsNoAccessDatabaseSaysItCannotBeRead()
    {
        // The container gets the reader's assembly registered, as the shell does.
        using var app = new CoreApp(shell => shell.Register(typeof(JackcessMdbReader).Assembly));
        using var held = await app.OpenNewCase("Smith v Jones");
        var path = Path.Combine(app.Folder, "Smith.mdb");
        File.WriteAllText(path, "Not an Access database.");

        // The factory builds an import context from a copy of the app's import settings and the
        // open case.
        var import = app.Get<Func<ImportSettings, ICaseContext, IImportContext>>()(app.Get<IAppSettings>().Import.Clone(true), held);
        var status = new ExecutionStatus();
        await import.Import(import.CreateImports(ImportFormat.Transcripts, new[] { path }.AsReadOnlyArray(), null), status);

        // All recorded exception messages are joined before searching, so the check passes
        // whichever exception carries the path.
        Assert.Contains($"{path} could not be read", string.Join("\n", status.Exceptions.Select(e => e.Message)));
    }
}
