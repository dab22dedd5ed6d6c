/*
 * Tests the diagnostics dialogs' view models in a CoreApp with three shell parts swapped in: a
 * clipboard that keeps copied text in a field, a navigation proxy that answers save dialogs from a
 * field, and a logger whose paths proxy sends every path to one file in the app's folder. App
 * wires these together and fills in the log folder only after the app exists. Each test resolves a
 * view model, makes the call its button makes, and checks the clipboard, a file, the work list or
 * the dialog that opened. The error-report test changes the global edition and feature flags and
 * restores them in a finally block.
 */
using System.Reflection;
using Autofac;
using OblaRo.Collections;
using OblaRo.Extensions;
using OblaRo.IO;
using OblaRo.Logging;
using OblaRo.Services;
using OblaRo.Settings;
using OblaRo.Threading;
using OblaRo.ViewModels;
using OblaRo.ViewModels.Diagnostics;

namespace OblaRo.Tests.Core;

/// <summary>
/// The empty class only carries the attribute; xUnit ties tests to it by the name given, and
/// DisableParallelization keeps the collection from running beside the others.
/// </summary>
[CollectionDefinition(nameof(DiagnosticsDialogJobs), DisableParallelization = true)]
public sealed class DiagnosticsDialogJobs;

/// <summary>
/// What the task manager, log, error, feedback, file status and monkey dialogs' buttons start, through the view
/// models the program resolves. Alone in its collection: error reporting is a program-wide switch.
/// </summary>
[Collection(nameof(DiagnosticsDialogJobs))]
public sealed class DiagnosticsDialogJobsTests
{
    /// <summary>The platform clipboard's text.</summary>
    internal sealed class ShellClipboard(IClipboardSerializer serializer, Lazy<IOblaRoContext> context) : Clipboard(serializer, context)
    {
        /// <summary>
        /// Text stays null until something is copied, so a test can assert null to show that
        /// nothing was copied.
        /// </summary>
        public string? Text;
        public override bool HasText => Text is not null;
        /// <summary>
        /// Copying an image throws; these tests only copy text.
        /// </summary>
        public override Task Set(OblaRo.Media.Raster image) => throw new NotSupportedException();
        public override Task<ClipboardResult<string>> GetText() => Task.FromResult(new ClipboardResult<string>(HasText, Text));
        /// <summary>
        /// Overriding this stores the copied text in Text, where the tests read it.
        /// </summary>
        protected override Task SetTextInternal(string value) { Text = value; return Task.CompletedTask; }
    }

    /// <summary>The shell's navigation whose save dialog the user answers with <see cref="SaveAs"/>, or cancels when it is null.</summary>
    public class UserNavigation : CoreApp.ShellNavigation
    {
        /// <summary>
        /// A path here answers the save dialog with OK and that single file; null answers it with
        /// Cancel.
        /// </summary>
        public string? SaveAs;

        /// <summary>
        /// Only ShowSaveFileDialog is caught, and its result is wrapped in a Task because the
        /// dialog is awaited. Every other call falls through to ShellNavigation. For example,
        /// SaveAs = "errors.txt" yields FileDialogResult(true, ["errors.txt"]).
        /// </summary>
        protected override object? Invoke(MethodInfo? method, object?[]? args) => method!.Name == nameof(INavigationService.ShowSaveFileDialog)
            ? Task.FromResult(SaveAs is null ? new FileDialogResult(false) : new FileDialogResult(true, [SaveAs])) : base.Invoke(method, args);
    }

    /// <summary>The app's paths as the log reads them: its file in the app's own folder, not the user's.</summary>
    public class LogPaths : DispatchProxy
    {
        /// <summary>
        /// This must be set before the logger asks for any path, since Invoke dereferences it with
        /// the null-forgiving operator.
        /// </summary>
        public string? Folder;

        /// <summary>
        /// Every IPaths member returns this one file path, whatever the method or arguments.
        /// </summary>
        protected override object? Invoke(MethodInfo? method, object?[]? args) => Path.Combine(Folder!, "OblaRo.txt");
    }

