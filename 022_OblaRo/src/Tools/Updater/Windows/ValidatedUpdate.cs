namespace OblaRo.Tools.Updater.Windows
{
    /// <summary>
    ///     An update descriptor whose values have been checked and resolved to full paths.
    /// </summary>
    internal sealed class ValidatedUpdate
    {
        public string OldVersion;

        public string NewVersion;

        public UpdateMode Mode;

        /// <summary>
        ///     The text shown once the update is installed.
        /// </summary>
        public string Description;

        /// <summary>
        ///     The folder OblaRo is installed in.
        /// </summary>
        public string InstallPath;

        /// <summary>
        ///     The downloaded installer, inside the descriptor's folder.
        /// </summary>
        public string InstallerPath;

        /// <summary>
        ///     ".exe" or ".msi", in lower case.
        /// </summary>
        public string InstallerExtension;

        /// <summary>
        ///     Null when the descriptor has no pre-install command.
        /// </summary>
        public CommandInvocation PreInstallCommand;

        /// <summary>
        ///     Null when the descriptor has no post-install command.
        /// </summary>
        public CommandInvocation PostInstallCommand;
    }
}
