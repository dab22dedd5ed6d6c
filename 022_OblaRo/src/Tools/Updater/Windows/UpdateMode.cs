namespace OblaRo.Tools.Updater.Windows
{
    /// <summary>
    ///     How the new version relates to the installed one.
    /// </summary>
    public enum UpdateMode
    {
        /// <summary>
        /// The same version is installed again. First member, so the window shows neither an
        /// upgrade nor a downgrade until the descriptor is validated.
        /// </summary>
        Reinstall,
        Upgrade,
        Downgrade,
    }
}
