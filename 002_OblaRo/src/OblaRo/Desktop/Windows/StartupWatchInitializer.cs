/*
 * Calls StartupFailureWatch.Begin when this module loads, before the App constructor runs.
 */
using System.Runtime.CompilerServices;

namespace OblaRo.Desktop.Windows;

internal static class StartupWatchInitializer
{
    /// <summary>
    /// The runtime calls this itself, so it must stay static, parameterless and void.
    /// </summary>
    [ModuleInitializer]
    internal static void Begin() => StartupFailureWatch.Begin();
}
