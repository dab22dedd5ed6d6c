using Autofac;
using OblaRo.Commands;
using OblaRo.Licensing;
using OblaRo.Services;
using OblaRo.Settings;

namespace OblaRo.Tests.Core;

/// <summary>The application jobs that need no open case: the licence gate and preferences.</summary>
public class AppJobsTests
{
    /// <summary>The product the program starts as, with its licence providers, presenting without the composition (the program's SkuInfo holds it).</summary>
    internal sealed class ShellSku : ISkuInfo
    {
        public void SetSkuDefaults(IAppSettings appSettings) { }
        public Settings.Sku Sku { get; } = new("Test", 0);
        public IReadOnlyList<Feature> Features { get; } = [Feature.Licensing_Provider_SoloOnline, Feature.Licensing_Provider_SoloOffline];
        public IReadOnlyList<Feature> UserGrantableFeatures => [];
        public string DefaultThemeId => "";
        public string AppName => "OblaRo";
        public string AppDescription => "";
    }

    /// <summary>The installation check of a shell whose builds are unsigned, as the macOS shell's: no file is refused.</summary>
    internal sealed class UnsignedShell : ISignatureValidator
    {
        public bool Validate(params string[] paths) => true;
    }

    [Fact]
    public async Task WithTheRefusingLicenceServerACommandThatNeedsALicenceDoesNotRunAndSaysWhy()
    {
        Globals.Init(new ShellSku(), true);
        using var app = new CoreApp(shell => shell.RegisterType<UnsignedShell>().As<ISignatureValidator>());
        var context = app.Get<IOblaRoContext>();
        var newCase = app.Get<INewCaseCommand>();

        // The program's own start, which validates the licence before it lets commands run.
        await context.Startup();

        Assert.False(context.IsBusy);
        Assert.True(app.Get<ICommands>().ManageLicenses.CanExecute());
        Assert.False(context.LicenseStatus.IsActive());
        Assert.Equal(app.Get<ILicenseService>().Status.GetMessage(), context.LicenseStatus.GetMessage());
        Assert.NotEmpty(context.LicenseStatus.GetMessage());
        Assert.False(newCase.CanExecute(new NewCaseCommandParameter("Blocked", app.Folder)));
        Assert.True((await newCase.Execute(new NewCaseCommandParameter("Blocked", app.Folder))).IsCancelled);
        Assert.False(Directory.Exists(Path.Combine(app.Folder, "Blocked")));
    }

    [Fact]
    public async Task PreferencesSavedAreLoadedBack()
    {
        using var app = new CoreApp();
        var file = Path.Combine(app.Folder, "settings.xml");
        var settings = app.Get<IAppSettings>();
        settings.General.RecentCasePaths.Insert(0, "/cases/Smith v Jones");

        await settings.Save(file);
        await settings.LoadDefaults();
        Assert.Empty(settings.General.RecentCasePaths);
        await settings.Load(file);

        Assert.Equal(["/cases/Smith v Jones"], settings.General.RecentCasePaths);
    }
}
