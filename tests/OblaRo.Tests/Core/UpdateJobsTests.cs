using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using Autofac;
using OblaRo.Collections;
using OblaRo.Commands;
using OblaRo.IO;
using OblaRo.Models;
using OblaRo.Services;
using OblaRo.Settings;
using OblaRo.ViewModels;
using OblaRo.Web;

namespace OblaRo.Tests.Core;

/// <summary>Run alone: the jobs start the program's edition with the Updates.Online feature, which other tests' editions reset.</summary>
[CollectionDefinition(nameof(UpdateJobs), DisableParallelization = true)]
public class UpdateJobs;

/// <summary>
/// Checking for updates and downloading one, as the Help menu's command does, from the updates address served on
/// this machine by a listener that has the release track's descriptor, written by the core's serializer, and no installer.
/// </summary>
[Collection(nameof(UpdateJobs))]
public class UpdateJobsTests
{
    /// <summary>The shell's navigation with its message dialogs (the retry prompt), answered as the other dialogs.</summary>
    public class MessageNavigation : CoreApp.ShellNavigation
    {
        public Func<IMessageBoxViewModel>? Messages;

        protected override object? Invoke(MethodInfo? method, object?[]? args) => method!.Name == nameof(INavigationService.CreateMessageDialog)
            ? Configure(Messages!(), (IMessageBoxConfig)args![0]!) : base.Invoke(method, args);

        static IMessageBoxViewModel Configure(IMessageBoxViewModel dialog, IMessageBoxConfig config) { dialog.Configure(config); return dialog; }
    }

    [Fact]
    public async Task ACheckOffersTheNewerReleaseOfTheDescriptor()
    {
        await using var updates = await Updates.Start();
        IReadOnlyList<AppUpdate>? offered = null;
        updates.Navigation.Answer = dialog => dialog is IAppUpdateViewModel vm ? (offered = vm.AppUpdates, DialogResult.Cancel).Item2 : null;

        var result = await updates.App.Get<ICheckForUpdatesCommand>().Execute(new CheckForUpdatesCommandParameter { NotifyIfNoUpdates = true });

        Assert.True(result.IsCancelled);
        var update = Assert.Single(offered!);
        Assert.Equal(updates.Newer, update.Version);
        Assert.True(update.IsUpgrade && update.IsLatest);
    }

    [Fact]
    public async Task AFailedDownloadAsksToRetry()
    {
        await using var updates = await Updates.Start();
        var prompts = 0;
        updates.Navigation.Answer = dialog => dialog switch
        {
            IAppUpdateViewModel => DialogResult.Yes,
            IMessageBoxViewModel => ++prompts == 1 ? DialogResult.Yes : DialogResult.No,
            _ => null,
        };

        var result = await updates.App.Get<ICheckForUpdatesCommand>().Execute(new CheckForUpdatesCommandParameter());

        Assert.True(result.IsCancelled);
        Assert.Equal(2, prompts);
        Assert.Equal(2, updates.Asked.Count(path => path == "/updates/setup/OblaRo-Setup.exe"));
    }

    /// <summary>The core with the program's edition and Updates.Online, its updates address on a local listener.</summary>
    sealed class Updates : IAsyncDisposable
    {
        public readonly MessageNavigation Navigation = (MessageNavigation)DispatchProxy.Create(typeof(INavigationService), typeof(MessageNavigation));
        public readonly List<string> Asked = [];
        public CoreApp App = null!;
        public string Newer = "";
        readonly HttpListener _listener = new();
        string _descriptor = "";

        public static async Task<Updates> Start()
        {
            Globals.Init(new OblaRo.Sku.SkuInfo(), true);
            var updates = new Updates();
            updates.App = new CoreApp(shell =>
            {
                shell.RegisterInstance((INavigationService)updates.Navigation).ExternallyOwned();
                shell.RegisterType<AppJobsTests.UnsignedShell>().As<ISignatureValidator>();
            });
            updates.Navigation.Messages = updates.App.Get<Func<IMessageBoxViewModel>>();
            ((Paths)updates.App.Get<IPaths>()).UserStorageFolder = updates.App.Folder;
            // The program's start, after which its commands run.
            await updates.App.Get<IOblaRoContext>().Startup();
            // The feature flag set in Preferences, General.
            updates.App.Get<IAppSettings>().General.FeatureFlags = new[] { "Updates.Online" }.AsReadOnlyArray();
            var version = updates.App.Get<IOblaRoContext>().Version;
            updates.Newer = new Version(version.Major + 1, 0, 0).ToString();
            updates._descriptor = new JsonSerializer().Serialize(new AppUpdates { Releases =
            {
                new AppUpdate { Version = updates.Newer, Platform = Globals.Platform.Runtime.GetName(true), Filename = "OblaRo-Setup.exe" },
                new AppUpdate { Version = updates.Newer, Platform = "other-os", Filename = "OblaRo-Setup.pkg" },
            } });

            var port = new TcpListener(IPAddress.Loopback, 0);
            port.Start();
            WebServiceAddress.ServicesBaseUrl = $"http://localhost:{((IPEndPoint)port.LocalEndpoint).Port}";
            port.Stop();
            updates._listener.Prefixes.Add(WebServiceAddress.ServicesBaseUrl + "/");
            updates._listener.Start();
            _ = updates.Serve();
            return updates;
        }

        async Task Serve()
        {
            while (_listener.IsListening && await _listener.GetContextAsync() is { } context)
            {
                Asked.Add(context.Request.Url!.AbsolutePath);
                var found = context.Request.Url.AbsolutePath == "/updates/stable.json";
                context.Response.StatusCode = found ? 200 : 404;
                if (found)
                    await context.Response.OutputStream.WriteAsync(Encoding.UTF8.GetBytes(_descriptor));
                context.Response.Close();
            }
        }

        public ValueTask DisposeAsync()
        {
            _listener.Close();
            App.Dispose();
            // The edition presents through the composition; the other collections' viewers keep the drawing path.
            Globals.Init(new AppJobsTests.ShellSku(), true);
            return ValueTask.CompletedTask;
        }
    }
}
