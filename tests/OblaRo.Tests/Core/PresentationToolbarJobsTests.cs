using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using Autofac;
using OblaRo.Commands;
using OblaRo.Commands.Annotations;
using OblaRo.Commands.Presentation;
using OblaRo.Data;
using OblaRo.Drawing;
using OblaRo.Drawing.Annotations;
using OblaRo.Examples.McpHost;
using OblaRo.Graphics.Composition;
using OblaRo.Models;
using OblaRo.Presentation;
using OblaRo.Presentation.Stamps;
using OblaRo.Services;
using OblaRo.Settings;
using OblaRo.Spatial;
using OblaRo.Threading;
using OblaRo.ViewModels;
using OblaRo.ViewModels.Presentation;

namespace OblaRo.Tests.Core;

/// <summary>
/// The viewer's tool bar and the presentation's right-click menu, through the commands their buttons and items bind (read
/// from the views), run behind their licence gate.
/// </summary>
[Collection(nameof(RecordLoading))]
public sealed class PresentationToolbarJobsTests
{
    sealed class ShellPresentationThread : SynchronousDispatcher, IPresentationDispatcher;

    /// <summary>The shell's canvas hosts draw on screen: here they hold nothing.</summary>
    public class EmptyHost : ConsoleShell.Absent
    {
        protected override object? Invoke(MethodInfo? method, object?[]? args) =>
            method!.Name == "get_State" ? CompositionState.Empty : base.Invoke(method, args);
    }

    sealed class Highlight(ICommandContext c) : HighlightToolCommand(c)
    {
        public Task<CommandResult> Run(ICaseContext held) => ExecuteOverride(held, new ExecutionStatus());
    }

    sealed class Save(ICommandContext c) : SaveTreatmentCommand(c)
    {
        public bool CanRun(IPresentationViewModel v, ICaseContext held) => CanExecuteOverride(v, held);
        public Task<CommandResult> Run(IPresentationViewModel v, ICaseContext held) => ExecuteOverride(v, held, new ExecutionStatus());
    }

    sealed class ToFront(ICommandContext c) : ArrangeToFrontCommand(c)
    {
        public Task<CommandResult> Run(IPresentationViewModel v, ICaseContext held) => ExecuteOverride(v, held, new ExecutionStatus());
    }

    sealed class Duplicate(ICommandContext c) : DuplicateContextualCommand(c)
    {
        public Task<CommandResult> Run(IPresentationViewModel v, ICaseContext held) => ExecuteOverride(v, held, new ExecutionStatus());
    }

    sealed class Erase(ICommandContext c) : EraseContextualCommand(c)
    {
        public Task<CommandResult> Run(IPresentationViewModel v, ICaseContext held) => ExecuteOverride(v, held, new ExecutionStatus());
    }

    sealed class NewTextStamp(Func<IManageStampsDialogViewModel> dialogs, ICommandContext c) : NewTextStampCommand(dialogs, c)
    {
        public Task<CommandResult> Run() => ExecuteOverride(new ExecutionStatus());
    }

    sealed class ManageStamps(Func<IManageStampsDialogViewModel> dialogs, ICommandContext c) : ManageStampsCommand(dialogs, c)
    {
        public Task<CommandResult> Run() => ExecuteOverride(new ExecutionStatus());
    }

    /// <summary>
    /// What a view's button or item binds (the first element whose <paramref name="attribute"/> holds <paramref name="value"/>
    /// and that has a command): its command and parameter, as the model the view shows answers their paths.
    /// </summary>
    internal static (object Command, object? Parameter) Bound(object model, string view, string attribute, string value, [CallerFilePath] string source = "")
    {
        var element = XDocument.Load(Path.Combine(Path.GetDirectoryName(source)!, "../../../004_OblaRo/src/Views", view)).Descendants()
            .First(e => ((string?)e.Attribute(attribute))?.Contains(value) == true && e.Attribute("Command") is not null);
        object? Resolve(string? binding) => binding is null ? null : Regex.Match(binding, @"\{Binding ?([\w.]*)\}").Groups[1].Value
            .Split('.', StringSplitOptions.RemoveEmptyEntries).Aggregate((object?)model, (o, name) => o!.GetType().GetProperty(name)!.GetValue(o));
        return (Resolve((string)element.Attribute("Command")!)!, Resolve((string?)element.Attribute("CommandParameter")));
    }