    /// <summary>
    /// The navigation proxy is handed out so a test can set SaveAs or Answer on it.
    /// </summary>
    static CoreApp App(out UserNavigation user)
    {
        // DispatchProxy.Create builds an instance of UserNavigation that implements the interface;
        // the cast exposes its SaveAs field.
        var navigation = (UserNavigation)DispatchProxy.Create(typeof(INavigationService), typeof(UserNavigation));
        var logPaths = (LogPaths)DispatchProxy.Create(typeof(IPaths), typeof(LogPaths));
        user = navigation;
        var app = new CoreApp(shell =>
        {
            shell.RegisterInstance((INavigationService)navigation).ExternallyOwned();
            shell.RegisterType<ShellClipboard>().As<IClipboard>().SingleInstance();
            // The logger is built by hand so it takes the paths proxy instead of the app's own
            // paths. Settings and navigation reach it lazily.
            shell.Register(c => new Logger((IPaths)logPaths, c.Resolve<Lazy<IAppSettings>>(), c.Resolve<Lazy<INavigationService>>())).As<ILogger>().SingleInstance();
        });
        // The app's folder exists only once CoreApp is built, so the proxy gets it afterwards and
        // before any test logs.
        logPaths.Folder = app.Folder;
        return app;
    }

    [Fact]
    public async Task TheTaskManagerStopsTheSelectedLongTaskThenAll()
    {
        using var app = App(out _);
        // Two tokens come from one operation. Each loop ends only through cancellation: Task.Delay
        // throws, so that task ends as canceled.
        var export = new WorkOperation("Export clips", app.Get<IWorkList>());
        async Task Long()
        {
            using var token = export.CreateToken();
            await token.Run(async status => { while (true) await Task.Delay(50, status.CancellationToken); });
        }
        var first = Long();
        var second = Long();
        var manager = (TaskManagerViewModel)app.Get<ITaskManagerViewModel>();
        // The work list has both once they begin on their dispatcher.
        Assert.True(SpinWait.SpinUntil(() => app.Get<IWorkList>().GetWork().Count == 2, TimeSpan.FromSeconds(20)));
        manager.Work.SetItems(app.Get<IWorkList>().GetWork());

        // With nothing selected yet, this first call must stop nothing; the test later checks that
        // one task still runs.
        manager.StopSelectedWork();
        manager.SelectedWork = manager.Work[0];
        manager.StopSelectedWork();
        // The timeout bounds the wait, so a stop that never lands shows up in the assertions below
        // rather than as a hang.
        await Task.WhenAny(first, second, Task.Delay(TimeSpan.FromSeconds(20)));

        // The list holds the two in no set order: the selected one stops, the other runs on.
        var (stopped, running) = first.IsCompleted ? (first, second) : (second, first);
        Assert.True(stopped.IsCanceled);
        Assert.False(running.IsCompleted);
        // All Work cancels whatever is still running, here the one task left.
        manager.StopAllWork();
        await Task.WhenAny(running, Task.Delay(TimeSpan.FromSeconds(20)));
        Assert.True(running.IsCanceled);
    }

    [Fact]
    public async Task TheLogCopiesItsMessagesAndClears()
    {
        using var app = App(out _);
        var logger = app.Get<ILogger>();
        var log = (LogViewModel)app.Get<ILogViewModel>();
        var clipboard = (ShellClipboard)app.Get<IClipboard>();
        await logger.Message(new LogMessage("Exhibit 12 has no pages.", LogAspect.Case, LogLevel.Warning));
        await logger.Message(new LogMessage("Could not open Smith.mp4.", LogAspect.Case, LogLevel.Error), suppressDialog: true);
        // The log pane as its view shows it, with the levels the user keeps shown.
        app.Get<IAppSettings>().Diagnostics.LogViewLevels.SetItems([LogLevel.Warning, LogLevel.Error]);
        log.ViewAttached(new object());
        log.ViewAppearing();
        log.ViewAppeared();

        // No message is selected, so Copy leaves the clipboard untouched.
        log.CopyMessage();
        Assert.Null(clipboard.Text);
        // Messages[1] is the error, logged second; both levels are shown, so both messages are in
        // the list.
        log.SelectedMessages.SetItems(log.Messages[1]);
        log.CopyMessage();
        Assert.Contains("Could not open Smith.mp4.", clipboard.Text);
        Assert.DoesNotContain("Exhibit 12", clipboard.Text);
        log.CopyAllMessages();
        Assert.Contains("Exhibit 12 has no pages.", clipboard.Text);
        Assert.Contains("Could not open Smith.mp4.", clipboard.Text);
        log.ClearMessages();

        Assert.Empty(log.Messages);
        // Clear empties the logger's own store as well as the pane.
        Assert.Empty(logger.GetMessages());
    }

