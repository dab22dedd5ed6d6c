namespace OblaRo.Tools.Updater.Windows
{
    /// <summary>
    ///     A program to run with its arguments, split from a command line.
    /// </summary>
    internal sealed class CommandInvocation
    {
        public string ExecutablePath;

        public string Arguments;

        /// <summary>
        ///     True when the executable must be signed by the publisher before it is run. Programs
        ///     taken from the Windows system folder (msiexec) are not.
        /// </summary>
        public bool RequiresSignatureCheck;
    }
}
