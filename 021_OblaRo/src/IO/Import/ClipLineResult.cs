namespace OblaRo.IO.Import;

/// <summary>
///     The result of parsing a clip log. 
/// </summary>
/// <seealso cref="CaseAnalyzer.ParseClipLine"/>
public enum ClipLineResult
{
    /// <summary>
    ///     The line was ignored. If the line represent a cue,
    ///     it was encountered before any media was opened.
    /// </summary>
    Ignored,

    /// <summary>
    ///     The clip log line represents a cue.
    /// </summary>
    Clip,

    /// <summary>
    ///     An error occured parsing the clip log line.
    /// </summary>
    Error,
};
