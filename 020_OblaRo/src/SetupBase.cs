using System.Reflection;
using Autofac;
using OblaRo.Data;
using OblaRo.Media;
using OblaRo.Reporting;
using OblaRo.Services;
using OblaRo.Services.TextRecognition;
using OblaRo.ViewModels;
using OblaRo.Views;

namespace OblaRo;

/// <summary>The platform-specific beginning configuration.</summary>
public abstract class SetupBase<TAppContext>: AppSetup<TAppContext> where TAppContext: class, IAppContext
{
    /// <summary>The assembly of the data access library contains the platform-important services.</summary>
    public static Assembly LibAssembly { get; } = typeof(ViewModelBase).Assembly;

    /// <summary>The assembly of the WPF views and extensions.</summary>
    public static Assembly WpfAssembly { get; } = typeof(MainView).Assembly;

    /// <summary>The assembly of the WPF applicaton, which contains Windows-only services.</summary>
    public static Assembly WindowsAssembly { get; } = typeof(Setup).Assembly;

    /// <summary>The assembly of the entry point, which may hold view resources.</summary>
    public static Assembly AppAssembly { get; } = Assembly.GetEntryAssembly() ?? typeof(Setup).Assembly;

    /// <inheritdoc cref="AppSetup.GetViewModelAssemblies"/>
    public override IEnumerable<Assembly> GetViewModelAssemblies()
        =>
        [
            LibAssembly // the library that contains the translatable view models and business logic
        ];

    /// <inheritdoc cref="AppSetup.GetViewAssemblies"/>
    public override IEnumerable<Assembly> GetViewAssemblies()
        =>
        [
            WpfAssembly, // the assembly of the WPF views
            AppAssembly // the view model resources may be in the entry assembly
        ];

    /// <inheritdoc cref="AppSetup.GetServiceAssemblies"/>
    protected override IEnumerable<Assembly> GetServiceAssemblies()
        =>
        [
            LibAssembly, // the library that contains the translatable view models and business logic
            WpfAssembly, // the WPF assembly which may reference views or window-specific services
            WindowsAssembly, // the Windows-specific assembly
            typeof(IFFmpegAudiovisualEncoder).Assembly, // the audio and video encoding library
            typeof(ISkiaImageMedia).Assembly, // the image processing library
            typeof(TextSharpPdfDocument).Assembly, // the PDF processing library
            typeof(DocXReportingEngine).Assembly, // the Word processing (reporting) library
            typeof(MpvSessionPlayer).Assembly, // the media player
            typeof(JackcessMdbReader).Assembly, // the Microsoft Access database reader/writer
            typeof(PdfPigTextExtractor).Assembly // the searchable text extractor
        ];

    /// <summary>Starts the application through the core's <see cref="AppStart"/>: the context's startup runs on the thread pool.</summary>
    public Task StartAppAsync() => new AppStart(AppContext!).StartAsync();

    /// <inheritdoc cref="AppSetup.RegisterServices"/>
    protected override void RegisterServices(ContainerBuilder builder)
    {
        // The base registrations run first, so the Windows OCR engine registered below comes last;
        // in Autofac the most recent registration becomes the default for a service, so it wins
        // over any IOcrEngine the base registered. As a single instance, one engine is shared by
        // every consumer in the container.
        base.RegisterServices(builder);

        // software OCR
        builder.RegisterType<WindowsOcrEngine>().As<IOcrEngine>().SingleInstance();
    }
}
