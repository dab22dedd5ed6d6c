using OblaRo.Collections;
using OblaRo.Commands;
using OblaRo.Data;
using OblaRo.Models;
using OblaRo.Services;
using OblaRo.Threading;
using OblaRo.ViewModels;

namespace OblaRo.Tests.Core;

/// <summary>The media tree's contextual menu, through the commands its view binds, behind their licence gate.</summary>
public sealed class MediaTreeMenuJobsTests
{
    private sealed class AddNew(Func<ICaseContext, IEditRecordViewModel> factory, ICommandContext context) : AddNewRecordCommand(factory, context)
    {
        public Task<CommandResult> Run(IAddNewRecordCommandParameter p, ICaseContext c) => ExecuteOverride(p, c, new ExecutionStatus());
    }

    [Fact]
    public async Task AddNewSavesTheRecordTheUserAcceptsInTheCase()
    {
        using var app = new CoreApp();
        using var held = await app.OpenNewCase("Smith v Jones");
        string? edited = null;
        app.Navigation.Answer = dialog => dialog is IEditRecordViewModel edit ? (edited = edit.Record?.Name, DialogResult.Yes).Item2 : null;
        var notebook = new Notebook(app.Get<IDataContext>()) { Name = "Exhibits for trial" };
        var command = new AddNew(app.Get<Func<ICaseContext, IEditRecordViewModel>>(), app.Get<ICommandContext>());

        var result = await command.Run(new AddNewRecordCommandParameter { Records = notebook.AsReadOnlyArrayOf<IRecord>() }, held);

        Assert.True(result.IsCompleted, result.HandledException?.ToString());
        Assert.Equal("Exhibits for trial", edited);
        Assert.Contains(await held.Repository.Read(r => r.Select<Notebook>()), n => n.Name == "Exhibits for trial");
    }
}
