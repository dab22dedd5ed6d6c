using System.Reflection;
using Autofac;
using OblaRo.Commands;
using OblaRo.IO;
using OblaRo.Logging;
using OblaRo.Media;
using OblaRo.Printing;
using OblaRo.Services;
using OblaRo.Settings;
using OblaRo.Threading;
using OblaRo.Views;

namespace OblaRo.Examples.McpHost;

/// <summary>
/// What OblaRo's shell (the Windows or macOS program) registers beside the core, in the plainest form a
/// console allows: commands with text hotkeys, files and paths as .NET sees them, no views and no
/// dialogs but the transcript details (see <see cref="ConsoleNavigationService"/>). The services a console has
/// nothing for (a main thread, keyboard hooks, a log, system facts, signatures, diagnostics, docking, media,
/// printing, the clipboard) read as empty and fail when called.
/// </summary>
public static class ConsoleShell
{
    public static void Register(ContainerBuilder builder)
    {
        builder.RegisterType<ConsoleAppSettings>().As<IAppSettings>();
        builder.RegisterType<ConsoleCommandManager>().As<ICommandManager>().SingleInstance();
        builder.RegisterType<ConsoleHotkey>().As<IHotkey>();
        builder.RegisterType<FileManager>().As<IFileManager>().As<IFileOperations>().As<IPathResolver>().SingleInstance();
        builder.RegisterType<OrdinalPathComparer>().As<IPathComparer>().SingleInstance();
        builder.RegisterType<ConsoleNavigationService>().As<INavigationService>().SingleInstance();
        builder.RegisterType<ConsoleViewPresenter>().As<IViewPresenter>().SingleInstance();
        foreach (var absent in new[] { typeof(IMainThreadDispatcher), typeof(ViewModels.IViewModelThreadDispatcher), typeof(IKeyHookService),
                     typeof(ILogger), typeof(ISystemInfo), typeof(ISignatureValidator), typeof(IAppDiagnostics), typeof(IWorkspaceManager),
                     typeof(IDragDropListener), typeof(IMediaProvider), typeof(ITextMetricsProvider), typeof(ISecureStorageService),
                     typeof(IPrintService), typeof(IClipboard), typeof(ISearchMediaBarCommand), typeof(IHotkeyCardGenerator),
                     typeof(IAudiovisualProbe), typeof(Graphics.Media.IAudiovisualSessionPlayer) })
            builder.RegisterInstance(DispatchProxy.Create(absent, typeof(Absent))).As(absent).ExternallyOwned().PreserveExistingDefaults();
    }

    /// <summary>A service a console has nothing for: its properties read as empty, its Try methods find nothing, any other call fails naming itself.</summary>
    public class Absent : DispatchProxy
    {
        protected override object? Invoke(MethodInfo? method, object?[]? args) => method!.IsSpecialName || method.Name.StartsWith("Try")
            ? (method.ReturnType.IsValueType && method.ReturnType != typeof(void) ? Activator.CreateInstance(method.ReturnType) : null)
            : throw new NotSupportedException($"This console shell has no {method.DeclaringType!.Name}.{method.Name}.");
    }
}

sealed class ConsoleAppSettings(ISettingsSerializer serializer, IOblaRoContext oblaRoContext) : AppSettings(serializer, oblaRoContext)
{
    public override AppSettings CloneEmpty() => new ConsoleAppSettings(Serializer, OblaRoContext);
}

sealed class ConsoleCommandManager(Lazy<ICommands> commands, Func<IHotkey> hotkeyFactory, Func<string, IHotkey> stringHotkeyFactory,
    Lazy<ICommandContext> commandContext, Lazy<IOblaRoContext> oblaRoContext)
    : CommandManager(commands, hotkeyFactory, stringHotkeyFactory, commandContext, oblaRoContext);

/// <summary>A hotkey as its text ("Ctrl+Z"); a console binds none.</summary>
sealed class ConsoleHotkey(string text = "") : Hotkey
{
    public override bool IsNone => text.Length == 0;
    public override string DisplayName => text;
    public override bool TryGetDigit(out int digit) => int.TryParse(text, out digit) && digit is >= 0 and <= 9;
    public override void CopyTo(IHotkey destination, bool deepCopy = false) => throw new NotSupportedException("Console hotkeys are not edited.");
    public override IHotkey Clone(bool deepCopy) => new ConsoleHotkey(text);
}

sealed class OrdinalPathComparer : IPathComparer
{
    public bool IsCaseSensitive => true;
    public bool Equals(string? x, string? y) => string.Equals(Normal(x), Normal(y), StringComparison.Ordinal);
    public int GetHashCode(string path) => Normal(path).GetHashCode(StringComparison.Ordinal);
    public bool IsSameFile(string path1, string path2) => Equals(path1, path2);
    public bool IsSameVolume(string path1, string path2) => Path.GetPathRoot(Normal(path1)) == Path.GetPathRoot(Normal(path2));
    public bool PathBeginsWith(string path, string beginsWith) => Normal(path).StartsWith(Normal(beginsWith), StringComparison.Ordinal);
    static string Normal(string? path) => string.IsNullOrWhiteSpace(path) ? "" : Path.TrimEndingDirectorySeparator(Path.GetFullPath(path));
}

/// <summary>Views are not shown on a console: the core's view models run without them.</summary>
sealed class ConsoleViewPresenter : IViewPresenter
{
    public Task Show(ViewModels.IViewModel viewModel) => Task.CompletedTask;
    public Task Close(ViewModels.IViewModel viewModel) => Task.CompletedTask;
}
