using System.Reflection;
using Autofac;
using Microsoft.Data.Sqlite;
using OblaRo.Collections;
using OblaRo.Commands;
using OblaRo.Data;
using OblaRo.IO;
using OblaRo.Logging;
using OblaRo.Media;
using OblaRo.Printing;
using OblaRo.Services;
using OblaRo.Settings;
using OblaRo.Threading;
using OblaRo.Examples.McpHost;

namespace OblaRo.Tests.Core;

/// <summary>
/// The core as the program composes it, with the platform services a shell gives (files, settings, commands'
/// hotkeys, path comparison; the rest absent), and a temporary folder for cases; shared by the job tests.
/// </summary>
public sealed class CoreApp : IDisposable
{
    /// <summary>A platform service that the program's start calls and no job reads: every call does nothing.</summary>
    public class Quiet : DispatchProxy
    {
        protected override object? Invoke(MethodInfo? method, object?[]? args) => method!.ReturnType == typeof(Task) ? Task.CompletedTask
            : method.ReturnType.IsValueType && method.ReturnType != typeof(void) ? Activator.CreateInstance(method.ReturnType) : null;
    }

    /// <summary>
    /// The shell's navigation as far as the jobs need it: a dialog is answered by <see cref="Answer"/> (the user's
    /// choice), if it gives one; a view closed is closed; the main window is shown with no view, its workspaces quiet; anything else as <see cref="ConsoleShell.Absent"/>.
    /// </summary>
    public class ShellNavigation : ConsoleShell.Absent
    {
        public Func<object, object?>? Answer;

        protected override object? Invoke(MethodInfo? method, object?[]? args) =>
            method!.Name == "Show" && method.IsGenericMethod && Answer?.Invoke(args![0]) is { } answer
                ? typeof(Task).GetMethod(nameof(Task.FromResult))!.MakeGenericMethod(method.ReturnType.GetGenericArguments()[0]).Invoke(null, [answer])
                : method.Name == "SetViewSynchronizationEnabled" ? null
                : method.Name == "UpdateBindings" ? Task.FromResult(true)
                : method.Name == "Close" ? Task.FromResult(true)
                : method.Name == "get_Workspaces" ? DispatchProxy.Create(method.ReturnType, typeof(Quiet))
                : method.Name == "Show" && args![0] is OblaRo.ViewModels.IWindowViewModel ? Task.CompletedTask
                : base.Invoke(method, args);
    }

    /// <summary>The shell's main thread: work sent to it runs inline on the caller's thread.</summary>
    public sealed class ShellMainThread : IMainThreadDispatcher
    {
        public void Invoke(Action action, CancellationToken token = default) => action();
        public T Invoke<T>(Func<T> func, CancellationToken token = default) => func();
        public Task InvokeAsync(Action action, CancellationToken token = default) { action(); return Task.CompletedTask; }
        public Task InvokeAsync(Func<Task> asyncAction, CancellationToken token = default) => asyncAction();
        public Task<T> InvokeAsync<T>(Func<T> func, CancellationToken token = default) => Task.FromResult(func());
        public Task<T> InvokeAsync<T>(Func<Task<T>> asyncFunc, CancellationToken token = default) => asyncFunc();
        public bool IsSynchronized => true;
    }

    /// <summary>The shell's media bar search; with no media bar view here it finds nothing.</summary>
    public sealed class ShellSearchMediaBar(ICommandContext context) : SearchMediaBarCommandBase(context)
    {
        protected override Task<CommandResult> ExecuteOverride(string parameter, IExecutionStatus progress) => Task.FromResult(CommandResult.Cancelled);
    }

    public readonly string Folder = Directory.CreateTempSubdirectory("oblaro-jobs-").FullName;
    public readonly IContainer Container;
    public readonly ShellNavigation Navigation = (ShellNavigation)DispatchProxy.Create(typeof(INavigationService), typeof(ShellNavigation));

    /// <param name="shell">What a job's test adds to the shell's part: a platform service, an integration.</param>
    public CoreApp(Action<ContainerBuilder>? shell = null)
    {
        var builder = new ContainerBuilder();
        // The core and the program's other service assemblies that this test project loads.
        builder.Register(new[] { typeof(ServiceRegistration), typeof(SkiaImageToolkit), typeof(PdfiumPdfRasterizer), typeof(PdfPigTextExtractor),
            typeof(TextSharpPdfDocument) }.Select(t => t.Assembly).ToArray().AsReadOnlyArray());
        // The shell's part as the README's example gives it, with the navigation, main thread and services a job's
        // test answers or quiets in place of the console's.
        ConsoleShell.Register(builder);
        builder.RegisterType<CaseDatabaseTests.ShellAppSettings>().As<IAppSettings>().SingleInstance();
        builder.RegisterInstance((INavigationService)Navigation).ExternallyOwned();
        builder.RegisterType<ShellMainThread>().As<IMainThreadDispatcher>().SingleInstance();
        builder.RegisterType<ShellSearchMediaBar>().As<ISearchMediaBarCommand>();
        foreach (var quiet in new[] { typeof(IKeyHookService), typeof(ILogger), typeof(ISystemInfo), typeof(IAppDiagnostics) })
            builder.RegisterInstance(DispatchProxy.Create(quiet, typeof(Quiet))).As(quiet).ExternallyOwned();
        foreach (var absent in new[] { typeof(OblaRo.Themes.IThemeManager), typeof(IPowerPointImageDeckWriter), typeof(IMdbWriter) })
            builder.RegisterInstance(DispatchProxy.Create(absent, typeof(ConsoleShell.Absent))).As(absent).ExternallyOwned();
        shell?.Invoke(builder);
        Container = builder.Build();
        // The user's settings and recent cases go to this app's folder, not the user's own.
        ((Paths)Get<IPaths>()).UserStorageFolder = Folder;
    }

    public T Get<T>() where T : notnull => Container.Resolve<T>();

    /// <summary>The steps NewCaseCommand takes behind its licence gate, then the case opened as OpenCaseCommand opens it.</summary>
    public async Task<ICaseContext> OpenNewCase(string name)
    {
        var data = Get<IDataContext>();
        var template = Path.Combine(Folder, "template.sqlite");
        CaseDatabaseSchema.EnsureCaseTemplate(template);
        var caseFolder = Path.Combine(Folder, name);
        var caseFile = Path.Combine(caseFolder, Path.ChangeExtension(Properties.Resources.Database_FilenameWithoutExtension, ".sqlite"));
        Directory.CreateDirectory(caseFolder);
        File.Copy(template, caseFile);
        data.GetCaseDatabase(caseFile, data.AppSettings.Database.Clone(true)).Initialize(data);

        var cases = Get<ICaseProvider>();
        Assert.True(await cases.OpenCase(caseFolder, ExecutionStatus.None));
        Assert.True(cases.TryHold(out var held));
        return held;
    }

    public void Dispose()
    {
        Get<ICaseProvider>().CloseCase().Wait();
        Container.Dispose();
        SqliteConnection.ClearAllPools();
        Directory.Delete(Folder, true);
    }
}
