/*
 * Checks the presentation outputs with the Windows edition's app. The tests cover opening a
 * floating display, and the output heights of the display and viewer hosts under the maximum
 * vertical resolution preference. They also add a glTF model as media. Each test restores Globals
 * to the shell edition in finally, since the app set up by WindowsApp or Init changes it. Until
 * polls a condition, and Shown raises the view lifecycle calls that make a model count as visible.
 */
using System.Reflection;
using Autofac;
using OblaRo.Collections;
using OblaRo.Commands;
using OblaRo.Commands.Presentation;
using OblaRo.Data;
using OblaRo.Devices;
using OblaRo.Models;
using OblaRo.Services;
using OblaRo.Settings;
using OblaRo.Spatial;
using OblaRo.Threading;
using OblaRo.ViewModels.Diagnostics;
using OblaRo.ViewModels.Presentation;

namespace OblaRo.Tests.Core;

/// <summary>
/// The presentation outputs and what they render with the Windows program's edition (see <see cref="ViewerCompositionJobsTests"/>):
/// Open Floating Display, the hosts' output heights under Preferences > Advanced, and Add Media of a 3D model.
/// </summary>
[Collection(nameof(RecordLoading))]
public sealed class DisplayOutputJobsTests
{
    /// <summary>
    /// Exposes the protected ExecuteOverride so the command runs without the menu.
    /// </summary>
    sealed class OpenFloating(ICommandContext c) : OpenFloatingDisplayCommand(c)
    {
        public Task<CommandResult> Run() => ExecuteOverride(new ExecutionStatus());
    }

    /// <summary>The computer's displays as the system reports them: one 1920x1080 projector beside the main screen.</summary>
    public class Projector : CoreApp.Quiet
    {
        /// <summary>
        /// The display sits beside the main screen, as the summary describes, and is 1080 pixels
        /// high.
        /// </summary>
        readonly ObservableList<IDisplay> _displays = [new Display { Name = "Projector", PixelBounds = new ExtentI(1920, 0, 1920, 1080) }];

        /// <summary>
        /// Only the Displays getter is answered here; every other ISystemInfo call goes to the base
        /// proxy.
        /// </summary>
        protected override object? Invoke(MethodInfo? method, object?[]? args) => method!.Name == "get_Displays" ? _displays : base.Invoke(method, args);
    }

    static async Task Until(Func<bool> condition)
    {
        // Polls every 20 ms, up to 500 times, about 10 seconds, then asserts once more so a
        // timeout fails.
        for (var attempt = 0; attempt < 500 && !condition(); attempt++)
            await Task.Delay(20);
        Assert.True(condition());
    }

    /// <summary>The window of an output or the viewer shown on screen, as its view reports it.</summary>
    static void Shown(PresentationViewModelBase model)
    {
        model.ViewAttached(new object());
        model.ViewAppearing();
        model.ViewAppeared();
        // IsVisible is set last, after the lifecycle calls a shown view makes.
        model.IsVisible = true;
    }

    [Fact]
    public async Task OpenFloatingDisplayAddsOneFloatingDisplayNamedOnce()
    {
        var (app, held) = await ViewerCompositionJobsTests.WindowsApp();
        try
        {
            var context = app.Get<IPresentationContext>();
            Assert.True((await new OpenFloating(app.Get<ICommandContext>()).Run()).IsCompleted);

            var floating = Assert.IsType<FloatingPresentationDisplayViewModel>(Assert.Single(context.Displays));
            // The display's name embeds its Id and is given to its target display as well.
            Assert.Equal($"Floating Display #{floating.Id}: Presentation", floating.DisplayName);
            Assert.Equal(floating.DisplayName, floating.TargetDisplay!.Name);
            Assert.True(floating.IsSelected);
        }
        finally
        {
            // Cleanup runs even when an assert fails, ending with the shell edition restored.
            held.Dispose();
            app.Dispose();
            Globals.Init(new AppJobsTests.ShellSku(), true);
        }
    }

