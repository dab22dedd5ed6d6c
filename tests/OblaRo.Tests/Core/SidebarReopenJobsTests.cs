/*
 * Checks that a designations sidebar opened from the View menu lists the case's lists again after
 * the case is closed and reopened. SidebarNavigation is built by DispatchProxy as the
 * INavigationService, so every navigation call goes through Invoke. There it intercepts Show for
 * media sidebars, runs the view lifecycle and keeps the sidebar in Shown. The test saves one list,
 * disposes the held case and runs the menu command, then waits for one tree item. It then closes
 * the case, reopens it from its folder, and waits for the same sidebar to show DL1.
 */
using System.Reflection;
using Autofac;
using OblaRo.Commands;
using OblaRo.Data;
using OblaRo.IO;
using OblaRo.Models;
using OblaRo.Services;
using OblaRo.Settings;
using OblaRo.Threading;
using OblaRo.ViewModels;
using OblaRo.ViewModels.MediaTrees;

namespace OblaRo.Tests.Core;

/// <summary>A media sidebar open in the media bar while its case is opened again.</summary>
[Collection(nameof(MediaTreeMenuJobs))]
public sealed class SidebarReopenJobsTests
{
    /// <summary>The shell's navigation that shows a sidebar as its view host does: attached, then appeared.</summary>
    public class SidebarNavigation : PluginSamplesTests.SelectingNavigation
    {
        public IMediaSidebarViewModel? Shown;

        protected override object? Invoke(MethodInfo? method, object?[]? args)
        {
            // Any call other than Show with a media sidebar goes to the base navigation.
            if (method!.Name != "Show" || args![0] is not IMediaSidebarViewModel sidebar)
                return base.Invoke(method, args);
            (Shown = sidebar).ViewAttached(new object());
            sidebar.ViewAppearing();
            sidebar.ViewAppeared();
            return Task.CompletedTask;
        }
    }

    /// <summary>The command the View menu's "Designation Lists in a New Tab" binds, behind its licence gate.</summary>
    private sealed class BehindLicenceGate(Func<MediaTreeSettings, IDesignationsSidebarViewModel> factory, ICommandContext context)
        : ShowDesignationsSidebarViewCommand(factory, context)
    {
        public Task<CommandResult> Run(IShowMediaSidebarViewCommandParameter p) => ExecuteOverride(p, new ExecutionStatus());
    }

    [Fact]
    public async Task TheDesignationsSidebarOpenFromTheViewMenuListsTheCaseListsOnceTheCaseIsOpenedAgain()
    {
        // DispatchProxy.Create returns an instance of a type derived from SidebarNavigation that
        // implements INavigationService, so this cast succeeds and exposes Shown.
        var navigation = (SidebarNavigation)DispatchProxy.Create(typeof(INavigationService), typeof(SidebarNavigation));
        using var app = new CoreApp(b =>
        {
            // ExternallyOwned keeps the container from disposing the proxy with the app.
            b.RegisterInstance((INavigationService)navigation).ExternallyOwned();
            b.Register<IFilesystemItem>((_, _) => throw new NotSupportedException());
        });
        var held = await app.OpenNewCase("Smith v Jones");
        var list = held.Repository.CreateRecord<DesignationScript>();
        (list.Id, list.Name) = ("DL1", "Doe designations");
        await held.Repository.Write(w => w.Save(list));
        // The case folder is kept so the case can be reopened after the held context is disposed.
        var folder = held.CasePaths.CaseFolder;
        held.Dispose();

        // View > Designation Lists in a New Tab.
        var menu = (MenuViewModel)app.Get<IMenuViewModel>();
        var command = new BehindLicenceGate(app.Get<Func<MediaTreeSettings, IDesignationsSidebarViewModel>>(), app.Get<ICommandContext>());
        Assert.True((await command.Run(menu.ShowMediaSidebarCommandParameter)).IsCompleted);
        var sidebar = navigation.Shown!;
        // The sidebar must first show the saved list, so the reopen check below starts from a
        // loaded tree.
        await ViewActionJobsTests.Until(() => sidebar.TreeItems.ReadOnly.Count == 1);

        var cases = app.Get<ICaseProvider>();
        await cases.CloseCase();
        Assert.True(await cases.OpenCase(folder, ExecutionStatus.None));
        // After the reopen, the single item must be a record item for the list DL1.
        await ViewActionJobsTests.Until(() => sidebar.TreeItems.ReadOnly.SingleOrDefault() is ITreeRecordViewModel { Item: DesignationScript { Id: "DL1" } });
    }
}
