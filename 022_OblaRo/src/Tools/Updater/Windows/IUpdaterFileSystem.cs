namespace OblaRo.Tools.Updater.Windows
{
    /// <summary>
    ///     The file operations the updater performs.
    /// </summary>
    internal interface IUpdaterFileSystem
    {
        string ReadAllText(string path);

        bool FileExists(string path);

        void CopyFile(string source, string destination);

        void DeleteFile(string path);

        /// <summary>
        ///     Creates a new, empty folder that only administrators can change, and returns its path.
        /// </summary>
        string CreateSecureStagingFolder();

        /// <summary>
        ///     Deletes the folder and everything in it.
        /// </summary>
        void DeleteFolder(string path);
    }
}
