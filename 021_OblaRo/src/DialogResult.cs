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
    }
}
