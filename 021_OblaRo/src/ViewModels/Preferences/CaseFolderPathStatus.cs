namespace OblaRo.ViewModels.Preferences
{
    /// <summary>
    /// A structure containing the four boolean statuses of an item relative to the case folder.
    /// </summary>
    public struct CaseFolderPathStatus
    {
        /// <summary>
        /// The four flags are stored exactly as given, and no combination is checked, so Exists may
        /// be true while IsSet is false. default(CaseFolderPathStatus) has all four false.
        /// </summary>
        public CaseFolderPathStatus(bool isSet, bool isDefault, bool isWithinCaseFolder, bool exists)
        {
            IsSet = isSet;
            IsDefault = isDefault;
            IsWithinCaseFolder = isWithinCaseFolder;
            Exists = exists;
        }

        /// <summary>
        /// Whether or not the item's path is set.
        /// </summary>
        public bool IsSet { get; }

        /// <summary>
        /// Whether or not the item's path is a default path.
        /// </summary>
        public bool IsDefault { get; }

        /// <summary>
        /// Whether or not the item's path is within the case folder.
        /// </summary>
        public bool IsWithinCaseFolder { get; }

        /// <summary>
        /// Whether or not the item's path exists.
        /// </summary>
        public bool Exists { get; }
    }
}
