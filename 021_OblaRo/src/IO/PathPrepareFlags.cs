namespace OblaRo.IO;

/// <summary>
/// How a path is prepared for use.
/// </summary>
[Flags]
public enum PathPrepareFlags
{
    None = 0,

    /// <summary>Environment variables and path macros are expanded.</summary>
    ExpandMacros = 1 << 0,

    /// <summary>The path is taken as it is, with nothing expanded.</summary>
    Literal = 1 << 1,

    /// <summary>A path too long for the platform is given its long-path form.</summary>
    LongFile = 1 << 2,

    /// <summary>The short (8.3) form of the path, where the platform has one.</summary>
    ShortPath = 1 << 3,

    /// <summary>Long-path and other affixes are removed.</summary>
    StripAffixes = 1 << 4,

    /// <summary>The name is a program: the platform's executable extension is added.</summary>
    Executable = 1 << 5,

    /// <summary>The path names the program file inside an application bundle.</summary>
    ExecutablePath = 1 << 6,

    /// <summary>A program file must exist and be executable.</summary>
    EnsureExecutable = 1 << 7,

    /// <summary>A program name gets the extension the platform's programs have.</summary>
    EnsureCorrectExecutableType = 1 << 8,

    /// <summary>A path whose variable no longer resolves is recovered from its stored form.</summary>
    AllowRecoverPathVariable = 1 << 9,
}
