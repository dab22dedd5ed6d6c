/*
 * Fills dialog inputs as their views' bindings would, then closes them with OK, and checks what
 * the commands do with the values. The tests cover New Case's name, Create Document's ID and name,
 * and the date prompt's value. Navigation callbacks set the inputs while the dialog is open, and
 * RecordEditJobsTests.Accept closes it. Commands are subclassed only to call their protected
 * ExecuteOverride.
 */
using Autofac;
using OblaRo.Collections;
using OblaRo.Commands;
using OblaRo.Data;
using OblaRo.IO;
using OblaRo.Media;
using OblaRo.Messaging;
using OblaRo.Models;
using OblaRo.Services;
using OblaRo.Threading;
using OblaRo.ViewModels;

namespace OblaRo.Tests.Core;

/// <summary>
/// What the dialogs' inputs take, set as their views' bindings set them, and their OK as the view's OK button closes them:
/// New Case's name, Create Document's ID and name, the date prompt's value.
/// </summary>
public class DialogInputJobsTests
{
    /// <summary>NewCaseCommand behind its licence gate, with no parameter: the user names the case in its dialog.</summary>
    sealed class NewCase(Func<INewCaseViewModel> factory, IDataContext data, ICommandContext context) : NewCaseCommand(factory, data, context)
    {
        /// <summary>
        /// A null parameter makes the command ask for the name in its dialog.
        /// </summary>
        public Task<CommandResult> Run() => ExecuteOverride(null!, new ExecutionStatus());
    }

    sealed class CreateDocument(Func<ICaseContext, ICreateDocumentViewModel> dialog, IMediaProvider media, IPdfToolkit pdf, Func<IImageWriter> images, ICommandContext context)
        : CreateDocumentCommand(dialog, media, pdf, images, context)
    {
        /// <summary>
        /// The parameter carries just the one record to make a document from.
        /// </summary>
        public Task<CommandResult> Run(IRecord record, ICaseContext c) =>
            ExecuteOverride(new CreateDocumentCommandParameter { Records = record.AsReadOnlyArrayOf() }, c, new ExecutionStatus());
    }

    [Fact]
    public async Task ANewCaseIsMadeUnderTheTypedNameAndRefusedWithoutOne()
    {
        var (app, navigation) = ViewActionJobsTests.App();
        using var _ = app;
        var cases = Directory.CreateDirectory(Path.Combine(app.Folder, "Cases")).FullName;
        // The folder picker returns the cases folder only for the case-folder title; any other
        // pick is cancelled.
        navigation.Picks = title => title == "Select Location for Case Folder" ? cases : null;
        string? warned = null;
        var refused = false;
        // The user browses for the folder, presses OK with no name, then types the name and presses OK again.
        navigation.Answer = dialog => dialog switch
        {
            IMessageBoxViewModel box => (warned = box.Message, DialogResult.Yes).Item2,
            NewCaseViewModel newCase => RecordEditJobsTests.Accept(newCase, () =>
            {
                // Browses for the folder, then presses OK while the name is still empty; a false
                // TryClose means OK was refused, and the name is typed only after that.
                newCase.BrowseForCaseFolder().Wait();
                refused = !newCase.TryClose(DialogResult.Yes).Result;
                newCase.CaseName = "Smith v Jones";
            }),
            _ => null,
        };

        var made = await new NewCase(app.Get<Func<INewCaseViewModel>>(), app.Get<IDataContext>(), app.Get<ICommandContext>()).Run();

        Assert.True(refused);
        // The refusal shows this warning in a message box.
        Assert.Equal("Please enter a name for the new case.", warned);
        Assert.True(made.IsCompleted, made.HandledException?.ToString());
        // The case folder is named after the typed name, under the folder picked.
        Assert.True(await app.Get<ICaseProvider>().OpenCase(Path.Combine(cases, "Smith v Jones"), ExecutionStatus.None));
    }

