/*
 * Drives the Backups and Optimize tabs of Database Tools through their view models, against a real
 * case opened by the core app. Each test opens a fresh Tab, which builds the app with a scripted
 * navigation proxy that answers dialogs. It then opens and holds a new case, and resolves the
 * tab's view model. The view lifecycle calls in Show must run before the backup list is read.
 * Dispose releases the held case before the app.
 */
using System.Reflection;
using Autofac;
using OblaRo.Collections;
using OblaRo.Data;
using OblaRo.Models;
using OblaRo.Services;
using OblaRo.Threading;
using OblaRo.ViewModels;
using OblaRo.ViewModels.Diagnostics;
using OblaRo.ViewModels.Presentation;

namespace OblaRo.Tests.Core;

/// <summary>Database Tools' Backups tab, through the view model its buttons call, on the user's own case.</summary>
public sealed class DatabaseBackupJobsTests
{
    [Fact]
    public async Task ABackupIsMadeCheckedRestoredAndDeleted()
    {
        using var tab = await Tab.Open();
        await tab.AddNotebook("Exhibits for trial");
        // Every dialog is answered Yes, which confirms the restore and the delete below.
        tab.Navigation.Answer = _ => DialogResult.Yes;
        tab.Show();

        // The backup is taken while only the first notebook exists; the second notebook is added
        // afterwards, so a successful restore must drop it.
        await tab.Backups.CreateBackup();
        await tab.AddNotebook("Drafts");
        await tab.Backups.CheckBackups();
        Assert.Equal("Found 1 healthy backup for the current case database.", tab.Backups.Status);
        tab.Backups.SelectedBackup = Assert.Single(tab.Backups.Backups);
        await tab.Backups.RestoreSelectedBackup();

        Assert.Equal("Backup restored successfully.", tab.Backups.Status);
        // The restore reloads the case through Reload Case, which opens it behind the licence gate, as here.
        var cases = tab.App.Get<ICaseProvider>();
        // The case is reopened and held again to read the restored data.
        Assert.True(await cases.OpenCase(tab.Held.CasePaths.CaseFolder, ExecutionStatus.None));
        Assert.True(cases.TryHold(out var reloaded));
        using (reloaded)
            Assert.Equal(["Exhibits for trial"], (await reloaded.Repository.Read(r => r.Select<Notebook>())).Select(n => n.Name));
        // After the restore the only listed backup is the copy of the replaced database, named
        // with the _previous suffix.
        var previous = tab.Backups.SelectedBackup = Assert.Single(tab.Backups.Backups);
        Assert.EndsWith("_previous.sqlite", previous.Path);
        await tab.Backups.DeleteSelectedBackup();
        Assert.Empty(tab.Backups.Backups);
        Assert.False(File.Exists(previous.Path));
    }

    [Fact]
    public async Task ABackupThatIsNoDatabaseIsNotRestoredAndTheStatusSaysSo()
    {
        using var tab = await Tab.Open();
        var notes = Path.Combine(tab.Held.CasePaths.CaseFolder, "notes.sqlite");
        // A text file with a .sqlite name is listed as a backup but can't be restored.
        File.WriteAllText(notes, "These are my notes, not a case database.");
        string? told = null;
        // Records the message box's title and answers Yes; any other dialog gets null.
        tab.Navigation.Answer = dialog => dialog is IMessageBoxViewModel box ? (told = box.Title, DialogResult.Yes).Item2 : null;
        tab.Show();

        tab.Backups.SelectedBackup = Assert.Single(tab.Backups.Backups);
        await tab.Backups.RestoreSelectedBackup();

        Assert.Equal("Unable to Restore", told);
        Assert.StartsWith("The backup \"notes.sqlite\" can't be restored", tab.Backups.Status);
        // The rejected backup file is left in place.
        Assert.True(File.Exists(notes));
    }

    [Fact]
    public async Task AnOptimizeWhoseActivityExportFailsKeepsTheActivityItWouldPurge()
    {
        using var tab = await Tab.Open();
        // An activity row dated 30 days back, so a purge of the activity log would remove it.
        await tab.Held.Repository.Write(w => w.Insert(new CaseActivity(tab.App.Get<IDataContext>())
            { ActivityOn = DateTime.UtcNow.AddDays(-30), ActivityCode = CaseActivityType.Logging }.AsReadOnlyArrayOf<IRecord>()));
        // Export then Purge, to a folder that is a file.
        var notes = Path.Combine(tab.Held.CasePaths.CaseFolder, "notes.txt");
        File.WriteAllText(notes, "These are my notes.");
        // The save picker returns a path under an existing file, so the export can't create it.
        tab.Navigation.Picks = _ => Path.Combine(notes, "activity.csv");
        tab.Navigation.Answer = _ => DialogResult.Yes;
        // The Optimize tab goes through the same view lifecycle calls as Show before it is used.
        var optimize = (DatabaseOptimizeViewModel)tab.App.Get<IDatabaseToolsViewModel>().OptimizeModel;
        optimize.ViewAttached(new object());
        optimize.ViewAppearing();
        optimize.ViewAppeared();
        optimize.PurgeCaseActivityLog = true;

        await optimize.OptimizeDatabase();

        // The failed export stops the purge, so the row is still there.
        Assert.Single(await tab.Held.Repository.Read(r => r.Select<CaseActivity>()));
    }

    /// <summary>A case opened in the core, and its Database Tools' Backups tab as the Tools menu shows it.</summary>
    sealed class Tab : IDisposable
    {
        /// <summary>
        /// A proxy over INavigationService whose Answer and Picks callbacks stand in for the user.
        /// </summary>
        public readonly ViewActionJobsTests.UserNavigation Navigation = (ViewActionJobsTests.UserNavigation)DispatchProxy.Create(typeof(INavigationService), typeof(ViewActionJobsTests.UserNavigation));
        public CoreApp App = null!;
        public ICaseContext Held = null!;
        public DatabaseBackupViewModel Backups = null!;

        public static async Task<Tab> Open()
        {
            var tab = new Tab();
            // Registered as externally owned, so disposing the container does not dispose the
            // proxy.
            tab.App = new CoreApp(shell => shell.RegisterInstance((INavigationService)tab.Navigation).ExternallyOwned());
            // Gives the proxy the app's message box factory to build the boxes it answers.
            tab.Navigation.Messages = tab.App.Get<Func<IMessageBoxViewModel>>();
            tab.Held = await tab.App.OpenNewCase("Smith v Jones");
            tab.Backups = (DatabaseBackupViewModel)tab.App.Get<IDatabaseToolsViewModel>().BackupModel;
            return tab;
        }

        /// <summary>The tab shown, as the view binder shows its view model.</summary>
        public void Show()
        {
            Backups.ViewAttached(new object());
            Backups.ViewAppearing();
            Backups.ViewAppeared();
        }

        public Task AddNotebook(string name) =>
            Held.Repository.Write(w => w.Insert(new Notebook(App.Get<IDataContext>()) { Name = name }.AsReadOnlyArrayOf<IRecord>()));

        /// <summary>
        /// The held case is released before the app whose services it uses.
        /// </summary>
        public void Dispose()
        {
            Held.Dispose();
            App.Dispose();
        }
    }
}
