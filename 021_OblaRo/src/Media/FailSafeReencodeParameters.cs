namespace OblaRo.Media;

/// <summary>
/// Settings of a re-encode that favours output every player can read over size or quality.
/// </summary>
public class FailSafeReencodeParameters
{
    /// <summary>Whether only the audio is kept.</summary>
    public bool IsAudioOnly { get; set; }

    /// <summary>The most video lines kept; null keeps the source height.</summary>
    public int? VideoMaxLines { get; set; }
}
