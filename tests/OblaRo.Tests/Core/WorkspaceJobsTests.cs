using System.Reflection;
using System.Runtime.CompilerServices;
using System.Xml.Linq;
using Autofac;
using OblaRo.Commands;
using OblaRo.IO;
using OblaRo.Models;
using OblaRo.Services;
using OblaRo.ViewModels;

namespace OblaRo.Tests.Core;

/// <summary>Run alone: the jobs start an edition of their own, which other tests' editions replace.</summary>
[CollectionDefinition(nameof(WorkspaceJobs), DisableParallelization = true)]
public class WorkspaceJobs;

/// <summary>
/// The workspaces the main window opens: the start's user workspace, the workflow buttons' presets shipped in the
/// install folder's Workspaces/ (the Windows program's, 004_OblaRo/Workspaces), and a saved workspace opened again.
/// </summary>
[Collection(nameof(WorkspaceJobs))]
public class WorkspaceJobsTests
{
    /// <summary>The dock manager's side of the workspaces: a layout file is read and its panes taken, as the dock manager loads it.</summary>
    public sealed class ShellWorkspaces(Lazy<ICommandManager> commandManager, Lazy<IOblaRoContext> context)
        : WorkspaceManager(commandManager, context)
    {
        public readonly List<string> Loaded = [];
        public string Layout = string.Empty;

        public override Task<bool> TryLoadWorkspace(string path, CancellationToken token = default)
        {
            Layout = File.ReadAllText(path);
            Loaded.Add(path);
            Current = path;
            return Task.FromResult(true);
        }

        public override Task<bool> TrySaveWorkspace(string path, CancellationToken token = default)
        {
            File.WriteAllText(path, Layout);
            return Task.FromResult(true);
        }
    }

    public class WorkspaceNavigation : CoreApp.ShellNavigation
    {
        public IWorkspaceManager? Workspaces;

        protected override object? Invoke(MethodInfo? method, object?[]? args) =>
            method!.Name == "get_Workspaces" ? Workspaces : base.Invoke(method, args);
    }

    private static string InstallFolder([CallerFilePath] string source = "") =>
        Path.GetFullPath(Path.Combine(Path.GetDirectoryName(source)!, "../../../004_OblaRo"));

    /// <summary>The core started as the program starts it, the install folder the Windows program's, the user's folder a new one.</summary>
    private static async Task<(CoreApp App, ShellWorkspaces Workspaces)> Start()
    {
        Globals.Init(new AppJobsTests.ShellSku(), true);
        var navigation = (WorkspaceNavigation)DispatchProxy.Create(typeof(INavigationService), typeof(WorkspaceNavigation));
        var app = new CoreApp(shell =>
        {
            shell.RegisterInstance((INavigationService)navigation).ExternallyOwned();
            shell.RegisterType<ShellWorkspaces>().As<IWorkspaceManager>().SingleInstance();
            shell.RegisterType<AppJobsTests.UnsignedShell>().As<ISignatureValidator>();
        });
        navigation.Workspaces = app.Get<IWorkspaceManager>();
        var paths = (Paths)app.Get<IPaths>();
        paths.InstallFolder = InstallFolder();
        paths.UserStorageFolder = app.Folder;
        await app.Get<IOblaRoContext>().Startup();
        return (app, (ShellWorkspaces)navigation.Workspaces);
    }

    /// <summary>The content panes of a layout in the dock manager's form, by the ids its panes are rebuilt from.</summary>
    private static List<string> Panes(string layout) =>
        XElement.Parse(layout).Descendants("contentPane").Select(p => (string)p.Attribute("serializationId")!).ToList();

    [Fact]
    public async Task TheStartOpensTheDefaultWorkspaceThenTheUsersSavedOneWithTheSamePanes()
    {
        var (app, workspaces) = await Start();
        using var _ = app;
        var open = app.Get<IOpenUserWorkspaceCommand>();

        // The user's workspace file is gone: the default preset opens.
        app.Get<OblaRo.Settings.IAppSettings>().UserInterface.ActiveWorkspace = new Workspace("Gone.ocws");
        Assert.True((await open.Execute()).IsCompleted);
        var preset = Path.Combine(InstallFolder(), "Workspaces", "AnnotatePresent.ocws");
        Assert.Equal([preset], workspaces.Loaded);

        // Opening it saved it as the user's workspace, which the next start opens.
        var user = app.Get<IPaths>().UserWorkspace;
        Assert.Equal(user, app.Get<OblaRo.Settings.IAppSettings>().UserInterface.ActiveWorkspace?.Path);
        Assert.True((await open.Execute()).IsCompleted);
        Assert.Equal(user, workspaces.Loaded[^1]);
        Assert.Equal(Panes(File.ReadAllText(preset)), Panes(workspaces.Layout));

        // Saved under a name (later than the save command's repeat guard after the user workspace's), it is listed and opens again.
        await Task.Delay(250);
        var saved = Path.Combine(app.Get<IPaths>().UserWorkspaceFolder, "Trial.ocws");
        Assert.True((await app.Get<ISaveWorkspaceCommand>().Execute(saved)).IsCompleted);
        var custom = Assert.Single(workspaces.Custom);
        Assert.True((await app.Get<IOpenWorkspaceCommand>().Execute(custom)).IsCompleted);
        Assert.Equal(saved, workspaces.Loaded[^1]);
        Assert.Equal(Panes(File.ReadAllText(preset)), Panes(workspaces.Layout));
    }

    [Fact]
    public async Task EachWorkflowButtonLoadsItsShippedLayoutOfRegisteredPanes()
    {
        var (app, workspaces) = await Start();
        using var _ = app;
        var workflows = (WorkflowsViewModel)app.Get<IWorkflowsViewModel>();
        var viewModels = typeof(IViewModel).Assembly.GetExportedTypes().Where(t => t.FullName!.Contains(".ViewModels.")).ToList();

        foreach (var preset in Enum.GetValues<WorkspacePresetKind>().Skip(1))
        {
            await workflows.OpenPreset(preset);
            Assert.Equal(Path.Combine(InstallFolder(), "Workspaces"), Path.GetDirectoryName(workspaces.Loaded[^1]));
            Assert.True((bool)typeof(WorkflowsViewModel).GetProperty($"Is{preset}WorkspaceActive")!.GetValue(workflows)!);

            // The dock manager's layout: split panes at the top, then tab groups and content panes only.
            var layout = XElement.Parse(workspaces.Layout);
            Assert.Equal("xamDockManagerLayout", layout.Name.LocalName);
            Assert.All(layout.Elements(), e => Assert.Equal("splitPane", e.Name.LocalName));
            Assert.All(layout.Descendants(), e => Assert.Contains(e.Name.LocalName, new[] { "splitPane", "tabGroup", "contentPane" }));
            Assert.All(layout.Elements(), e => Assert.Contains((string?)e.Attribute("location"),
                new[] { "DockedLeft", "DockedTop", "DockedRight", "DockedBottom", "DockableFloating", "FloatingOnly" }));

            // Each pane's view model is found from its id as the panes are rebuilt (its interface first) and is registered.
            Assert.NotEmpty(Panes(workspaces.Layout));
            foreach (var id in Panes(workspaces.Layout))
            {
                var parts = id.Split('.');
                var name = string.Join(".", parts[..^1]) + ".I" + parts[^1];
                var type = viewModels.SingleOrDefault(t => t.IsInterface && t.FullName!.EndsWith(name));
                Assert.True(type is not null && typeof(IDockableViewModel).IsAssignableFrom(type) && app.Container.IsRegistered(type), id);
            }
        }
    }
}
