using System;

namespace OblaRo.Tools.Updater.Windows
{
    /// <summary>
    ///     The process operations the updater performs.
    /// </summary>
    internal interface IUpdaterProcessRunner
    {
        /// <summary>
        ///     True while OblaRo from the given install folder is running.
        /// </summary>
        bool IsAppRunning(string installPath);

        /// <summary>
        ///     Runs the program and waits for it to exit, returning its exit code. A null timeout
        ///     waits without limit; a timeout that elapses throws.
        /// </summary>
        int Run(string executablePath, string arguments, bool hideWindow, TimeSpan? timeout);

        /// <summary>
        ///     Starts the program without the updater's elevation and does not wait for it.
        /// </summary>
        void StartUnelevated(string executablePath, string workingDirectory);
    }
}