    [Fact]
    public async Task ADocumentIsMadeWithTheTypedIdAndName()
    {
        // CreateDocument is registered in the shell so the container supplies its dependencies.
        using var app = await RecordLoadingTests.MediaApp(shell => shell.RegisterType<CreateDocument>());
        using var held = await app.OpenNewCase("Smith v Jones");
        // Adding the contract media must leave exactly one document, which is read back below.
        Assert.True((await RecordLoadingTests.AddMediaToNotebooks(app, held, DialogActionJobsTests.Contract(app))).IsCompleted);
        var contract = Assert.Single(await held.Repository.Read(r => r.Select<Document>()));
        app.Navigation.Answer = dialog => dialog is CreateDocumentViewModel create ? RecordEditJobsTests.Accept(create, () =>
        {
            create.NewDocumentID = "PX12";
            create.NewDocumentName = "Signed Contract";
        }) : null;

        var result = await app.Get<CreateDocument>().Run(contract, held);

        Assert.True(result.IsCompleted, result.HandledException?.ToString());
        var made = (await held.Repository.Read(r => r.Select<Document>())).Single(d => d.Id == "PX12");
        // The new document takes the typed name and holds one child.
        Assert.Equal(("Signed Contract", 1), (made.Name, made.ChildCount));
    }

    [Fact]
    public async Task AnAdmittedDateTypedInThePromptIsStoredOnceItReadsAsADate()
    {
        using var app = await RecordLoadingTests.MediaApp();
        using var held = await app.OpenNewCase("Smith v Jones");
        Assert.True((await RecordLoadingTests.AddMediaToNotebooks(app, held, DialogActionJobsTests.Contract(app))).IsCompleted);
        var document = Assert.Single(await held.Repository.Read(r => r.Select<Document>()));
        // Admitted earlier: the pane edits an admitted record's date.
        document.AdmittedOn = new DateTime(2026, 3, 2, 15, 0, 0, DateTimeKind.Utc);
        // The admitted date is saved first, because the pane lets the user edit the date of an
        // admitted record.
        await held.Repository.Write(w => w.Save(document));
        // The user first types what reads as no date, which keeps OK off (the view binds it to IsValid), then a date.
        var okWhenMistyped = true;
        app.Navigation.Answer = dialog => dialog is DateTimePromptDialogViewModel prompt ? RecordEditJobsTests.Accept(prompt, () =>
        {
            prompt.Value = "March 40th";
            // IsValid is read while the value does not parse as a date, and must be false.
            okWhenMistyped = prompt.IsValid;
            prompt.Value = "2026-03-09 10:30 AM";
        }) : null;
        var pane = (PropertiesViewModel)app.Get<IPropertiesViewModel>();
        pane.ViewAttached(new object());
        pane.ViewAppearing();
        pane.ViewAppeared();
        app.Get<IOblaRoContext>().AppMessenger.Send(new RecordSelectionChangedMessage(document.AsReadOnlyArrayOf<IRecord>()));
        // Waits until the pane has taken the selection and lists the Admitted property.
        await ViewActionJobsTests.Until(() => pane.ActiveRecord is not null && pane.MediaPropertyValues.ReadOnly.Any(v => v.Name == "Admitted"));

        // Opening the popup editor shows the date prompt that the Answer callback fills and
        // accepts.
        await ((WriteablePropertyValue)pane.MediaPropertyValues.ReadOnly.Single(v => v.Name == "Admitted")).ShowPopupEditor();

        Assert.False(okWhenMistyped);
        var saved = Assert.Single(await held.Repository.Read(r => r.Select<Document>()));
        // The typed time is read as local time and stored in UTC: 10:30 local on that day,
        // converted with ToUniversalTime.
        Assert.Equal(new DateTime(2026, 3, 9, 10, 30, 0, DateTimeKind.Local).ToUniversalTime(), saved.AdmittedOn);
    }
}