    [Fact]
    public async Task TheErrorDialogCopiesItsErrorsAndSendsThemAsABugReportOnlyWhereReportingIsOn()
    {
        using var app = App(out var user);
        IFeedbackViewModel? report = null;
        // The handler records the feedback dialog and answers Cancel; the tuple assigns report and
        // yields its second item. Any other dialog gets null.
        user.Answer = dialog => dialog is IFeedbackViewModel feedback ? (report = feedback, DialogResult.Cancel).Item2 : null;
        var errors = (ErrorViewModel)app.Get<IErrorViewModel>();
        var failure = new IOException("The disk is full.");
        Assert.True(await errors.AddError("The clip export failed.", "Writing Smith 12-4.mp4", failure));

        await errors.CopyAllToClipboard();
        // The copy holds the message, a "Details:" line and a blank line, but not the exception's
        // text. ReplaceLineEndings makes the comparison independent of the platform's newline.
        Assert.Equal("The clip export failed.\nDetails: Writing Smith 12-4.mp4\n\n", ((ShellClipboard)app.Get<IClipboard>()).Text!.ReplaceLineEndings("\n"));

        // With a plain edition and no telemetry flag, sending opens no feedback dialog, so report
        // stays null.
        Globals.Init(new OblaRo.Sku.SkuInfo(), true);
        await errors.SendErrorReport();
        Assert.Null(report);
        try
        {
            // Turning on the flag and the feedback options is what makes the next send open the
            // bug report.
            Globals.SetFeatureFlags(["Telemetry.ErrorReporting"]);
            Globals.ShowFeedbackOptions = true;
            await errors.SendErrorReport();
        }
        finally
        {
            // Reset even when sending throws, so later tests start with feedback options off.
            Globals.ShowFeedbackOptions = false;
            // The edition presents through the composition; the other collections' viewers keep the drawing path.
            Globals.Init(new AppJobsTests.ShellSku(), true);
        }
        Assert.NotNull(report);
        // The dialog opens fixed as a bug report carrying the exact exception that was added.
        Assert.True(report.IsBugReport);
        Assert.False(report.CanChangeFeedbackType);
        Assert.Same(failure, Assert.Single(report.Exceptions));
    }

    [Fact]
    public async Task FeedbackPreviewsWhatItWouldSend()
    {
        using var app = App(out var user);
        IFeedbackPreviewViewModel? preview = null;
        // Ok accepts the preview, and the handler keeps it for the checks below.
        user.Answer = dialog => dialog is IFeedbackPreviewViewModel shown ? (preview = shown, DialogResult.Ok).Item2 : null;
        var feedback = (FeedbackViewModel)app.Get<IFeedbackViewModel>();
        feedback.IsFeatureRequest = true;
        feedback.FeedbackDetail = "Let me number exhibits from 100.";
        feedback.Email = "paralegal@smithlaw.com";
        feedback.RequestFollowUp = true;

        await feedback.PreviewFeedback();

        Assert.NotNull(preview?.Feedback);
        Assert.Equal(FeedbackKind.FeatureRequest, preview.Feedback.Kind);
        // StartsWith allows content that the feedback adds after the user's text.
        Assert.StartsWith("Let me number exhibits from 100.", preview.Feedback.Content);
        Assert.Equal("paralegal@smithlaw.com", preview.Feedback.Email);
        Assert.True(preview.Feedback.FollowUpRequested);
    }

