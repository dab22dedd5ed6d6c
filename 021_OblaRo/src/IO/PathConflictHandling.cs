namespace OblaRo.IO;

/// <summary>
/// What to do when an output file's path is already taken.
/// </summary>
public enum PathConflictHandling
{
    /// <summary>No choice made yet: the user is asked.</summary>
    Unknown = 0,

    Ask = Unknown,

    /// <summary>The existing file is replaced.</summary>
    Overwrite,

    /// <summary>The new file takes the first free name beside it ("name (2).ext").</summary>
    KeepBoth,

    /// <summary>The new file goes into a new folder of its own beside the taken path.</summary>
    ConsolidateToFolder,
}