    /// <summary>The command and parameter of the pane tool bar's button that its settings' <paramref name="flag"/> shows.</summary>
    static (object Command, object? Parameter) Button(IPresentationViewModel pane, string flag) =>
        Bound(pane, "Presentation/PresentationToolsToolbar.xaml", "Visibility", $"ToolbarSettings.{flag},");

    /// <summary>The core with the media jobs, the presentation's thread and no screen to draw on.</summary>
    static Task<CoreApp> ViewerApp() => RecordLoadingTests.MediaApp(builder =>
    {
        builder.RegisterType<ShellPresentationThread>().As<IPresentationDispatcher>().SingleInstance();
        builder.Register(_ => DispatchProxy.Create(typeof(ICanvasRenderer), typeof(ConsoleShell.Absent))).As<ICanvasRenderer>().ExternallyOwned();
        builder.Register(_ => DispatchProxy.Create(typeof(Presentation.Composition.IPresentationHost), typeof(EmptyHost)))
            .As<Presentation.Composition.IPresentationHost>().ExternallyOwned();
    });

    /// <summary>The case's Contract, page 1 shown in the viewer from its go-to box, with the page's drawing there.</summary>
    static async Task<(IViewerViewModel Viewer, MediaDrawing Page)> ShowContractPage(CoreApp app, ICaseContext held)
    {
        Assert.True((await RecordLoadingTests.AddMediaToNotebooks(app, held, RecordLoadingTests.MakeMedia(app))).IsCompleted);
        var viewer = app.Get<IViewerViewModel>();
        viewer.GoToText = "Contract.1";
        await viewer.GoToSelectedRecord();
        return (viewer, Assert.Single(viewer.Content!.DescendantMediaDrawings));
    }

    [Fact]
    public async Task APageShownInTheViewerIsHighlightedWithItsToolbarsHighlightToolAndSavedWithItsSaveButton()
    {
        using var app = await ViewerApp();
        using var held = await app.OpenNewCase("Smith v Jones");
        var context = app.Get<ICommandContext>();
        var (save, highlight) = (new Save(context), new Highlight(context));
        // On the empty viewer the tool bar's highlight tool is chosen, and Save Annotations has nothing to save.
        var viewer = app.Get<IViewerViewModel>();
        Assert.IsAssignableFrom<IHighlightToolCommand>(Button(viewer, "IsHighlightButtonVisible").Command);
        Assert.True((await highlight.Run(held)).IsCompleted);
        Assert.Equal(PresentationTool.Highlight, app.Get<IAppSettings>().Presentation.ToolSettings.Tool);
        var (saveButton, saveParameter) = Button(viewer, "IsSaveAnnotationButtonVisible");
        Assert.IsAssignableFrom<ISaveTreatmentCommand>(saveButton);
        Assert.False(save.CanRun((IPresentationViewModel)saveParameter!, held));

        var (_, page) = await ShowContractPage(app, held);
        // The highlight the user drags out on the page, as the canvas places it.
        var mark = new HighlightAnnotation(new Extent(page.Bounds.Left, page.Bounds.Top, page.Bounds.Width / 2, 20));
        app.Get<IAppSettings>().Presentation.ToolSettings.HighlightSettings.CopyTo(mark);
        page.Children.Add(mark);
        Assert.True(save.CanRun(viewer, held));
        var result = await save.Run(viewer, held);

        Assert.True(result.IsCompleted, result.HandledException?.ToString());
        var saved = Assert.Single(await held.Repository.Read(r => r.Select<Treatment>()));
        Assert.Equal("Contract.1", saved.Parent?.MediaId.ToString());
    }

