/*
 * Runs Database First Aid on a text file with a .sqlite name and expects it to fail: RunFirstAid
 * returns false, the status starts with the load failure, SQLite's own message reaches the log,
 * and IsWorking is cleared.
 */
using OblaRo.ViewModels.Diagnostics;

namespace OblaRo.Tests.Core;

/// <summary>Database First Aid, from the database tools' view model the program resolves.</summary>
public class FirstAidTests
{
    [Fact]
    public async Task FirstAidOnAFileThatIsNoDatabaseSaysWhyItCant()
    {
        using var app = new CoreApp();
        var path = Path.Combine(app.Folder, "notes.sqlite");
        File.WriteAllText(path, "These are my notes, not a case database.");
        // The cast reaches the concrete view model, whose DatabasePath the test sets.
        var firstAid = (DatabaseFirstAidViewModel)app.Get<IDatabaseFirstAidViewModel>();
        firstAid.DatabasePath = path;

        Assert.False(await firstAid.RunFirstAid());

        Assert.StartsWith("Unable to load the database.", firstAid.Status);
        Assert.Contains("not a SQLite database", firstAid.MessageLog);
        Assert.False(firstAid.IsWorking);
    }
}
