using System.Reflection;
using Autofac;
using OblaRo.Data;
using OblaRo.Models;
using OblaRo.Services;
using OblaRo.Settings;
using OblaRo.Views;
using OblaRo.Collections;
using OblaRo.Drawing;
using OblaRo.Drawing.Annotations;
using OblaRo.Drawing.Effects;
using OblaRo.Spatial;
using OblaRo.ViewModels;
using OblaRo.ViewModels.Presentation;

namespace OblaRo.Tests.Core;

/// <summary>The presentation's right-click menu, through the calls its items make.</summary>
public sealed class PresentationMenuJobsTests
{
    /// <summary>The viewer the menu opens on, showing one annotation; nothing else of it is read.</summary>
    public class Viewer : OblaRo.Examples.McpHost.ConsoleShell.Absent
    {
        public readonly ObservableList<ICanvasDrawing> Shown = [];
        protected override object? Invoke(MethodInfo? method, object?[]? args) =>
            method!.Name == "get_ContextualContent" ? Shown : base.Invoke(method, args);
    }

    [Fact]
    public void AnEffectIsAddedToThePresentedAnnotationAndCleared()
    {
        using var app = new CoreApp();
        var viewer = DispatchProxy.Create<ICanvasViewModel, Viewer>();
        var arrow = new RectangleAnnotation(new Extent(0, 0, 100, 50));
        ((Viewer)(object)viewer).Shown.Add(arrow);
        var menu = (PresentationContextualMenuViewModel)app.Get<Func<IViewModel, IPresentationContextualMenuViewModel>>()(viewer);

        Assert.True(menu.PrepareForShow());
        menu.AddEffect(new BlurEffect(10));
        Assert.IsType<BlurEffect>(Assert.Single(arrow.Effects));
        menu.SetBlendMode(BlendMode.Multiply);
        Assert.Equal(BlendMode.Multiply, arrow.Style.BlendMode);
        menu.ClearEffects();
        Assert.Empty(arrow.Effects);
    }

    /// <summary>The user at the publish lock dialog: its view appears, and the user clicks the button whose handler the view runs.</summary>
    sealed class User(Func<PublishLockDialogViewModel, Task> click) : IViewPresenter
    {
        public int Shown;
        public Task Show(IViewModel viewModel)
        {
            if (viewModel is not PublishLockDialogViewModel dialog)
                return Task.CompletedTask;
            Shown++;
            dialog.ViewAttached(this);
            dialog.ViewAppearing();
            dialog.ViewAppeared();
            return click(dialog);
        }
        public Task Close(IViewModel viewModel) => Task.CompletedTask;
    }

    [Fact]
    public async Task WithThePublishLockOnTheDialogsContinueAndAdmitButtonsPublishAnUnadmittedExhibit()
    {
        Func<PublishLockDialogViewModel, Task> click = d => d.Continue();
        var user = new User(d => click(d));
        using var app = new CoreApp(shell =>
        {
            shell.RegisterType<NavigationJobsTests.UserNavigation>().As<INavigationService>().SingleInstance();
            shell.RegisterInstance<IViewPresenter>(user);
        });
        using var held = await app.OpenNewCase("Smith v Jones");
        var exhibit = held.Repository.CreateRecord<Document>();
        exhibit.Id = "PX1";
        using (var repo = await held.Repository.OpenReadWrite())
        {
            await repo.Save(exhibit);
            await repo.InsertChild(exhibit, 0, held.Repository.CreateRecord<Page>());
            await repo.CommitChanges();
        }
        app.Get<IAppSettings>().Presentation.IsPublishRestrictedToAdmittedOnly = true;
        // The lock the presentation asks before it publishes a record.
        Task<bool> Publish() => app.Get<IPublishLockGate>().CanPublish(exhibit.AsReadOnlyArrayOf<IMediaRecord>(), held);

        // Publish Anyway: published, nothing admitted.
        Assert.True(await Publish());
        Assert.Equal(1, user.Shown);
        // Full Document: published; marking it admitted is a command that this build's licence stand-in refuses.
        click = d => d.AdmitL1AndContinue();
        Assert.True(await Publish());
        // An admitted exhibit passes the lock unasked.
        var page = (await held.Repository.Read(r => r.Select<Page>())).Single();
        exhibit.AdmittedOn = page.AdmittedOn = DateTime.UtcNow;
        await held.Repository.Write(w => w.Update(new IRecord[] { exhibit, page }.AsReadOnlyArray()));
        Assert.True(await Publish());
        Assert.Equal(2, user.Shown);
    }
}
