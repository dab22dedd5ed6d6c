namespace OblaRo
{
    /// <summary>
    /// Cancel is the first member, so a default-initialized result reads as Cancel.
    /// </summary>
    public enum DialogResult
    {
        Cancel,
        No,
        Yes,

        /// <summary>
        /// The name the dialogs' confirming buttons use for <see cref="Yes"/>.
        /// </summary>
        Ok = Yes,
    }
}