    [Fact]
    public async Task WithTheMaximumVerticalResolutionAt720TheDisplaysHostRenders720LinesAndTheViewersFollowsItsSize()
    {
        var (app, held) = await ViewerCompositionJobsTests.WindowsApp(shell =>
            shell.RegisterInstance(DispatchProxy.Create<ISystemInfo, Projector>()).As<ISystemInfo>().ExternallyOwned());
        try
        {
            await app.Get<IOblaRoContext>().Startup();
            var context = app.Get<IPresentationContext>();
            // The main window shows the viewer at 800x450; the presentation starts on the projector, whose window opens.
            var viewer = (PresentationViewModelBase)context.Viewer;
            Shown(viewer);
            viewer.AvailableSize = new Size(800, 450);
            await context.StartPresenting();
            var display = (PresentationViewModelBase)Assert.Single(context.Displays);
            Shown(display);
            // Before the preference is set, the presentation host renders the projector's 1080
            // lines and the viewer host renders 720 lines at 800x450.
            await Until(() => context.PresentationHost.OutputHeight == 1080 && context.ViewerHost.OutputHeight == 720);

            // Preferences > Advanced: the maximum vertical resolution, saved with OK.
            var preferences = await DialogActionJobsTests.ShowPreferences(app);
            ((ViewModels.Preferences.PresentationPreferencesViewModel)preferences.PresentationModel).PresentationMaxVerticalResolution = 720;
            // OK saves the preferences, and the presentation host then drops to 720 lines.
            Assert.True(await preferences.TryClose(DialogResult.Yes));
            await Until(() => context.PresentationHost.OutputHeight == 720);
            // The viewer made smaller renders fewer lines, down to the minimum.
            viewer.AvailableSize = new Size(320, 180);
            // The smaller viewer drops to 360 lines while the presentation host stays at 720.
            await Until(() => context.ViewerHost.OutputHeight == 360);
            Assert.Equal(720, context.PresentationHost.OutputHeight);
        }
        finally
        {
            // Presenting is stopped before the case and app are disposed.
            await app.Get<IPresentationContext>().StopPresenting();
            held.Dispose();
            app.Dispose();
            Globals.Init(new AppJobsTests.ShellSku(), true);
        }
    }

    /// <summary>A glTF file of one triangle, its buffer in a data: URI.</summary>
    static string Triangle(string folder)
    {
        // Three vertices of three floats each: 9 floats of 4 bytes give the 36 bytes that
        // byteLength states.
        var buffer = Convert.ToBase64String(new float[] { 0, 0, 0, 1, 0, 0, 0, 1, 0 }.SelectMany(BitConverter.GetBytes).ToArray());
        var path = Path.Combine(Directory.CreateDirectory(Path.Combine(folder, "models")).FullName, "Triangle.gltf");
        // A raw string with three dollar signs keeps the JSON's braces literal, while the
        // triple-braced buffer is interpolated.
        File.WriteAllText(path, $$$"""
            {"asset":{"version":"2.0"},"scene":0,"scenes":[{"nodes":[0]}],"nodes":[{"mesh":0}],
             "meshes":[{"primitives":[{"attributes":{"POSITION":0}}]}],
             "buffers":[{"byteLength":36,"uri":"data:application/octet-stream;base64,{{{buffer}}}"}],
             "bufferViews":[{"buffer":0,"byteLength":36}],
             "accessors":[{"bufferView":0,"componentType":5126,"count":3,"type":"VEC3","min":[0,0,0],"max":[1,1,0]}]}
            """);
        return path;
    }

    [Fact]
    public async Task WithModelsOnAddMediaOfAGltfFileAddsAModel()
    {
        // A plain edition, so the Models feature is decided by the flag set below.
        Globals.Init(new OblaRo.Sku.SkuInfo(), true);
        // UnsignedShell is registered as the signature validator for this app.
        var app = await RecordLoadingTests.MediaApp(shell => shell.RegisterType<AppJobsTests.UnsignedShell>().As<ISignatureValidator>());
        try
        {
            using var held = await app.OpenNewCase("Smith v Jones");
            await app.Get<IOblaRoContext>().Startup();
            var model = Triangle(app.Folder);
            // Preferences, General: the feature flag that switches Models on.
            app.Get<IAppSettings>().General.FeatureFlags = new[] { "Models" }.AsReadOnlyArray();
            Assert.True(Globals.HasFeature_Models);
            var result = await RecordLoadingTests.AddMediaToNotebooks(app, held, Path.GetDirectoryName(model)!);

            Assert.True(result.IsCompleted, result.HandledException?.ToString());
            // The only media added is a Model whose Id is the file name without extension, holding
            // one child.
            var added = Assert.IsType<Model>(Assert.Single(await held.Repository.Read(r => r.Select<IL1Media>())));
            Assert.Equal("Triangle", added.Id);
            Assert.Equal(1, added.ChildCount);
            // The glTF file is copied into the case folder exactly once.
            Assert.Single(Directory.GetFiles(held.CasePaths.CaseFolder, "Triangle.gltf", SearchOption.AllDirectories));
        }
        finally
        {
            // The app is disposed by hand here, so the edition is restored after it even when an
            // assert fails.
            app.Dispose();
            Globals.Init(new AppJobsTests.ShellSku(), true);
        }
    }
}