    [Fact]
    public async Task FileStatusSavesItsListToTheFileThePickedNothingWhenCancelled()
    {
        using var app = App(out var user);
        var status = (FileStatusViewModel)app.Get<IFileStatusViewModel>();
        status.Items = new IFileStatus[]
        {
            new FileStatus { Path = "/depos/Smith.txt", Message = "No page numbers found." },
            new FileStatus { Path = "/depos/Jones.ptx", Message = "The file is locked." }
        }.AsReadOnlyArray();
        var file = Path.Combine(app.Folder, "import errors.txt");

        // SaveAs is still null, so the dialog is cancelled and nothing is written.
        await status.SaveErrors();
        Assert.False(File.Exists(file));
        user.SaveAs = file;
        await status.SaveErrors();

        // Each line is the message, a tab, then the file's name without its folder.
        Assert.Equal(["No page numbers found.\tSmith.txt", "The file is locked.\tJones.ptx"], File.ReadAllLines(file));
    }

    [Fact]
    public async Task TheMonkeyTestStartsAndStops()
    {
        using var app = App(out _);
        (await app.OpenNewCase("Smith v Jones")).Dispose();
        var monkey = (MonkeyViewModel)app.Get<IMonkeyViewModel>();

        // The run's task is kept so the test can confirm it actually ends.
        var run = monkey.StartMonkey();
        Assert.True(monkey.IsMonkeyWorking);
        // Gives the run time to do work before it is stopped.
        await Task.Delay(300);
        await monkey.StopMonkey();

        Assert.False(monkey.IsMonkeyWorking);
        // Same on the WhenAny result proves the run finished, not the 20-second delay.
        Assert.Same(run, await Task.WhenAny(run, Task.Delay(TimeSpan.FromSeconds(20))));
        Assert.True(monkey.TimerElapsed > TimeSpan.Zero);
    }

    [Fact]
    public async Task StopMonkeyAndCloseStopsTheRun()
    {
        // This navigation builds message boxes from the Messages factory and answers them through
        // Answer.
        var user = (RecordEditJobsTests.FileNavigation)DispatchProxy.Create(typeof(INavigationService), typeof(RecordEditJobsTests.FileNavigation));
        using var app = new CoreApp(shell => shell.RegisterInstance((INavigationService)user).ExternallyOwned());
        user.Messages = app.Get<Func<IMessageBoxViewModel>>();
        // Yes is the answer that stops the monkey and closes the dialog.
        user.Answer = dialog => dialog is IMessageBoxViewModel ? DialogResult.Yes : null;
        (await app.OpenNewCase("Smith v Jones")).Dispose();
        var monkey = (MonkeyViewModel)app.Get<IMonkeyViewModel>();
        // With StopAtFirstError turned off, the run is ended here by the close.
        monkey.StopAtFirstError = false;
        var run = monkey.StartMonkey();

        // The dialog closed during the run, the user answering Stop Monkey and Close.
        Assert.Equal(DialogResult.Yes, RecordEditJobsTests.Accept(monkey, () => { }));

        Assert.False(monkey.IsMonkeyWorking);
        Assert.Same(run, await Task.WhenAny(run, Task.Delay(TimeSpan.FromSeconds(20))));
    }

    [Fact]
    public void ThePerformanceMonitorMarksThePassesInWhichAGarbageCollectionRan()
    {
        using var app = App(out _);
        var monitor = (PerformanceMonitorViewModel)app.Get<IPerformanceMonitorViewModel>();
        // The ring is filled directly, and the monitor reads it through the fake host below.
        var stats = new OblaRo.Graphics.Composition.FrameStatsRing();
        // Each pass records the collections over that pass alone, as the render loop takes them.
        int[] gen0 = [1, 0, 1, 1];
        for (var i = 0; i < gen0.Length; i++)
            stats.Add(new OblaRo.Graphics.Composition.FrameStats { StartTimestamp = i, Gc0 = gen0[i] });

        // The fake host answers only Stats, TargetFrameRate and Name, each from a lambda.
        monitor.SelectedHost = Integrations.SkiaIntegrationTests.Fake.Of<OblaRo.Graphics.Composition.IRenderLoopHost>(
            ("Stats", _ => stats), ("TargetFrameRate", _ => 60f), ("Name", _ => "Viewer"));

        // The flags follow gen0: a pass with a count above zero is marked, so 1, 0, 1, 1 becomes
        // true, false, true, true.
        Assert.Equal([true, false, true, true], monitor.Series!.Samples.Select(s => s.Flags.HasFlag(FrameSampleFlags.Gc01)));
    }
}
