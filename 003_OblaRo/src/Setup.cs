/*
 * Configures MvvmCross for the app. It names the assemblies to scan for view models, views and
 * services, builds an Autofac container as the IoC provider, and connects a MacViewPresenter to a
 * shared view registry. CreateIocProvider runs every registration and publishes the built
 * container before MvvmCross uses it. InitializeViewLookup then fills both the MvvmCross views
 * container and that same registry, so the presenter and IViewRegistry consumers see the same
 * pairs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Windows.Controls;
using MvvmCross;
using MvvmCross.IoC;
using MvvmCross.Platforms.Wpf.Core;
using MvvmCross.Platforms.Wpf.Presenters;
using MvvmCross.ViewModels;
using MvvmCross.Views;
using MvvmCross.Platforms.Wpf.Views;
using Autofac;
using Autofac.Extras.MvvmCross;
using OblaRo.Collections;
using OblaRo.Controls.Composition;
using OblaRo.Interop;
using OblaRo.Services;
using OblaRo.Services.TextRecognition;
using OblaRo.Services.UnifiedSearch;
using OblaRo.Media;
using OblaRo.Reporting;
using OblaRo.Data;
using OblaRo.ViewModels;
using OblaRo.Views;

namespace OblaRo;

/// <summary>
/// The concrete setup, with the context fixed to IMacOblaRoContext; all of its behaviour comes from
/// SetupBase.
/// </summary>
public class Setup : SetupBase<IMacOblaRoContext> { }

public abstract class SetupBase<TAppContext> : MvxWpfSetup<App<TAppContext>>
    where TAppContext : class, IAppContext
{
    public static Assembly LibAssembly { get; } = typeof(App<>).Assembly;
    public static Assembly WpfAssembly { get; } = typeof(MainView).Assembly;
    public static Assembly MacAssembly { get; } = typeof(Setup).Assembly;
    /// <summary>
    /// The assembly that started the process; the null-forgiving operator assumes one exists.
    /// </summary>
    public static Assembly AppAssembly { get; } = Assembly.GetEntryAssembly()!;

    /// <summary>The view-model-to-view pairs that the view presenter looks views up in.</summary>
    public ViewRegistry Views { get; } = new();

    public override IEnumerable<Assembly> GetViewModelAssemblies() => [LibAssembly];
    public override IEnumerable<Assembly> GetViewAssemblies() => [WpfAssembly, MacAssembly];

    /// <summary>
    /// Virtual, so a derived setup can add assemblies. Each integration assembly is reached through
    /// a type it defines.
    /// </summary>
    protected virtual IEnumerable<Assembly> GetServiceAssemblies() =>
        [
            LibAssembly,
            WpfAssembly,
            MacAssembly,
            AppAssembly,
            typeof(IFFmpegAudiovisualEncoder).Assembly,  // Registration for OblaRo.Integrations.FFmpeg assembly
            typeof(ISkiaImageMedia).Assembly,            // Registration for OblaRo.Integrations.Skia assembly
            typeof(TextSharpPdfDocument).Assembly,       // Registration for OblaRo.Integrations.iTextSharp assembly
            typeof(DocXReportingEngine).Assembly,        // Registration for OblaRo.Integrations.MsOffice assembly
            typeof(MpvSessionPlayer).Assembly,           // Registration for OblaRo.Integrations.Mpv assembly
            typeof(JackcessMdbReader).Assembly,          // Registration for OblaRo.Integrations.JackcessDotNet assembly
            typeof(PdfPigTextExtractor).Assembly,        // Registration for OblaRo.Integrations.PdfPig assembly
        ];

    protected override IMvxViewsContainer InitializeViewLookup(IDictionary<Type, Type> viewModelViewLookup)
    {
        // Begin "temporary hack" for loading custom types
        // Hack to ensure all views derived from base views are also registered.
        var viewModels = viewModelViewLookup.Keys.ToReadOnly();
        var vmType = typeof(IViewModel);
        // Iterates a snapshot of the keys because the loop adds entries to the dictionary. Each
        // interface that is an IViewModel and whose name ends in ViewModel is mapped to the same
        // view as its class. For example, FooViewModel implementing IFooViewModel adds
        // IFooViewModel with FooView. When two classes share an interface, the first one
        // enumerated keeps it.
        foreach (var vm in viewModels)
        {
            foreach (var i in vm.GetInterfaces().Where(i => vmType.IsAssignableFrom(i) && i.Name.EndsWith("ViewModel")))
            {
                if (!viewModelViewLookup.Keys.Contains(i)) // If already registered (e.g. by another assembly Setup), leave it
                {
                    viewModelViewLookup.Add(i, viewModelViewLookup[vm]);
                }
            }
        }
        // End "hack"

        var viewsContainer = Mvx.IoCProvider!.Resolve<IMvxViewsContainer>();
        // Both targets receive the same pairs, so the MvvmCross container and the presenter's
        // registry agree.
        viewsContainer.AddAll(viewModelViewLookup);
        Views.AddAll(viewModelViewLookup);
        return viewsContainer;
    }

    protected override IMvxWpfViewPresenter CreateViewPresenter(ContentControl root)
    {
        // The presenter reads views from the shared registry rather than from the MvvmCross
        // container.
        return new MacViewPresenter(root, Views);
    }

    // Supplies the IoC container up front, so all service registrations are
    // resolvable at construction.
    protected override IMvxIoCProvider CreateIocProvider()
    {
        var builder = new ContainerBuilder();
        RegisterServices(builder);
        var container = builder.Build();
        // Published for what resolves outside the IoC provider (panes restored from a saved layout).
        AppContainer.Current = container;
        return new AutofacMvxIocProvider(container);
    }

    protected virtual void RegisterServices(ContainerBuilder builder)
    {
        var assemblies = GetServiceAssemblies().ToArray().AsReadOnlyArray();

        // The scanned registrations come first. Autofac uses the last registration as the default,
        // so the explicit Mac registrations below win for any service type they share.
        ServiceRegistrationExtensions.Register(builder, assemblies);

        // The presenter and view registry that the setup creates, for the services that take them.
        builder.Register(_ => (IViewPresenter)Mvx.IoCProvider!.Resolve<IMvxWpfViewPresenter>()).As<IViewPresenter>().SingleInstance();
        // The registry belongs to the setup, so the container must not dispose it.
        builder.RegisterInstance(Views).As<IViewRegistry>().ExternallyOwned();

        // Mac services (registered explicitly)
        builder.RegisterType<MacHeicRasterizer>().As<IHeicRasterizer>().InstancePerDependency();
        // A single shared instance, unlike the HEIC rasterizer above, which is built new for every
        // dependency.
        builder.RegisterType<MacPdfRasterizer>().As<IPdfRasterizer>().SingleInstance();
        builder.RegisterType<MacVisionOcrEngine>().As<IOcrEngine>().SingleInstance();

        // Whether the spacebar is physically down, read by the chord layer.
        PanChord.Probe = MacKeyboardState.IsSpaceDown;
    }
}