    [Fact]
    public async Task AnAnnotationIsBroughtToFrontDuplicatedAndErasedFromTheRightClickMenu()
    {
        using var app = await ViewerApp();
        using var held = await app.OpenNewCase("Smith v Jones");
        var (viewer, page) = await ShowContractPage(app, held);
        var (box, mark) = (new RectangleAnnotation(new Extent(0, 0, 100, 50)), new HighlightAnnotation(new Extent(20, 20, 100, 20)));
        page.Children.Add(box);
        page.Children.Add(mark);
        var context = app.Get<ICommandContext>();

        // The user right-clicks the rectangle, under the highlight; the menu opens on it.
        viewer.ContextualContent.SetItems(box);
        var menu = (PresentationContextualMenuViewModel)app.Get<Func<IViewModel, IPresentationContextualMenuViewModel>>()(viewer);
        Assert.True(menu.PrepareForShow());
        Assert.True(menu.IsAnnotation);
        var (toFront, on) = Bound(menu, "Presentation/PresentationContextualMenuView.xaml", "Header", "Bring To Front");
        Assert.IsAssignableFrom<IArrangeToFrontCommand>(toFront);
        Assert.True((await new ToFront(context).Run((IPresentationViewModel)on!, held)).IsCompleted);
        Assert.Same(box, page.Children.ReadOnly.Last());

        Assert.IsAssignableFrom<IDuplicateContextualCommand>(Bound(menu, "Presentation/PresentationContextualMenuView.xaml", "Header", "Duplicate").Command);
        Assert.True((await new Duplicate(context).Run(viewer, held)).IsCompleted);
        Assert.Equal(2, page.Children.ReadOnly.OfType<RectangleAnnotation>().Count());

        viewer.ContextualContent.SetItems(mark);
        Assert.True(menu.PrepareForShow());
        Assert.IsAssignableFrom<IEraseContextualCommand>(Bound(menu, "Presentation/PresentationContextualMenuView.xaml", "Header", "Erase").Command);
        Assert.True((await new Erase(context).Run(viewer, held)).IsCompleted);
        Assert.DoesNotContain(page.Children.ReadOnly, c => c is HighlightAnnotation);
        Assert.Equal(2, page.Children.ReadOnly.OfType<RectangleAnnotation>().Count());
    }

    [Fact]
    public async Task ATextStampIsMadeFromTheStampButtonsMenuAndTheStampsDialogOpens()
    {
        using var app = await ViewerApp();
        var viewer = app.Get<IViewerViewModel>();
        IManageStampsDialogViewModel? shown = null;
        app.Navigation.Answer = dialog =>
        {
            if (dialog is not ManageStampsDialogViewModel stamps) return null;
            shown = stamps;
            stamps.ViewAttached(new object());
            stamps.ViewAppearing();
            stamps.ViewAppeared();
            if (!stamps.IsTextSelected) return DialogResult.Cancel;
            stamps.StampText = "ADMITTED";
            return stamps.TryClose(DialogResult.Yes).Result ? DialogResult.Yes : DialogResult.Cancel;
        };
        var dialogs = app.Get<Func<IManageStampsDialogViewModel>>();
        var context = app.Get<ICommandContext>();

        Assert.IsAssignableFrom<INewTextStampCommand>(Bound(viewer, "Presentation/PresentationToolsToolbar.xaml", "Header", "New Text Stamp").Command);
        Assert.True((await new NewTextStamp(dialogs, context).Run()).IsCompleted);
        var stamps = app.Get<IAppSettings>().Presentation.ToolSettings.StampSettings;
        Assert.Equal("ADMITTED", Assert.IsType<StampSource.Text>(stamps.SelectedStamp.Source).Request.Text);

        shown = null;
        Assert.IsAssignableFrom<IManageStampsCommand>(Bound(viewer, "Presentation/PresentationToolsToolbar.xaml", "Header", "Manage Stamps").Command);
        Assert.True((await new ManageStamps(dialogs, context).Run()).IsCancelled);
        Assert.NotNull(shown);
    }
}
