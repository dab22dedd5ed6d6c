/*
 * Checks that toolbar buttons and right-click menu items bind the expected commands, and that
 * those commands work when run. Bound reads the real XAML view, finds the element by one of its
 * attributes, and resolves the element's Command and CommandParameter binding paths on the model
 * by reflection. The test then runs the command through a small subclass that exposes its
 * protected ExecuteOverride and CanExecuteOverride with a fresh ExecutionStatus. ViewerApp
 * registers the presentation thread, plus proxies for the renderer and the presentation host, so
 * commands run with no screen; EmptyHost answers the host's State with an empty composition. Most
 * tests open a case and pass its context to every command they run.
 */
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
    /// <summary>The shell's canvas hosts draw on screen: here they hold nothing, and what they are asked to draw is dropped.</summary>
    public class EmptyHost : CoreApp.Quiet
    {
        /// <summary>
        /// Only the State getter is answered, with the empty composition state; every other member
        /// goes to the base proxy's handling.
        /// </summary>
        protected override object? Invoke(MethodInfo? method, object?[]? args) =>
            method!.Name == "get_State" ? CompositionState.Empty : base.Invoke(method, args);
    }

    /// <summary>
    /// Each nested subclass below opens its command's protected overrides to the test, taking the
    /// same constructor arguments as the command.
    /// </summary>
    internal sealed class Highlight(ICommandContext c) : HighlightToolCommand(c)
    {
        public Task<CommandResult> Run(ICaseContext held) => ExecuteOverride(held, new ExecutionStatus());
    }

    internal sealed class Save(ICommandContext c) : SaveTreatmentCommand(c)
    {
        public bool CanRun(IPresentationViewModel v, ICaseContext held) => CanExecuteOverride(v, held);
        public Task<CommandResult> Run(IPresentationViewModel v, ICaseContext held) => ExecuteOverride(v, held, new ExecutionStatus());
    }

    sealed class ToFront(ICommandContext c) : ArrangeToFrontCommand(c)
    {
        public bool CanRun(IPresentationViewModel v, ICaseContext held) => CanExecuteOverride(v, held);
        public Task<CommandResult> Run(IPresentationViewModel v, ICaseContext held) => ExecuteOverride(v, held, new ExecutionStatus());
    }

    sealed class Duplicate(ICommandContext c) : DuplicateContextualCommand(c)
    {
        public Task<CommandResult> Run(IPresentationViewModel v, ICaseContext held) => ExecuteOverride(v, held, new ExecutionStatus());
    }

    internal sealed class Erase(ICommandContext c) : EraseContextualCommand(c)
    {
        public bool CanRun(IPresentationViewModel v, ICaseContext held) => CanExecuteOverride(v, held);
        public Task<CommandResult> Run(IPresentationViewModel v, ICaseContext held) => ExecuteOverride(v, held, new ExecutionStatus());
    }

    /// <summary>
    /// The stamp commands also take the dialog factory they use to open the Manage Stamps dialog.
    /// </summary>
    sealed class NewTextStamp(Func<IManageStampsDialogViewModel> dialogs, ICommandContext c) : NewTextStampCommand(dialogs, c)
    {
        public Task<CommandResult> Run() => ExecuteOverride(new ExecutionStatus());
    }

    internal sealed class ManageStamps(Func<IManageStampsDialogViewModel> dialogs, ICommandContext c) : ManageStampsCommand(dialogs, c)
    {
        public Task<CommandResult> Run() => ExecuteOverride(new ExecutionStatus());
    }

    /// <summary>
    /// What a view's button or item binds (the first element whose <paramref name="attribute"/> holds <paramref name="value"/>
    /// and that has a command): its command and parameter, as the model the view shows answers their paths.
    /// </summary>
    internal static (object Command, object? Parameter) Bound(object model, string view, string attribute, string value, [CallerFilePath] string source = "")
    {
        // The view is found from this source file's own folder, through CallerFilePath, three
        // folders up and into the views folder. The element is the first descendant whose
        // attribute contains the value and that has a Command attribute; First throws if none
        // matches.
        var element = XDocument.Load(Path.Combine(Path.GetDirectoryName(source)!, "../../../004_OblaRo/src/Views", view)).Descendants()
            .First(e => ((string?)e.Attribute(attribute))?.Contains(value) == true && e.Attribute("Command") is not null);
        // The regex takes the path inside a {Binding ...} markup, and each dotted segment reads a
        // property off the previous object, starting from the model. A bare {Binding} leaves an
        // empty path, so it resolves to the model itself, which is why the buttons' parameters
        // come back as the viewer.
        object? Resolve(string? binding) => binding is null ? null : Regex.Match(binding, @"\{Binding ?([\w.]*)\}").Groups[1].Value
            .Split('.', StringSplitOptions.RemoveEmptyEntries).Aggregate(model, (o, name) => o!.GetType().GetProperty(name)!.GetValue(o));
        // A Command attribute must be present on the matched element, while a missing
        // CommandParameter gives a null parameter.
        return (Resolve((string)element.Attribute("Command")!)!, Resolve((string?)element.Attribute("CommandParameter")));
    }

    /// <summary>The command and parameter of the pane tool bar's button that its settings' <paramref name="flag"/> shows.</summary>
    static (object Command, object? Parameter) Button(IPresentationViewModel pane, string flag) =>
        Bound(pane, "Presentation/PresentationToolsToolbar.xaml", "Visibility", $"ToolbarSettings.{flag},");

    /// <summary>The core with the presentation's thread and no screen to draw on.</summary>
    static CoreApp ViewerApp() => new(builder =>
    {
        // The renderer and the presentation host are dispatch proxies, registered as externally
        // owned so the container does not dispose them.
        builder.RegisterType<ViewerAndLinkJobsTests.ShellPresentationThread>().As<IPresentationDispatcher>().SingleInstance();
        builder.Register(_ => DispatchProxy.Create(typeof(ICanvasRenderer), typeof(ConsoleShell.Absent))).As<ICanvasRenderer>().ExternallyOwned();
        builder.Register(_ => DispatchProxy.Create(typeof(Presentation.Composition.IPresentationHost), typeof(EmptyHost)))
            .As<Presentation.Composition.IPresentationHost>().ExternallyOwned();
    });

    [Fact]
    public async Task OnTheEmptyViewerTheToolbarsHighlightButtonChoosesTheHighlightToolAndSaveAnnotationsIsOff()
    {
        using var app = ViewerApp();
        using var held = await app.OpenNewCase("Smith v Jones");
        var viewer = app.Get<IViewerViewModel>();
        // The flag name is matched against the button's Visibility binding.
        var (highlight, parameter) = Button(viewer, "IsHighlightButtonVisible");
        Assert.IsAssignableFrom<IHighlightToolCommand>(highlight);
        Assert.Same(viewer, parameter);

        // The Highlight command needs only the case context, and records its choice in the
        // presentation's tool settings.
        Assert.True((await new Highlight(app.Get<ICommandContext>()).Run(held)).IsCompleted);
        Assert.Equal(PresentationTool.Highlight, app.Get<IAppSettings>().Presentation.ToolSettings.Tool);
        // Save Annotations has no page to save from.
        Assert.IsAssignableFrom<ISaveTreatmentCommand>(Button(viewer, "IsSaveAnnotationButtonVisible").Command);
        Assert.False(new Save(app.Get<ICommandContext>()).CanRun(viewer, held));
        // The viewer's buttons show as its own settings say: Blank is off there and on on the presentation display.
        Assert.False(((ViewerViewModel)viewer).ToolbarSettings.IsToggleVisiblityButtonVisible);
        // The presentation display's own toolbar settings show the same Blank button that the
        // viewer's settings hide.
        Assert.True(app.Get<IAppSettings>().Presentation.PresentationToolbarSettings.IsToggleVisiblityButtonVisible);
    }

    [Fact]
    public async Task AHighlightDrawnWithTheToolbarsHighlightToolOnAShownPageIsSavedWithItsSaveButton()
    {
        // This app shows page PX1.1 and draws on it, returning that page's drawing for the test to
        // add to.
        var (app, held) = await AnnotationSaveJobsTests.ViewerApp();
        using var _ = app;
        using var __ = held;
        var page = Assert.IsType<Page>(Assert.Single(await held.Repository.Read(r => r.FindByMediaId("PX1.1"))));
        var drawing = await AnnotationSaveJobsTests.ShowAndDraw(app, page, null);
        var viewer = app.Get<IPresentationContext>().Viewer;
        var context = app.Get<ICommandContext>();
        var (highlight, on) = Button(viewer, "IsHighlightButtonVisible");
        Assert.IsAssignableFrom<IHighlightToolCommand>(highlight);
        Assert.Same(viewer, on);
        Assert.True((await new Highlight(context).Run(held)).IsCompleted);

        // The canvas places the chosen tool's annotation as a child of the page's drawing, in the tool's settings, over the extent dragged.
        var tools = app.Get<IAppSettings>().Presentation.ToolSettings;
        Assert.Equal(PresentationTool.Highlight, tools.Tool);
        var mark = drawing.CreateChild<HighlightAnnotation>();
        ((Drawing.Shapes.RectangularShape)mark.Shape).SetPoints(new Extent(120, 200, 300, 36).ToPoints());
        // The true argument is passed along with the copy of the highlight tool's settings onto
        // the new mark.
        tools.HighlightSettings.CopyTo(mark, true);
        // The drawing is asked whether it accepts the mark before the mark is added as a child.
        Assert.True(drawing.CanHaveAnnotation(mark));
        drawing.Children.Add(mark, true);

        var (save, with) = Button(viewer, "IsSaveAnnotationButtonVisible");
        Assert.IsAssignableFrom<ISaveTreatmentCommand>(save);
        Assert.Same(viewer, with);
        var saving = new Save(context);
        Assert.True(saving.CanRun(viewer, held));
        // Saving succeeds only once the page has the added highlight, unlike the empty viewer test
        // above.
        Assert.True((await saving.Run(viewer, held)).IsCompleted);
        var saved = Assert.Single(await held.Repository.Read(r => r.Select<Treatment>()));
        Assert.True(saved.TryFindExistingMediaPath(out var file));
        // The extent at 120,200, 300 wide and 36 high, is saved as its four corners: x runs to 120
        // + 300 = 420 and y to 200 + 36 = 236.
        Assert.Contains("<Path>120,200 420,200 420,236 120,236</Path>", File.ReadAllText(file));
    }

    [Fact]
    public void TextPlacedWithTheTextToolIsAlignedAsTheToolsSettingsSay()
    {
        using var app = ViewerApp();
        var text = app.Get<IAppSettings>().Presentation.ToolSettings.TextSettings;
        // The alignment is set on the text tool's settings, not on any annotation.
        text.Alignment = TextAlign.Center;

        // The canvas places a text annotation in the text tool's settings.
        var placed = new TextAnnotation();
        // Copying the settings is what gives the new annotation its format alignment.
        text.CopyTo(placed, true);

        Assert.Equal(TextAlign.Center, placed.Style.Format.Alignment);
    }

    [Fact]
    public async Task AnAnnotationIsBroughtToFrontDuplicatedAndErasedFromTheRightClickMenu()
    {
        using var app = ViewerApp();
        using var held = await app.OpenNewCase("Smith v Jones");
        var page = held.Repository.CreateRecord<Page>();
        // The page's drawing, with a rectangle and a highlight drawn on it.
        var drawing = new ImageDrawing(new MediaRecordSet(page, page, page));
        // The box keeps its default z-index while the highlight has 1, so the box starts behind
        // the highlight.
        var (box, mark) = (new RectangleAnnotation(new Extent(0, 0, 100, 50)), new HighlightAnnotation(new Extent(20, 20, 100, 20)) { ZIndex = 1 });
        drawing.Children.Add(box);
        drawing.Children.Add(mark);
        var viewer = app.Get<IViewerViewModel>();
        var context = app.Get<ICommandContext>();
        const string view = "Presentation/PresentationContextualMenuView.xaml";

        // The user right-clicks the rectangle, under the highlight; the menu opens on it.
        viewer.ContextualContent.SetItems(box);
        // The menu is built from the viewer through the registered factory, and PrepareForShow
        // reads the viewer's contextual content, here the box.
        var menu = (PresentationContextualMenuViewModel)app.Get<Func<IViewModel, IPresentationContextualMenuViewModel>>()(viewer);
        Assert.True(menu.PrepareForShow());
        Assert.True(menu.IsAnnotation);
        var (toFront, on) = Bound(menu, view, "Header", "Bring To Front");
        Assert.IsAssignableFrom<IArrangeToFrontCommand>(toFront);
        Assert.Same(viewer, on);
        var toFrontItem = new ToFront(context);
        Assert.True(toFrontItem.CanRun(viewer, held));
        Assert.True((await toFrontItem.Run(viewer, held)).IsCompleted);
        // After Bring To Front, the box's z-index is above the highlight's.
        Assert.True(box.ZIndex > mark.ZIndex);

        Assert.IsAssignableFrom<IDuplicateContextualCommand>(Bound(menu, view, "Header", "Duplicate").Command);
        Assert.True((await new Duplicate(context).Run(viewer, held)).IsCompleted);
        // Duplicate adds a second rectangle to the same drawing.
        Assert.Equal(2, drawing.Children.ReadOnly.OfType<RectangleAnnotation>().Count());

        // The menu is prepared again after the contextual content changes, so the Erase item acts
        // on the highlight.
        viewer.ContextualContent.SetItems(mark);
        Assert.True(menu.PrepareForShow());
        Assert.IsAssignableFrom<IEraseContextualCommand>(Bound(menu, view, "Header", "Erase").Command);
        Assert.True((await new Erase(context).Run(viewer, held)).IsCompleted);
        Assert.DoesNotContain(drawing.Children.ReadOnly, c => c is HighlightAnnotation);
        // Erase removes only the highlight, and both rectangles stay.
        Assert.Equal(2, drawing.Children.ReadOnly.OfType<RectangleAnnotation>().Count());
    }

    [Fact]
    public async Task ATextStampIsMadeFromTheStampButtonsMenuAndTheStampsDialogOpens()
    {
        using var app = ViewerApp();
        var viewer = app.Get<IViewerViewModel>();
        IManageStampsDialogViewModel? shown = null;
        // The answer plays the user. It attaches and shows the stamps dialog, and cancels unless
        // the dialog started on adding a text stamp. Otherwise it types ADMITTED and closes with
        // Yes, waiting on the close through Result.
        app.Navigation.Answer = dialog =>
        {
            if (dialog is not ManageStampsDialogViewModel stamps) return null;
            shown = stamps;
            stamps.ViewAttached(new object());
            stamps.ViewAppearing();
            stamps.ViewAppeared();
            if (stamps.StartWith != ManageStampsStart.AddTextStamp) return DialogResult.Cancel;
            stamps.StampText = "ADMITTED";
            return stamps.TryClose(DialogResult.Yes).Result ? DialogResult.Yes : DialogResult.Cancel;
        };
        var dialogs = app.Get<Func<IManageStampsDialogViewModel>>();
        var context = app.Get<ICommandContext>();

        Assert.IsAssignableFrom<INewTextStampCommand>(Bound(viewer, "Presentation/PresentationToolsToolbar.xaml", "Header", "New Text Stamp").Command);
        Assert.True((await new NewTextStamp(dialogs, context).Run()).IsCompleted);
        var stamps = app.Get<IAppSettings>().Presentation.ToolSettings.StampSettings;
        // The new text stamp becomes the selected stamp, with ADMITTED as its source's text.
        Assert.Equal("ADMITTED", Assert.IsType<StampSource.Text>(stamps.SelectedStamp.Source).Request.Text);

        // Clearing shown first proves that Manage Stamps opens the dialog on its own run. It
        // starts on something other than adding a text stamp, so the answer cancels and the
        // command reports itself cancelled.
        shown = null;
        Assert.IsAssignableFrom<IManageStampsCommand>(Bound(viewer, "Presentation/PresentationToolsToolbar.xaml", "Header", "Manage Stamps").Command);
        Assert.True((await new ManageStamps(dialogs, context).Run()).IsCancelled);
        Assert.NotNull(shown);
    }
}
