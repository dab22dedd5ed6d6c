namespace OblaRo
{
    /// <summary>
    /// An enumeration of the different <see cref="ICase"/> subfolders
    /// </summary>
    public enum CaseFolder
    {
        /// <summary>
        /// Unknown is 0, the default of an unset CaseFolder.
        /// </summary>
        Unknown,

        Audiovisuals,

        Exports,

        Documents,

        Native,

        Reports,

        SynchedVideos,

        Transcripts,

        Treatments,

        Models
    }
}
