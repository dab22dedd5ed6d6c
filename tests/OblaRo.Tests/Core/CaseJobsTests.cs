
using OblaRo.Collections;
using OblaRo.Data;
using OblaRo.IO.Import;
using OblaRo.Models;
using OblaRo.Services;
using OblaRo.Settings;
using OblaRo.Threading;
using OblaRo.ViewModels.Designations;

namespace OblaRo.Tests.Core;

/// <summary>The core's case jobs, each from the service its command hands on to behind the licence gate.</summary>
public class CaseJobsTests
{
    [Fact]
    public async Task ANewCaseOpensWithItsSchemaAtTheCurrentVersion()
    {
        using var app = new CoreApp();

        using var held = await app.OpenNewCase("Smith v Jones");

        Assert.True(app.Get<OblaRo.Services.ICaseProvider>().IsCaseOpen);
        Assert.Equal("Smith v Jones", held.CaseName);
        Assert.Equal(Constants.CaseDatabaseSchemaVersion, held.CaseProperties.Version);
        Assert.Equal(Path.Combine(app.Folder, "Smith v Jones", Constants.DefaultTranscriptsFolder), held.CasePaths.TranscriptsFolder);
    }

}
